/*
 * Logs in with the account given on the command line and, only if that succeeds, runs each
 * BusinessLogic call once in turn and prints what it returns: credits, one SMS, a batch of every
 * pair, replies, statuses and credits again, so the two credit lines show what the sends took.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace SMSExpress
{
    // Does the part of the add-in's forms: runs each job of BusinessLogic once.
    // Usage: Example.exe USERNAME PASSWORD SENDER NUMBER=MESSAGE [NUMBER=MESSAGE ...]
    static class Program
    {
        static void Main(String[] args)
        {
            String userName = args[0], password = args[1], sender = args[2];
            // Limit 2 splits at the first '=' only, so a message may itself contain '=':
            // "27821234567=a=b" gives {"27821234567", "a=b"}.
            String[][] pairs = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)).ToArray();

            if (!BusinessLogic.Login(userName, password))
            {
                Console.WriteLine("Login failed");
                return;
            }
            Console.WriteLine("Login: True");
            Console.WriteLine("Credits: " + BusinessLogic.GetCredits(userName, password));

            Console.WriteLine("Send one SMS:");
            // Needs at least one pair; this first pair is also sent again as part of the batch
            // below.
            Console.WriteLine(BusinessLogic.SendSMSToOne(userName, password, pairs[0][0], pairs[0][1]).OuterXml);

            ListViewItem[] items = pairs.Select(p => new ListViewItem(p)).ToArray();
            String rawXML = BusinessLogic.GenerateXML(sender, items, "SMS", "False", DateTime.Today.ToString("dd/MMM/yyyy"), DateTime.Now.ToString("HH:mm"));
            Print("Send a batch:", BusinessLogic.SendData(userName, password, rawXML));
            Print("Replies:", BusinessLogic.GetReplies(userName, password, BusinessLogic.GenerateInputXML()));
            Print("Statuses:", BusinessLogic.GetStatus(userName, password, BusinessLogic.GenerateInputXMLForStatus()));

            Console.WriteLine("Credits: " + BusinessLogic.GetCredits(userName, password));
        }

        static void Print(String title, DataSet ds)
        {
            Console.WriteLine(title);
            Console.WriteLine(ds.GetXml());
        }
    }
}
