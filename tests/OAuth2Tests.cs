/*
 * Checks XOAUTH2 sign-in: a valid token is used as is, a missing one is fetched with the password
 * and written back into the parameter, and both wrong token and wrong password fail. _Zugang
 * builds the access data from Postfach.Zugang. The sign-in service and the mail server share the
 * token read by Postfach.Token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoNex.Implementationen;
using GlobaleDefinitionen;
using MailKit;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Sign-in with XOAUTH2. The test host reaches the sign-in stand-in (stubs/anmeldedienst)
    /// through HTTPS_PROXY and SSL_CERT_FILE, as the README's test command sets them.
    /// </summary>
    public class OAuth2Tests
    {
        /// <summary>
        /// Expiry is one hour ahead when a token is given and null otherwise, so a null token means
        /// a new one must be fetched.
        /// </summary>
        private static MailClientErstellerParameter _Zugang(MailserverVerbindungsart verbindungsart, string passwort, string token)
        {
            var parameter = Postfach.Zugang(verbindungsart);
            parameter.ClientId = "00000000-0000-0000-0000-00000000c11e";
            parameter.Passwort = passwort;
            parameter.Token = token;
            // The cast gives the conditional a common type, as null alone has no DateTime? type.
            parameter.TokenAblaufDatum = token == null ? (DateTime?)null : DateTime.Now.AddHours(1);
            return parameter;
        }

        [Fact]
        public void Erstelle_NutztGueltigenTokenOhneAnmeldeanfrage()
        {
            // The stand-in refuses this password, so any sign-in request would make the result fail.
            var parameter = _Zugang(MailserverVerbindungsart.Imap, "nicht-gefragt", Postfach.Token());
            // Kept to prove the expiry is not rewritten when the existing token is used.
            DateTime? ablaufDatum = parameter.TokenAblaufDatum;

            Ergebnis<IMailService> ergebnis = new MailClientErsteller().Erstelle(parameter);

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            Assert.True(ergebnis.Inhalt.IsAuthenticated);
            Assert.Equal(ablaufDatum, parameter.TokenAblaufDatum);
            ergebnis.Inhalt.Dispose();
        }

        [Fact]
        public void SendeMail_HoltTokenBeimAnmeldedienst()
        {
            Postfach.Leere();
            var parameter = _Zugang(MailserverVerbindungsart.Smtp, Postfach.Passwort, null);
            var nachricht = new MimeMessageErstellerParameter { Titel = "Beleg OAuth2", Text = "Text", SenderEmail = Postfach.Login };
            nachricht.FuegeEmpfaengerHinzu("kunde@example.com", "Kunde");

            var ergebnis = new MailSender().SendeMail(parameter, new List<MimeMessageErstellerParameter> { nachricht });

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            Assert.Equal(Postfach.Token(), parameter.Token);
            // The fetched token is expected to last about an hour: anywhere from 50 to 70 minutes
            // from now.
            Assert.InRange(parameter.TokenAblaufDatum.Value, DateTime.Now.AddMinutes(50), DateTime.Now.AddMinutes(70));
            Assert.Equal(new[] { "Beleg OAuth2" }, Postfach.Nachrichten(1).Select(x => x.Subject));
        }

        [Fact]
        public void Erstelle_HoltFuerAndereVerbindungsartNeuenToken()
        {
            var mailClientErsteller = new MailClientErsteller();
            // Same creator instance: after an IMAP sign-in, the SMTP parameter still needs its own
            // token written into it.
            mailClientErsteller.Erstelle(_Zugang(MailserverVerbindungsart.Imap, Postfach.Passwort, null)).Inhalt.Dispose();
            var parameter = _Zugang(MailserverVerbindungsart.Smtp, Postfach.Passwort, null);

            Ergebnis<IMailService> ergebnis = mailClientErsteller.Erstelle(parameter);

            Assert.True(ergebnis.Erfolgreich(), ergebnis.Fehler.Anzeigetext());
            Assert.Equal(Postfach.Token(), parameter.Token);
            ergebnis.Inhalt.Dispose();
        }

        /// <summary>
        /// A good password with a bad token fails at the mail server; a bad password without token
        /// fails at the sign-in service, whose error code "AADSTS50126" must appear in the text.
        /// </summary>
        [Theory]
        [InlineData("geheim", "falscher-token", "Authentication failed")]
        [InlineData("falsch", null, "AADSTS50126")]
        public void Erstelle_SchlaegtFehl(string passwort, string token, string erwarteterText)
        {
            var ergebnis = new MailClientErsteller().Erstelle(_Zugang(MailserverVerbindungsart.Imap, passwort, token));

            Assert.False(ergebnis.Erfolgreich());
            Assert.Contains(erwarteterText, ergebnis.Fehler.Anzeigetext());
        }
    }
}
