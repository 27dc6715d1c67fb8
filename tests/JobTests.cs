/*
 * Runs each BusinessLogic job over HTTP against the in-memory Gateway, which the constructor
 * starts and Dispose stops; xUnit builds a new instance for each test, so every test begins with
 * 100 credits and no sent messages, and the numbers asserted in one test do not depend on the
 * others.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SMSExpress;
using SMSGateway;
using Xunit;

// Each job through BusinessLogic, against a new gateway stand-in listening where App.config points BaseURI
public class JobTests : IDisposable
{
    const String User = "demo", Password = "secret";
    /// <summary>
    /// GetLeftPart keeps only scheme, host and port, and the added slash is the ending HttpListener
    /// prefixes require; Gateway.Answer then checks the path itself, and replies.txt must sit in
    /// the test output folder for FetchReplies.
    /// </summary>
    readonly Gateway gateway = new Gateway(new Uri(Constants.BaseURI).GetLeftPart(UriPartial.Authority) + "/", User, Password, 100, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "replies.txt"));

    public JobTests()
    {
        gateway.Start();
    }

    public void Dispose()
    {
        gateway.Stop();
    }

    static DataSet SendBatch(params String[][] pairs)
    {
        ListViewItem[] items = pairs.Select(p => new ListViewItem(p)).ToArray();
        return BusinessLogic.SendData(User, Password, BusinessLogic.GenerateXML("Shop", items, "SMS", "False", DateTime.Today.ToString("dd/MMM/yyyy"), DateTime.Now.ToString("HH:mm")));
    }

    [Fact]
    public void LogIn()
    {
        Assert.True(BusinessLogic.Login(User, Password));
    }

    [Fact]
    public void CheckCredits()
    {
        Assert.Equal(100, BusinessLogic.GetCredits(User, Password));
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        Assert.False(BusinessLogic.Login(User, "wrong"));
        // The gateway answers a wrong password with a False result, which GetCredits is expected
        // to report as 0.
        Assert.Equal(0, BusinessLogic.GetCredits(User, "wrong"));
    }

    [Fact]
    public void SendOneSMS()
    {
        var reply = BusinessLogic.SendSMSToOne(User, Password, "+27821234567", "Hello");

        Assert.Equal("True", reply.SelectSingleNode("//call_result/result").InnerText);
        Assert.Equal("99", reply.SelectSingleNode("//data/credits").InnerText);
        Assert.Equal(99, BusinessLogic.GetCredits(User, Password));
    }

    [Fact]
    public void SendABatch()
    {
        // Both numbers pass Refusal, so Take runs twice: 100 - 2 = 98 credits and a success count
        // of 2.
        DataRow data = SendBatch(new[] { "27821234567", "Hello" }, new[] { "27827654321", "Bye" }).Tables["data"].Rows[0];

        Assert.Equal("2", data["msgs_success_count"]);
        Assert.Equal("98", data["credits"]);
        Assert.Equal(98, BusinessLogic.GetCredits(User, Password));
    }

    [Fact]
    public void ABatchEntryThatFailsLeavesTheOthersTaken()
    {
        DataSet ds = SendBatch(new[] { "27821234567", "Hello" }, new[] { "not a number", "Bye" });
        DataRow data = ds.Tables["data"].Rows[0];

        Assert.Equal("1", data["msgs_success_count"]);
        Assert.Equal("1", data["msgs_failed_count"]);
        Assert.Equal("Success", ds.Tables["entries"].Rows[0]["status"]);
        // The second number fails Refusal's digits-only pattern, so it gets an "Invalid number"
        // status, counts as failed and takes no credit: 100 - 1 = 99.
        Assert.NotEqual("Success", ds.Tables["entries"].Rows[1]["status"]);
        Assert.Equal(99, BusinessLogic.GetCredits(User, Password));
    }

    [Fact]
    public void FetchReplies()
    {
        DataTable replies = BusinessLogic.GetReplies(User, Password, BusinessLogic.GenerateInputXML()).Tables["reply"];

        // This reply comes from a line of replies.txt; the settings id of 0 from GenerateInputXML
        // lets replies through from the first id on.
        Assert.Contains(replies.Rows.Cast<DataRow>(), r => (String)r["numfrom"] == "27821110000" && (String)r["receiveddata"] == "Yes please");
    }

    [Fact]
    public void FetchStatuses()
    {
        String customerId = (String)SendBatch(new[] { "27821234567", "Hello" }).Tables["entries"].Rows[0]["customerid"];

        DataTable sent = BusinessLogic.GetStatus(User, Password, BusinessLogic.GenerateInputXMLForStatus()).Tables["sent"];

        // Single holds because the fresh gateway has only this one message, with eventid 1, above
        // the requested id of 0; the customerid the gateway echoed for the entry must equal the
        // one it stored.
        DataRow row = Assert.Single(sent.Rows.Cast<DataRow>());
        Assert.Equal(customerId, row["customerid"]);
        Assert.Equal("27821234567", row["numto"]);
    }
}
