/*
 * Sends two invoice mails through the local SMTP port, waits, then fetches their PDF attachments
 * over IMAP or POP3 into the given folder and lists what landed there. Each step's Ergebnis is
 * printed by _Zeige as success or its error text, so a failed send does not stop the fetch from
 * running. The pause between the steps matters because delivery is asynchronous and the fetch
 * would otherwise find an empty mailbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ElvoNex.Implementationen;
using GlobaleDefinitionen;

namespace Beispiel
{
    /// <summary>
    /// Sends two mails with a small PDF through 127.0.0.1:25, then fetches the attachments over
    /// IMAP (or POP3 with the argument "pop3") into the folder given as the first argument.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Sent as its ASCII bytes as each message's attachment, so the fetch has a file ending in
        /// .pdf to store.
        /// </summary>
        private const string Pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

        public static int Main(string[] args)
        {
            // The attachment folder is required; the connection type is optional and defaults to
            // IMAP.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Aufruf: Beispiel <Anhangordner> [imap|pop3]");
                // Exit code 2 only for this usage error; otherwise the program returns 0 whatever
                // the send and fetch results were.
                return 2;
            }

            var nachrichten = new List<MimeMessageErstellerParameter>();
            for (int nummer = 1; nummer <= 2; nummer++)
            {
                var nachricht = new MimeMessageErstellerParameter { Titel = "Rechnung " + nummer, Text = "Anbei Rechnung " + nummer + ".", SenderName = "Beispiel", SenderEmail = "beispiel@localhost" };
                nachricht.FuegeEmpfaengerHinzu("test@localhost", "Test");
                // File names differ per number, e.g. Rechnung1.pdf and Rechnung2.pdf, so the two
                // saved attachments do not collide in one folder.
                nachricht.FuegeByteAnhangHinzu("Rechnung" + nummer + ".pdf", Encoding.ASCII.GetBytes(Pdf));
                nachrichten.Add(nachricht);
            }

            // Sending uses no Login or Passwort, so the local SMTP server must accept
            // unauthenticated submission.
            var versand = new MailClientErstellerParameter { MailServer = "127.0.0.1", MailPort = 25, MailserverVerbindungsart = MailserverVerbindungsart.Smtp };
            _Zeige("Versand", new MailSender().SendeMail(versand, nachrichten));

            // Postfix delivers in the background; give it a moment before fetching.
            Thread.Sleep(2000);

            // Only a second argument equal to "pop3" in any letter case picks POP3; "imap", any
            // other word or no argument gives IMAP.
            bool pop3 = args.Length > 1 && args[1].Equals("pop3", StringComparison.OrdinalIgnoreCase);
            // Port follows the type: 110 for POP3, 143 for IMAP, both unencrypted on the loopback
            // address.
            var abruf = new MailClientErstellerParameter { MailServer = "127.0.0.1", MailPort = pop3 ? 110 : 143, Login = "test@localhost", Passwort = "geheim", MailserverVerbindungsart = pop3 ? MailserverVerbindungsart.Pop3 : MailserverVerbindungsart.Imap };
            // Only mails whose subject contains "Rechnung" and attachments ending in pdf are
            // taken, and MailsLoeschen removes processed mails from the server.
            var abrufParameter = new MailAbrufParameter { AnhangVerzeichnis = args[0], DateiEndung = "pdf", BetreffzeileSuchText = "Rechnung", MailsLoeschen = true };
            _Zeige("Abruf über " + abruf.MailserverVerbindungsart, new MailAbrufer().RufeAnhaengeAb(abruf, abrufParameter));

            // If the fetch failed before creating the folder, an empty array stands in so
            // Directory.GetFiles cannot throw.
            foreach (string datei in Directory.Exists(args[0]) ? Directory.GetFiles(args[0]) : new string[0])
            {
                Console.WriteLine("  gespeichert: " + datei);
            }

            return 0;
        }

        /// <summary>
        /// Prints one status line per step, adding Fehler.Anzeigetext() only when the result is not
        /// successful.
        /// </summary>
        private static void _Zeige(string schritt, Ergebnis ergebnis)
        {
            Console.WriteLine(schritt + ": " + (ergebnis.Erfolgreich() ? "erfolgreich" : "fehlgeschlagen: " + ergebnis.Fehler.Anzeigetext()));
        }
    }
}
