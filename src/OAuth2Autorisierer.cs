/*
 * Produces the MailKit SASL OAUTH2 mechanism used to sign a mail client in with a login and an
 * access token. A token stored in the parameter is reused while it stays valid for more than
 * another minute; otherwise one is fetched through the ITokenHoler. Failures, including missing
 * input, are logged and returned as a failed Ergebnis.
 */
using System;
using System.ComponentModel;
using GlobaleDefinitionen;
using Implementationen;
using MailKit;
using MailKit.Security;

namespace ElvoNex.Implementationen
{
    public class OAuth2Autorisierer : BehandleErgebnisExceptionBasis, IOAuth2Autorisierer
    {
        private readonly ITokenHoler _ExchangeTokenHoler;

        /// <summary>
        /// By default tokens come from ExchangeTokenHoler; the second constructor accepts another
        /// ITokenHoler.
        /// </summary>
        public OAuth2Autorisierer()
            : this(new ExchangeTokenHoler())
        { }

        public OAuth2Autorisierer(ITokenHoler exchangeTokenHoler)
        {
            _ExchangeTokenHoler = exchangeTokenHoler;
        }

        public Ergebnis<SaslMechanismOAuth2> ErstelleAutorisierung(MailClientErstellerParameter mailClientErstellerParameter)
        {
            try
            {
                LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "OAuth2Autorisierer: OAuth2 Authorisierung wird erzeugt.");
                _PruefeParameter(mailClientErstellerParameter);
                // Login, Passwort and ClientId are required even when a stored token is reused,
                // because the checks run before the token is chosen.
                var token = mailClientErstellerParameter.HatGueltigenToken() ? mailClientErstellerParameter.Token : _HoleAuthentifizierungstoken(mailClientErstellerParameter);

                // Login becomes the user name in the OAUTH2 exchange, alongside the token.
                return Ergebnis<SaslMechanismOAuth2>.Erfolg(new SaslMechanismOAuth2(mailClientErstellerParameter.Login, token));
            }
            catch (Exception exception)
            {
                LogSchreiber.SchreibeLogEintrag(LogLevel.Error, "OAuth2Autorisierer: OAuth2 Authorisierung konnte nicht erzeugt werden. ", string.Empty, "IPOS", exception);
                return _BehandleTypedException<SaslMechanismOAuth2>(null, exception);
            }
        }

        private void _PruefeParameter(MailClientErstellerParameter mailClientErstellerParameter)
        {
            if (mailClientErstellerParameter == null)
            {
                throw new ArgumentNullException(nameof(mailClientErstellerParameter));
            }
            // Missing values raise InvalidEnumArgumentException carrying the field name, which the
            // catch in ErstelleAutorisierung logs and returns as a failure.
            if(string.IsNullOrEmpty(mailClientErstellerParameter.Login))
            {
                throw new InvalidEnumArgumentException("mailClientErstellerParameter.Login");
            }
            if (string.IsNullOrEmpty(mailClientErstellerParameter.Passwort))
            {
                throw new InvalidEnumArgumentException("mailClientErstellerParameter.Passwort");
            }
            if (string.IsNullOrEmpty(mailClientErstellerParameter.ClientId))
            {
                throw new InvalidEnumArgumentException("mailClientErstellerParameter.ClientId");
            }
        }

        private string _HoleAuthentifizierungstoken(MailClientErstellerParameter mailClientErstellerParameter)
        {
            return _ExchangeTokenHoler.HoleAuthentifizierungstoken(mailClientErstellerParameter);
        }
    }
}
