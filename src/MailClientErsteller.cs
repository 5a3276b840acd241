/*
 * Builds a connected and signed-in MailKit mail client for SMTP, IMAP or POP3 from a
 * MailClientErstellerParameter, and returns it inside an Ergebnis instead of throwing. Erstelle
 * runs three steps in a fixed order. It first checks and stores the parameter and creates the
 * matching client object, then connects it to the server, then authenticates with either login and
 * password or OAuth2 through IOAuth2Autorisierer. The steps pass the parameter and client to each
 * other through protected fields that every Erstelle call overwrites, so each later step depends
 * on _Initialisiere having run first. Errors from any step are caught in Erstelle and turned into
 * a failed result by the base class.
 */
using System;
using System.Net;
using GlobaleDefinitionen;
using Implementationen;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace ElvoNex.Implementationen
{
    public class MailClientErsteller : BehandleErgebnisExceptionBasis, IMailClientErsteller
    {
        #region Felder

        /// <summary>
        /// Set by _PruefeParameter and read by every later step. Connecting for sending may change
        /// its SecureSocketOptions, and because this is the caller's own object, the caller sees
        /// that change.
        /// </summary>
        protected MailClientErstellerParameter _MailClientErstellerParameter;
        protected IOAuth2Autorisierer _OAuth2Autorisierer;
        /// <summary>
        /// The client being built: whatever _ErstelleClient created last, and what Erstelle returns
        /// on success.
        /// </summary>
        protected IMailService _MailClient;
        #endregion

        #region Konstruktor

        /// <summary>
        /// Wires in the default OAuth2 authoriser; the other constructor lets a different one be
        /// passed in.
        /// </summary>
        public MailClientErsteller()
            : this(new OAuth2Autorisierer())
        { }

        public MailClientErsteller(IOAuth2Autorisierer oAuth2Autorisierer)
        {
            _OAuth2Autorisierer = oAuth2Autorisierer;
        }

        #endregion

        #region IMailClientErsteller

        /// <summary>
        /// The order matters because _ErstelleConnection and _Autorisiere read the fields that
        /// _Initialisiere fills. A failed result carries no client.
        /// </summary>
        public Ergebnis<IMailService> Erstelle(MailClientErstellerParameter mailClientErstellerParameter)
        {
            try
            {
                _Initialisiere(mailClientErstellerParameter);

                _ErstelleConnection();

                _Autorisiere();

                return Ergebnis<IMailService>.Erfolg(_MailClient);
            }
            catch (Exception exception)
            {
                // Exceptions from every step land here, including the ErgebnisFehler wrappers that
                // the connection and authorisation steps throw with their own message prefix.
                return _BehandleTypedException<IMailService>(null, exception);
            }
        }

        /// <summary>
        /// Opens and signs in a real connection just to test the credentials; the client in the
        /// result is disconnected again.
        /// </summary>
        public Ergebnis PruefeZugangsdaten(MailClientErstellerParameter mailClientErstellerParameter)
        {
            Ergebnis<IMailService> ergebnis = Erstelle(mailClientErstellerParameter);
            if (ergebnis.Erfolgreich())
            {
                // Only a successful result holds a connected client. Passing true lets MailKit end
                // the session with the protocol's quit command before closing. A failed result is
                // returned unchanged.
                ergebnis.Inhalt.Disconnect(true);
            }
            return ergebnis;
        }

        #endregion
        #region Methoden

        protected void _Initialisiere(MailClientErstellerParameter mailClientErstellerParameter)
        {
            // Validation must come first, because _ErstelleClient switches on the field that
            // _PruefeParameter sets.
            _PruefeParameter(mailClientErstellerParameter);

            _ErstelleClient();
        }

        private void _ErstelleClient()
        {
            // Each branch creates the MailKit client for its protocol; all three implement
            // IMailService, so later steps treat them alike. Any value outside the three, such as
            // a cast integer, throws.
            switch (_MailClientErstellerParameter.MailserverVerbindungsart)
            {
                case MailserverVerbindungsart.Smtp:
                    _MailClient = new SmtpClient();
                    break;
                case MailserverVerbindungsart.Imap:
                    _MailClient = new ImapClient();
                    break;
                case MailserverVerbindungsart.Pop3:
                    _MailClient = new Pop3Client();
                    break;
                default:
                    throw new ErgebnisUnerwarteterFehler("Fehler bei der Erstellung des MailClients. " + $"Falsche MailserverVerbindungsart {_MailClientErstellerParameter.MailserverVerbindungsart}.");
            }
        }

        protected void _ErstelleConnection()
        {
            // Any failure while connecting, including the unknown-option exception from the
            // mapping, is rethrown as ErgebnisFehler carrying only the inner message text.
            try
            {
                // IMAP and POP3 connect with a plain SSL flag unless a StartTls option is set, while
                // SMTP uses the mapped socket option; the error text mentions SMTP for both.
                if (_MailClientErstellerParameter.IstMailAbruf())
                {
                    _ErstelleConnectionFuerMailAbruf();
                }
                else
                {
                    _ErstelleConnectionFuerMailVersand();
                }
            }
            catch (Exception exception)
            {
                throw new ErgebnisFehler("Fehler bei der SMTP-Server-Verbindung. " + exception.Message);
            }
        }

        private void _ErstelleConnectionFuerMailAbruf()
        {
            // The StartTls options upgrade the plain connection, mapped as for SMTP; any other
            // option than None asks for SSL on connect here.
            if (_MailClientErstellerParameter.SecureSocketOptions == MailClientSecureSocketOptions.StartTls || _MailClientErstellerParameter.SecureSocketOptions == MailClientSecureSocketOptions.StartTlsWhenAvailable)
            {
                // Example: StartTls maps to MailKit's StartTls, so the session starts unencrypted
                // on the given port and is upgraded during Connect.
                _MailClient.Connect(_MailClientErstellerParameter.MailServer,
                                    _MailClientErstellerParameter.MailPort,
                                    _MappeSecureSocketOptions(_MailClientErstellerParameter.SecureSocketOptions));
                return;
            }

            // This overload takes a bool instead of the MailKit enum. Example: Auto, which MailKit
            // could otherwise resolve itself, becomes true here and so always starts with SSL.
            _MailClient.Connect(_MailClientErstellerParameter.MailServer,
                                _MailClientErstellerParameter.MailPort,
                                _MailClientErstellerParameter.SecureSocketOptions != MailClientSecureSocketOptions.None);
        }

        private void _ErstelleConnectionFuerMailVersand()
        {
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailClientErsteller: Connection für Mailversand wird erstellt.");

            // When a ClientId is set, the configured option is replaced by Auto and MailKit
            // chooses the security mode. This writes into the caller's parameter object.
            if (!string.IsNullOrEmpty(_MailClientErstellerParameter.ClientId))
            {
                _MailClientErstellerParameter.SecureSocketOptions = MailClientSecureSocketOptions.Auto;
            }

            _MailClient.Connect(_MailClientErstellerParameter.MailServer,
                                _MailClientErstellerParameter.MailPort,
                                _MappeSecureSocketOptions(_MailClientErstellerParameter.SecureSocketOptions));

            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailClientErsteller: Connection für Mailversand wurde erfolgreich erstellt.");
        }

        /// <summary>
        /// Translates the project's option enum one to one into MailKit's SecureSocketOptions. An
        /// unknown value throws, and _ErstelleConnection rewraps that exception.
        /// </summary>
        private SecureSocketOptions _MappeSecureSocketOptions(MailClientSecureSocketOptions secureSocketOptions)
        {
            switch (secureSocketOptions)
            {
                case MailClientSecureSocketOptions.None:
                    return SecureSocketOptions.None;
                case MailClientSecureSocketOptions.Auto:
                    return SecureSocketOptions.Auto;
                case MailClientSecureSocketOptions.SslOnConnect:
                    return SecureSocketOptions.SslOnConnect;
                case MailClientSecureSocketOptions.StartTls:
                    return SecureSocketOptions.StartTls;
                case MailClientSecureSocketOptions.StartTlsWhenAvailable:
                    return SecureSocketOptions.StartTlsWhenAvailable;
                default:
                    throw new ErgebnisUnerwarteterFehler("Fehler bei der Erstellung des MailClients. " + $"Falsche SecureSocketOptions {_MailClientErstellerParameter.SecureSocketOptions}.");
            }
        }

        protected void _Autorisiere()
        {
            try
            {
                // A non-empty ClientId selects OAuth2, and otherwise login and password are used.
                // This is the same test that makes SMTP connect with Auto.
                if (string.IsNullOrEmpty(_MailClientErstellerParameter.ClientId))
                {
                    _AutorisiereMitUsernameUndPasswort();
                }
                else
                {
                    _AutorisiereMitOAuth2();
                }
            }
            catch (Exception exception)
            {
                // The client connected but not signed in is closed, as no caller gets it.
                _MailClient.Dispose();
                throw new ErgebnisFehler("Fehler bei der MailClient-Autorisierung. " + exception.Message);
            }
        }

        private void _AutorisiereMitUsernameUndPasswort()
        {
            // If login and password are both empty, no sign-in happens at all and the client is
            // returned connected but unauthenticated. If only one of them is empty, authentication
            // is still attempted with it.
            if (string.IsNullOrEmpty(_MailClientErstellerParameter.Login) && string.IsNullOrEmpty(_MailClientErstellerParameter.Passwort))
            {
                return;
            }
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailClientErsteller: Autorisierung mit Username und Passwort wird versucht.");
            var networkCredential = new NetworkCredential(_MailClientErstellerParameter.Login, _MailClientErstellerParameter.Passwort);
            _MailClient.Authenticate(networkCredential);
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailClientErsteller: Autorisierung mit Username und Passwort war erfolgreich.");
        }

        private void _AutorisiereMitOAuth2()
        {
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailClientErsteller: Autorisierung mit OAuth2 wird versucht.");
            // The authoriser returns a SASL mechanism or a failure. A failure is logged and thrown
            // with its own error object; _Autorisiere then catches it, disposes the client and
            // rewraps it.
            var oAuth2Authorization = _OAuth2Autorisierer.ErstelleAutorisierung(_MailClientErstellerParameter);
            if (!oAuth2Authorization.Erfolgreich())
            {
                LogSchreiber.SchreibeLogEintrag(LogLevel.Error, "MailClientErsteller: Autorisierung mit OAuth2 war nicht erfolgreich. " + oAuth2Authorization.Fehler.Anzeigetext());
                throw new ErgebnisFehler(oAuth2Authorization.Fehler);
            }
            _MailClient.Authenticate(oAuth2Authorization.Inhalt);
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailClientErsteller: Autorisierung mit OAuth2 war erfolgreich.");
        }

        private void _PruefeParameter(MailClientErstellerParameter mailClientErstellerParameter)
        {
            if (mailClientErstellerParameter == null)
            {
                throw new ArgumentNullException(nameof(mailClientErstellerParameter));
            }
            // An empty server name is also reported as ArgumentNullException. The port and the
            // remaining fields are not checked here.
            if (string.IsNullOrEmpty(mailClientErstellerParameter.MailServer))
            {
                throw new ArgumentNullException("mailClientErstellerParameter.MailServer");
            }

            // Stored only after every check passes, so a rejected parameter never reaches the
            // later steps.
            _MailClientErstellerParameter = mailClientErstellerParameter;
        }

        #endregion
    }
}
