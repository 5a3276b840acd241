/*
 * Checks MimeMessageErsteller.Erstelle for a plain-text message with To, Bcc and one byte
 * attachment, an HTML message without attachment, and three invalid inputs. _Parameter supplies
 * the common valid base.
 */
using System.IO;
using System.Linq;
using System.Text;
using ElvoNex.Implementationen;
using MimeKit;
using Xunit;

namespace Backend.Tests
{
    public class MimeMessageErstellerTests
    {
        private static MimeMessageErstellerParameter _Parameter()
        {
            var parameter = new MimeMessageErstellerParameter { Titel = "Rechnung 4711", Text = "Anbei die Rechnung.", SenderName = "Absender", SenderEmail = "absender@example.com" };
            parameter.FuegeEmpfaengerHinzu("eins@example.com", "Eins");
            parameter.FuegeEmpfaengerHinzu("zwei@example.com", null);
            return parameter;
        }

        [Fact]
        public void Erstelle_BautNachrichtMitEmpfaengernBccTextUndByteAnhang()
        {
            var parameter = _Parameter();
            parameter.FuegeBccEmpfaengerHinzu("blind@example.com", "Blind");
            parameter.FuegeByteAnhangHinzu("Rechnung.pdf", Encoding.ASCII.GetBytes("%PDF-1.4"));

            var ergebnis = new MimeMessageErsteller().Erstelle(parameter);

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            MimeMessage nachricht = ergebnis.Inhalt;
            Assert.Equal("Rechnung 4711", nachricht.Subject);
            Assert.Equal("absender@example.com", nachricht.From.Mailboxes.Single().Address);
            Assert.Equal(new[] { "eins@example.com", "zwei@example.com" }, nachricht.To.Mailboxes.Select(x => x.Address));
            Assert.Equal("blind@example.com", nachricht.Bcc.Mailboxes.Single().Address);
            Assert.Equal("Anbei die Rechnung.", nachricht.TextBody);
            var anhang = (MimePart)nachricht.Attachments.Single();
            Assert.Equal("Rechnung.pdf", anhang.FileName);
            var inhalt = new MemoryStream();
            anhang.Content.DecodeTo(inhalt);
            // Decoded content must equal the bytes given, e.g. "%PDF-1.4" survives the encoding
            // round trip.
            Assert.Equal("%PDF-1.4", Encoding.ASCII.GetString(inhalt.ToArray()));
        }

        [Fact]
        public void Erstelle_BautHtmlNachrichtOhneAnhang()
        {
            var parameter = _Parameter();
            parameter.IstHtml = true;
            parameter.Text = "<p>Hallo</p>";

            var ergebnis = new MimeMessageErsteller().Erstelle(parameter);

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            // With IstHtml set, Text must come out as HtmlBody.
            Assert.Equal("<p>Hallo</p>", ergebnis.Inhalt.HtmlBody);
            Assert.Empty(ergebnis.Inhalt.Attachments);
        }

        /// <summary>
        /// Blank title gives an error naming "Titel", a sender without @ one naming "SenderEmail",
        /// and a double-@ recipient one naming that address.
        /// </summary>
        [Theory]
        [InlineData(" ", "absender@example.com", "eins@example.com", "Titel")]
        [InlineData("Titel", "kein-absender", "eins@example.com", "SenderEmail")]
        [InlineData("Titel", "absender@example.com", "empfaenger@@example.com", "empfaenger@@example.com")]
        public void Erstelle_SchlaegtFehlBeiUngueltigenAngaben(string titel, string sender, string empfaenger, string erwarteterText)
        {
            var parameter = new MimeMessageErstellerParameter { Titel = titel, Text = "Text", SenderEmail = sender };
            parameter.FuegeEmpfaengerHinzu(empfaenger, "Empfänger");

            var ergebnis = new MimeMessageErsteller().Erstelle(parameter);

            Assert.False(ergebnis.Erfolgreich());
            // A failed result carries no message.
            Assert.Null(ergebnis.Inhalt);
            Assert.Contains(erwarteterText, ergebnis.Fehler.Anzeigetext());
        }
    }
}
