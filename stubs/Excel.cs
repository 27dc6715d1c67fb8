// Stand-in for Microsoft.Office.Tools.Excel, the spreadsheet add-in runtime that hosted SMSExpress.
// No registry serves it and BusinessLogic uses none of its types: this empty namespace only lets the using compile.
namespace Microsoft.Office.Tools.Excel
{
}
