/*
 * Gives the tests access to the mailbox test@localhost: login data per connection type, test mails
 * with one attachment, and emptying, filling and reading the inbox over IMAP. Each operation opens
 * its own client via _Oeffne and disposes it at the end of a using block, so no connection is
 * shared between calls. Nachrichten polls because mails sent by SMTP arrive later than the call
 * that sent them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElvoNex.Implementationen;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

// All server tests share the one mailbox of stubs/mailserver, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// The mailbox test@localhost of stubs/mailserver, read and filled over IMAP with MailKit.
    /// </summary>
    internal static class Postfach
    {
        public const string Login = "test@localhost";
        public const string Passwort = "geheim";

        /// <summary>
        /// The bearer token that Dovecot and the sign-in stand-in share, from stubs/mailserver/token.
        /// </summary>
        public static string Token()
        {
            string zeile = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "token")).Trim();
            // Returns whatever follows "{PLAIN}" on the trimmed line; e.g. "x:{PLAIN}abc" gives
            // "abc".
            return zeile.Substring(zeile.IndexOf("{PLAIN}", StringComparison.Ordinal) + "{PLAIN}".Length);
        }

        public static MailClientErstellerParameter Zugang(MailserverVerbindungsart verbindungsart)
        {
            // IMAP goes to port 143, POP3 to 110, and every other type, here SMTP, to 25.
            int port = verbindungsart == MailserverVerbindungsart.Imap ? 143 : verbindungsart == MailserverVerbindungsart.Pop3 ? 110 : 25;
            return new MailClientErstellerParameter { MailServer = "127.0.0.1", MailPort = port, Login = Login, Passwort = Passwort, MailserverVerbindungsart = verbindungsart };
        }

        public static MimeMessage Mail(string betreff, string dateiName)
        {
            var bodyBuilder = new BodyBuilder { TextBody = "Siehe Anhang." };
            // The attachment content is "Inhalt von " plus its file name, so each file's content
            // can be told apart.
            bodyBuilder.Attachments.Add(dateiName, System.Text.Encoding.ASCII.GetBytes("Inhalt von " + dateiName));
            var nachricht = new MimeMessage { Subject = betreff, Body = bodyBuilder.ToMessageBody() };
            nachricht.From.Add(MailboxAddress.Parse("absender@example.com"));
            nachricht.To.Add(MailboxAddress.Parse(Login));
            return nachricht;
        }

        public static void Leere()
        {
            using (var client = _Oeffne())
            {
                // The inbox is flagged and expunged only if it holds mail.
                if (client.Inbox.Count > 0)
                {
                    // Every message is marked deleted; Expunge then removes them for good.
                    client.Inbox.AddFlags(UniqueIdRange.All, MessageFlags.Deleted, true);
                    client.Inbox.Expunge();
                }
            }
        }

        public static void Lege(params MimeMessage[] nachrichten)
        {
            using (var client = _Oeffne())
            {
                foreach (var nachricht in nachrichten)
                {
                    // Append stores the mail directly in the inbox, with no SMTP delivery and so
                    // no waiting.
                    client.Inbox.Append(nachricht);
                }
            }
        }

        /// <summary>
        /// Waits up to ten seconds until at least the expected number of mails has been delivered.
        /// </summary>
        public static IList<MimeMessage> Nachrichten(int erwarteteAnzahl = 0)
        {
            using (var client = _Oeffne())
            {
                // Up to 50 rounds of 200 ms, i.e. ten seconds; with the default 0 the loop is
                // skipped and the current content is returned.
                for (int versuch = 0; versuch < 50 && client.Inbox.Count < erwarteteAnzahl; versuch++)
                {
                    Thread.Sleep(200);
                    // NoOp lets the server report newly arrived mail, so Inbox.Count is refreshed
                    // for the next check.
                    client.NoOp();
                }

                // Messages are fetched by index while the client is still open, since it is
                // disposed on return.
                return Enumerable.Range(0, client.Inbox.Count).Select(i => client.Inbox.GetMessage(i)).ToList();
            }
        }

        private static ImapClient _Oeffne()
        {
            var client = new ImapClient();
            // Plain connection to port 143 on loopback, with the same login as the tests.
            client.Connect("127.0.0.1", 143, SecureSocketOptions.None);
            client.Authenticate(Login, Passwort);
            // Read-write access is needed for the flagging and expunging in Leere.
            client.Inbox.Open(FolderAccess.ReadWrite);
            return client;
        }
    }
}
