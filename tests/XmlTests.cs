/*
 * Checks the XML that BusinessLogic builds without any gateway: the shape of the send document,
 * the settings and columns of the two query documents, and the form encoding of a posted document.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SMSExpress;
using Xunit;

public class XmlTests
{
    [Fact]
    public void GenerateXMLWritesSettingsThenOneEntryPerItem()
    {
        var items = new[] { new ListViewItem(new[] { "27821234567", "Hello" }), new ListViewItem(new[] { "27827654321", "Bye" }) };
        var doc = new XmlDocument();
        doc.LoadXml(BusinessLogic.GenerateXML("Shop", items, "SMS", "True", "13/Dec/2026", "09:30"));

        Assert.Equal("senddata", doc.DocumentElement.Name);
        Assert.Equal("settings", doc.DocumentElement.FirstChild.Name);
        Assert.Equal("Shop", doc.SelectSingleNode("/senddata/settings/default_senderid").InnerText);
        Assert.Equal("13/Dec/2026", doc.SelectSingleNode("/senddata/settings/default_date").InnerText);
        var entries = doc.SelectNodes("/senddata/entries").Cast<XmlNode>().ToList();
        Assert.Equal(new[] { "27821234567", "27827654321" }, entries.Select(e => e["numto"].InnerText));
        Assert.Equal(new[] { "Hello", "Bye" }, entries.Select(e => e["data1"].InnerText));
        Assert.All(entries, e =>
        {
            Assert.Equal("True", e["flash"].InnerText);
            Assert.Equal("SMS", e["type"].InnerText);
            Assert.Equal("09:30", e["time"].InnerText);
        });
        // Each entry needs its own customerid, since the gateway echoes it per entry and
        // FetchStatuses matches on it.
        Assert.NotEqual(entries[0]["customerid"].InnerText, entries[1]["customerid"].InnerText);
    }

    [Fact]
    public void InputXMLsAskForTheirColumns()
    {
        var replies = new XmlDocument();
        replies.LoadXml(BusinessLogic.GenerateInputXML());
        Assert.Equal("numfrom,receiveddata,received", replies.SelectSingleNode("/reply/settings/cols_returned").InnerText);
        // An id of 0 makes the gateway's Rows return records from the first id on, as its ids
        // start at 1.
        Assert.Equal("0", replies.SelectSingleNode("/reply/settings/id").InnerText);

        var status = new XmlDocument();
        status.LoadXml(BusinessLogic.GenerateInputXMLForStatus());
        Assert.Equal("eventid,customerid,numto,status", status.SelectSingleNode("/sent/settings/cols_returned").InnerText);
        Assert.Equal("0", status.SelectSingleNode("/sent/settings/id").InnerText);
    }

    [Fact]
    public void EncodeXMLUrlEncodesAsIso88591()
    {
        // In ISO-8859-1 é is the single byte E9, so it becomes %e9 rather than a two-byte UTF-8
        // escape; the space becomes +, and the text goes under the xmldata field that
        // Gateway.Posted decodes.
        Assert.Equal("xmldata=%3ca%3e%e9+%26amp%3b%3c%2fa%3e", BusinessLogic.EncodeXML("<a>é &amp;</a>"));
    }
}
