/*
 * Runs a throwaway inbox service. An SMTP server receives mail and keeps the parsed messages in
 * memory, grouped by the recipient's local part, and a web route lists, opens or deletes them.
 * OnServerStart must run first, because it creates the shared dictionary, the host list, the
 * server and the cleanup timer that the handlers and Box use. A finished message is parsed and
 * added to the folder of each recipient whose domain is a served host. Each folder list is locked
 * while it is read or changed, because SMTP sessions, the timer and web requests all reach it.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NetFluid.Binding;
using NetFluid;
using LumiSoft.Net;
using LumiSoft.Net.Mail;
using LumiSoft.Net.SMTP;
using LumiSoft.Net.TCP;
using LumiSoft.Net.SMTP.Server;
using System.IO;
using System.Timers;

namespace Mailinator
{
    [Serializable]
    public class Mailinator : FluidPage
    {
        static SMTP_Server Server;
        /// <summary>
        /// The default string comparer is case-sensitive, so "Bob" and "bob" are separate folders.
        /// One message object can sit in several folders when several recipients match.
        /// </summary>
        static ConcurrentDictionary<string, List<MailMessage>> Messages;
        static string[] MyHosts;
        static Timer Cleaner;

        public override void OnServerStart()
        {
            Messages = new ConcurrentDictionary<string, List<MailMessage>>();
            // Recipient domains are compared to these names with ==, so a match must be exact,
            // including case.
            MyHosts = new[] { "localhost", "spam.mailbox.example" };
                
            Server = new SMTP_Server
            {
                Bindings = new[] { new IPBindInfo("localhost", System.Net.IPAddress.Any, 25, SslMode.None, null) },
                MaxConnections = 10,
                MaxConnectionsPerIP = 1,
                MaxRecipients = 5,
                MaxBadCommands = 2,
                ServiceExtentions = new[]
                {
                    SMTP_ServiceExtensions.PIPELINING,
                    SMTP_ServiceExtensions.SIZE,
                    SMTP_ServiceExtensions._8BITMIME,
                    SMTP_ServiceExtensions.BINARYMIME,
                    SMTP_ServiceExtensions.CHUNKING
                }
            };

            // The handler is attached before Start so that the first sessions already get it.
            Server.SessionCreated += ServerSessionCreated;

            Server.Start();

            //Cleaner
            Cleaner = new Timer(600000);
            // The timer fires every 600000 ms (ten minutes). A message that is 9:59 old at one
            // tick is only removed at the next tick, so a message can stay for about twenty
            // minutes.
            Cleaner.AutoReset = true;
            Cleaner.Elapsed += (s, e) =>
            {
                 foreach (var it in Messages)
                {
                    lock (it.Value)
                    {
                        // Age is measured from the message's parsed Date value, not from when it
                        // arrived.
                        it.Value.RemoveAll(x => DateTime.Now - x.Date >= TimeSpan.FromMinutes(10));
                    }
                }

                var toDelete = Messages.Where(x => x.Value.Count == 0).ToArray();
                foreach (var it in toDelete)
                {
                    List<MailMessage> trash;
                    // Receiving also holds this lock while it adds mail, and the count is checked
                    // again here. A folder that got a message after the snapshot is therefore
                    // kept.
                    lock (Messages)
                        if (it.Value.Count == 0)
                            Messages.TryRemove(it.Key, out trash);
                }
            };
            Cleaner.Start();
        }


        public static void ServerSessionCreated(
            object sender, TCP_ServerSessionEventArgs<SMTP_Session> e)
        {
            e.Session.GetMessageStream += (s, arg) => arg.Stream = new MemoryStream();

            e.Session.MessageStoringCompleted += (s, arg) =>
            {

                try
                {
                    // Writing left the position at the end, so the stream is rewound before
                    // parsing.
                    arg.Stream.Position = 0;
                    //parse message
                    var msg = MailMessage.ParseFromStream(arg.Stream);

                    lock (Messages)
                    foreach (var to in msg.To)
                        foreach (var h in MyHosts)
                            if (to.Domain == h)
                            {

                                var folder = GetFolder(to.LocalPart);
                                lock (folder)
                                    folder.Add(msg);


                            }
                }
                catch (Exception)
                {
                    // If parsing or storing fails, the client gets a 552 reply instead of success.
                    arg.Reply = new SMTP_Reply(552, "Requested mail action aborted: Internal server error.");
                }
                finally
                {
                    arg.Stream.Close();
                }
            };
        }

        public static List<MailMessage> GetFolder(string name)
        {
            List<MailMessage> folder;
            if (!Messages.TryGetValue(name, out folder))
            {
                // GetOrAdd makes concurrent callers share one list. A losing new list is
                // discarded.
                folder = Messages.GetOrAdd(name, new List<MailMessage>());
            }
            return folder;
        }

        /// <summary>
        /// The checks run in this order: stylesheet, form redirect, index page, folder listing,
        /// delete, then a single message.
        /// </summary>
        [Route("/", true)]
        public void Box(string box, string msg)
        {
            if (box == "style.css")
            {
                sendfile("./public/style.css", null);
                return;
            }

            var b = request("box");

            if (!string.IsNullOrEmpty(b))
            {
                // A name sent from the form is escaped into the path, for example "a b" becomes
                // "/a%20b".
                redirect("/" + Uri.EscapeDataString(b));
                return;
            }

            if (string.IsNullOrEmpty(box))
            {
                render("Mailinator.View.Index");
                return;
            }

            // Viewing any name creates an empty folder. The timer later removes it while it stays
            // empty.
            var folder = GetFolder(box);

            if (string.IsNullOrEmpty(msg))
            {
                lock (folder)
                    render("Mailinator.View.Box", box, folder);
                return;
            }


            if (request("action") == "Delete")
            {
                lock (folder)
                    folder.RemoveAll(x => x.Id == msg);

                lock (folder)
                    render("Mailinator.View.Box", box, folder);
                return;
            }

            // If no message has that id, the view receives null.
            lock (folder)
                render("Mailinator.View.Message", box, folder.FirstOrDefault(x => x.Id == msg));
        }

    }
}
