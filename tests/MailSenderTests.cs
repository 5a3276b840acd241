/*
 * Sends messages through MailSender to the SMTP port and reads them back from the shared mailbox
 * via Postfach. The mailbox is emptied first so counts and subjects refer only to the mails of the
 * current test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ElvoNex.Implementationen;
using MimeKit;
using Xunit;

namespace Backend.Tests
{
    public class MailSenderTests
    {
        /// <summary>
        /// One recipient named "Kunde", fixed text and sender, so tests differ only by subject and
        /// address.
        /// </summary>
        private static MimeMessageErstellerParameter _Nachricht(string titel, string empfaenger)
        {
            var parameter = new MimeMessageErstellerParameter { Titel = titel, Text = "Guten Tag.", SenderEmail = "absender@example.com" };
            parameter.FuegeEmpfaengerHinzu(empfaenger, "Kunde");
            return parameter;
        }

        [Fact]
        public void SendeMail_StelltBeideNachrichtenZu()
        {
            Postfach.Leere();
            var mitAnhang = _Nachricht("Beleg 1", "kunde@example.com");
            mitAnhang.FuegeBccEmpfaengerHinzu("ablage@example.org", "Ablage");
            mitAnhang.FuegeByteAnhangHinzu("Beleg1.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 Beleg 1"));

            var ergebnis = new MailSender().SendeMail(Postfach.Zugang(MailserverVerbindungsart.Smtp), new List<MimeMessageErstellerParameter> { mitAnhang, _Nachricht("Beleg 2", Postfach.Login) });

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            // Waits until at least two mails have arrived, since SMTP delivery finishes after
            // SendeMail returns.
            var nachrichten = Postfach.Nachrichten(2);
            Assert.Equal(new[] { "Beleg 1", "Beleg 2" }, nachrichten.Select(x => x.Subject).OrderBy(x => x));
            // Single fails unless the BCC message carries exactly one attachment.
            var anhang = (MimePart)nachrichten.Single(x => x.Subject == "Beleg 1").Attachments.Single();
            var inhalt = new MemoryStream();
            // DecodeTo undoes the transfer encoding, so the raw bytes of the PDF text are
            // compared.
            anhang.Content.DecodeTo(inhalt);
            Assert.Equal("Beleg1.pdf", anhang.FileName);
            Assert.Equal("%PDF-1.4 Beleg 1", Encoding.ASCII.GetString(inhalt.ToArray()));
        }

        [Fact]
        public void SendeMail_MeldetUngueltigeNachrichtUndSendetDieAndere()
        {
            Postfach.Leere();

            // Three messages: a malformed address, none at all, and a valid one; the third must
            // still go out.
            var ergebnis = new MailSender().SendeMail(Postfach.Zugang(MailserverVerbindungsart.Smtp), new List<MimeMessageErstellerParameter> { _Nachricht("Beleg 3", "kein@@empfaenger"), new MimeMessageErstellerParameter { Titel = "Beleg 5", Text = "Ohne Empfänger.", SenderEmail = "absender@example.com" }, _Nachricht("Beleg 4", "kunde@example.com") });

            Assert.False(ergebnis.Erfolgreich());
            Assert.Contains("Empfänger kein@@empfaenger mit dem Betreff Beleg 3", ergebnis.Fehler.Anzeigetext());
            // The error line for the message without any recipient is matched by its subject only.
            Assert.Contains("mit dem Betreff Beleg 5", ergebnis.Fehler.Anzeigetext());
            Assert.Equal(new[] { "Beleg 4" }, Postfach.Nachrichten(1).Select(x => x.Subject));
        }
    }
}
