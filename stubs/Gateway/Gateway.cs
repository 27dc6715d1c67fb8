// Stand-in of the SMS gateway's HTTP API (api5/http5.aspx), which can't be had here. Written from the calls that
// SMSExpress's BusinessLogic makes, it answers the Types credits, sendparam, send, replies and sent for one account,
// all held in memory. Replies are inbound SMS, which can't reach this machine: they come from REPLIES-FILE, one
// "number<TAB>text" a line, each received when the stand-in starts.
// Usage: mono Gateway.exe PREFIX USERNAME PASSWORD CREDITS [REPLIES-FILE]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace SMSGateway
{
    public class Gateway
    {
        class Message
        {
            public long EventId;
            public String CustomerId, NumTo;
            public DateTime DeliverAt;
        }

        readonly HttpListener listener = new HttpListener();
        readonly String userName, password;
        long credits;
        readonly List<Message> messages = new List<Message>();
        readonly List<String[]> replies = new List<String[]>();
        readonly DateTime started = DateTime.Now;

        public Gateway(String prefix, String userName, String password, long credits, String repliesFile)
        {
            listener.Prefixes.Add(prefix);
            this.userName = userName;
            this.password = password;
            this.credits = credits;
            if (repliesFile != null)
            {
                replies.AddRange(File.ReadAllLines(repliesFile).Where(l => l.Contains('\t')).Select(l => l.Split(new[] { '\t' }, 2)));
            }
        }

        static void Main(String[] args)
        {
            new Gateway(args[0], args[1], args[2], Int64.Parse(args[3]), args.Length > 4 ? args[4] : null).Start();
            Console.WriteLine("SMS gateway stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                XDocument answer;
                try
                {
                    answer = Answer(context.Request);
                }
                catch (Exception e)
                {
                    answer = Result(e.Message);
                }

                using (HttpListenerResponse response = context.Response)
                {
                    response.StatusCode = answer == null ? 404 : 200;
                    response.ContentType = "text/xml; charset=utf-8";
                    if (answer != null)
                    {
                        answer.Save(response.OutputStream);
                    }
                }
            }
        }

        XDocument Answer(HttpListenerRequest request)
        {
            if (!request.Url.AbsolutePath.EndsWith("/api5/http5.aspx"))
            {
                return null;
            }

            var query = HttpUtility.ParseQueryString(request.Url.Query);
            if (query["username"] != userName || query["password"] != password)
            {
                return Result("Invalid username or password");
            }

            switch (query["Type"])
            {
                case "credits":
                    return Result(null, credits);
                case "sendparam":
                    String refusal = Refusal(query["numto"], query["data1"]);
                    if (refusal != null)
                    {
                        return Result(refusal);
                    }
                    Message message = Take(query["numto"], "", DateTime.Now);
                    return Result(null, new XElement("eventid", message.EventId), new XElement("credits", credits));
                case "send":
                    return Send(Posted(request));
                case "replies":
                    XElement replySettings = Posted(request).Element("settings");
                    return Result(null, Rows(replySettings, "reply", "replyid", replies.Select((r, i) => new Dictionary<String, String>
                    {
                        ["replyid"] = (i + 1).ToString(),
                        ["numfrom"] = r[0],
                        ["receiveddata"] = r[1],
                        ["received"] = started.ToString((String)replySettings.Element("date_format"), CultureInfo.InvariantCulture)
                    })));
                case "sent":
                    return Result(null, Rows(Posted(request).Element("settings"), "sent", "eventid", messages.Select(m => new Dictionary<String, String>
                    {
                        ["eventid"] = m.EventId.ToString(),
                        ["customerid"] = m.CustomerId,
                        ["numto"] = m.NumTo,
                        ["status"] = m.DeliverAt > DateTime.Now ? "Pending" : "Delivered"
                    })));
                default:
                    return Result("Unknown Type: " + query["Type"]);
            }
        }

        // The xmldata form field of a POST, URL-encoded as ISO-8859-1
        static XElement Posted(HttpListenerRequest request)
        {
            Encoding iso = Encoding.GetEncoding("iso-8859-1");
            using (StreamReader reader = new StreamReader(request.InputStream, iso))
            {
                return XElement.Parse(HttpUtility.ParseQueryString(reader.ReadToEnd(), iso)["xmldata"]);
            }
        }

        XDocument Send(XElement senddata)
        {
            XElement settings = senddata.Element("settings");
            long before = credits, failed = 0;
            var statuses = new List<XElement>();

            foreach (XElement entry in senddata.Elements("entries"))
            {
                String time = (String)entry.Element("time");
                DateTime deliverAt;
                if (!DateTime.TryParseExact((String)settings.Element("default_date") + " " + (String.IsNullOrEmpty(time) ? (String)settings.Element("default_time") : time),
                    "dd/MMM/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out deliverAt))
                {
                    deliverAt = DateTime.Now;
                }

                String refusal = Refusal((String)entry.Element("numto"), (String)entry.Element("data1"));
                if (refusal == null)
                {
                    Take((String)entry.Element("numto"), (String)entry.Element("customerid"), deliverAt);
                }
                else
                {
                    failed++;
                }
                statuses.Add(new XElement("entries", entry.Element("numto"), entry.Element("customerid"), new XElement("status", refusal ?? "Success")));
            }

            return Result(null, new XElement("credits", credits), new XElement("msgs_credits_used", before - credits),
                new XElement("msgs_success_count", statuses.Count - failed), new XElement("msgs_failed_count", failed), statuses);
        }

        String Refusal(String numTo, String text)
        {
            if (numTo == null || !Regex.IsMatch(numTo, @"^\+?[0-9]+$"))
            {
                return "Invalid number: " + numTo;
            }
            if (String.IsNullOrEmpty(text))
            {
                return "Empty message";
            }
            return credits < 1 ? "Insufficient credits" : null;
        }

        Message Take(String numTo, String customerId, DateTime deliverAt)
        {
            Message message = new Message { EventId = messages.Count + 1, CustomerId = customerId, NumTo = numTo, DeliverAt = deliverAt };
            messages.Add(message);
            credits--;
            return message;
        }

        // The records with an id above settings/id, at most max_recs of them, with the columns that cols_returned names
        static IEnumerable<XElement> Rows(XElement settings, String row, String id, IEnumerable<Dictionary<String, String>> records)
        {
            String[] columns = ((String)settings.Element("cols_returned")).Split(',');
            return records.Where(r => Int64.Parse(r[id]) > (long)settings.Element("id")).Take((int)settings.Element("max_recs"))
                .Select(r => new XElement(row, columns.Where(r.ContainsKey).Select(c => new XElement(c, r[c])))).ToList();
        }

        static XDocument Result(String error, params Object[] data)
        {
            return new XDocument(new XElement("api_result",
                new XElement("call_result", new XElement("result", error == null ? "True" : "False"), error == null ? null : new XElement("error", error)),
                error == null ? new XElement("data", data) : null));
        }
    }
}
