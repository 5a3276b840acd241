/*
 * Checks MailClientErsteller.PruefeZugangsdaten against the test mail server for each connection
 * type and for two failure cases. A successful check must hand back a client that is already
 * disconnected.
 */
using ElvoNex.Implementationen;
using GlobaleDefinitionen;
using MailKit;
using Xunit;

namespace Backend.Tests
{
    public class MailClientErstellerTests
    {
        /// <summary>
        /// Each connection type without encryption, plus IMAP with StartTLS used when the server
        /// offers it.
        /// </summary>
        [Theory]
        [InlineData(MailserverVerbindungsart.Smtp, MailClientSecureSocketOptions.None)]
        [InlineData(MailserverVerbindungsart.Imap, MailClientSecureSocketOptions.None)]
        [InlineData(MailserverVerbindungsart.Pop3, MailClientSecureSocketOptions.None)]
        [InlineData(MailserverVerbindungsart.Imap, MailClientSecureSocketOptions.StartTlsWhenAvailable)]
        public void PruefeZugangsdaten_MeldetErfolgMitRichtigemPasswort(MailserverVerbindungsart verbindungsart, MailClientSecureSocketOptions secureSocketOptions)
        {
            var parameter = Postfach.Zugang(verbindungsart);
            parameter.SecureSocketOptions = secureSocketOptions;

            var ergebnis = new MailClientErsteller().PruefeZugangsdaten(parameter);

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            // Only the typed result carries Inhalt; the client must have been closed once the
            // credentials were verified.
            Assert.False(((Ergebnis<IMailService>)ergebnis).Inhalt.IsConnected);
        }

        /// <summary>
        /// A wrong password yields the authorization message; an empty server yields a message
        /// naming the MailServer parameter.
        /// </summary>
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
