using ElvoNex.Implementationen;
using GlobaleDefinitionen;
using MailKit;
using Xunit;

namespace Backend.Tests
{
    public class MailClientErstellerTests
    {
        [Theory]
        [InlineData(MailserverVerbindungsart.Smtp)]
        [InlineData(MailserverVerbindungsart.Imap)]
        [InlineData(MailserverVerbindungsart.Pop3)]
        public void PruefeZugangsdaten_MeldetErfolgMitRichtigemPasswort(MailserverVerbindungsart verbindungsart)
        {
            var ergebnis = new MailClientErsteller().PruefeZugangsdaten(Postfach.Zugang(verbindungsart));

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            IMailService client = ((Ergebnis<IMailService>)ergebnis).Inhalt;
            Assert.True(client.IsAuthenticated);
            client.Dispose();
        }

        [Theory]
        [InlineData("127.0.0.1", "falsch", "Fehler bei der MailClient-Autorisierung.")]
        [InlineData("", "geheim", "mailClientErstellerParameter.MailServer")]
        public void PruefeZugangsdaten_SchlaegtFehl(string mailServer, string passwort, string erwarteterText)
        {
            var parameter = Postfach.Zugang(MailserverVerbindungsart.Imap);
            parameter.MailServer = mailServer;
            parameter.Passwort = passwort;

            var ergebnis = new MailClientErsteller().PruefeZugangsdaten(parameter);

            Assert.False(ergebnis.Erfolgreich());
            Assert.Contains(erwarteterText, ergebnis.Fehler.Anzeigetext());
        }
    }
}
