/*
 * Supplies an OAuth access token for a mail account by signing in with its login and password
 * through a public client application of the Microsoft identity library. Each call checks and
 * stores the parameters, then rebuilds the scope list for the connection type and a new client
 * application. It then either returns the token held from an earlier call or acquires a fresh one.
 * The held result, the account it was issued for and the parameter object are state shared between
 * calls on the same instance. A freshly acquired token is also written back into the caller's
 * parameter object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GlobaleDefinitionen;
using Implementationen;
using Microsoft.Identity.Client;

namespace ElvoNex.Implementationen
{
    public class ExchangeTokenHoler : ITokenHoler
    {
        /// <summary>
        /// Rebuilt on every call, so reuse of a token across calls rests on _Result rather than on
        /// this application.
        /// </summary>
        private IPublicClientApplication _PublicClientApplication;
        /// <summary>
        /// Account from the last acquisition. It is compared by user name with the current login to
        /// decide whether _Result may be reused.
        /// </summary>
        private IAccount _Account;
        private MailClientErstellerParameter _MailParameter;
        private IList<string> _Scopes;
        /// <summary>
        /// Last acquired result. It is null until the first call and is replaced whenever the reuse
        /// condition below fails.
        /// </summary>
        private AuthenticationResult _Result;
        
        public string HoleAuthentifizierungstoken(MailClientErstellerParameter mailClientErstellerParameter)
        {
            _PruefeParameter(mailClientErstellerParameter);
            // Example: for Imap the list becomes email, offline_access and the IMAP access scope.
            // The protocol scope is always last, which the reuse check relies on through Last().
            _ErstelleScopes();
            _ErstelleClientAnwendung();

            // A new token is fetched when none is held, it was fetched for another login or scope,
            // or it expires within one minute of now, so a connection is not opened with a token
            // about to lapse.
            if (_Result == null || !_AccountDatenVorhanden() || !_Result.Scopes.Contains(_Scopes.Last()) || _Result.ExpiresOn.LocalDateTime < DatumsBereitsteller.Jetzt().AddMinutes(1))
            {
                // Blocks until the acquisition finishes. An exception thrown inside it reaches the
                // caller wrapped in an AggregateException.
                _Result = _ErwerbeAuthentifizierungstoken().Result;
            }

            return _Result.AccessToken;
        }
        
        private void _PruefeParameter(MailClientErstellerParameter mailClientErstellerParameter)
        {
            if (mailClientErstellerParameter == null)
                throw new ArgumentNullException("mailClientErstellerParameter");

            if (string.IsNullOrEmpty(mailClientErstellerParameter.ClientId))
                throw new ArgumentNullException("mailClientErstellerParameter.ClientId");

            if (mailClientErstellerParameter.MailserverVerbindungsart == MailserverVerbindungsart.NichtDefiniert)
                throw new InvalidEnumArgumentException("mailClientErstellerParameter.MailserverVerbindungsart == MailserverVerbindungsart.NichtDefiniert");

            _MailParameter = mailClientErstellerParameter;
        }

        private void _ErstelleScopes()
        {
            // The two common scopes come first and each case appends exactly one protocol scope.
            // NichtDefiniert is already rejected by _PruefeParameter, so the default branch is
            // reached only by other enum values.
            _Scopes = new List<string>() { "email", "offline_access" };
            switch (_MailParameter.MailserverVerbindungsart)
            {
                case MailserverVerbindungsart.Imap:
                    _Scopes.Add("https://outlook.office.com/IMAP.AccessAsUser.All");
                    break;
                case MailserverVerbindungsart.Pop3:
                    _Scopes.Add("https://outlook.office.com/POP.AccessAsUser.All");
                    break;
                case MailserverVerbindungsart.Smtp:
                    _Scopes.Add("https://outlook.office.com/SMTP.Send");
                    break;
                default:
                    throw new Exception("HoleAuthentifizierungstoken: MailserverVerbindungsartist nicht definiert!");
            }
        }

        private PublicClientApplicationOptions _ErstelleAnwendungsoptionen()
        {
            PublicClientApplicationOptions _Anwendungsoptionen = new PublicClientApplicationOptions();

            _Anwendungsoptionen.ClientId = _MailParameter.ClientId;
            _Anwendungsoptionen.TenantId = "";
            _Anwendungsoptionen.RedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

            return _Anwendungsoptionen;
        }
        
        //https://github.com/AzureAD/azure-activedirectory-library-for-dotnet/wiki/Migrating-from-ADAL.NET
        private void _ErstelleClientAnwendung()
        {
            _PublicClientApplication = PublicClientApplicationBuilder.Create(_MailParameter.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true)
                .Build();
        }

        private async Task<AuthenticationResult> _ErwerbeAuthentifizierungstoken()
        {
            LogSchreiber.SchreibeLogEintrag(LogLevel.Information, "ExchangeTokenHoler: Authentifizierungstoken wird neu geholt...");
            // Username-and-password flow: the plain password is turned into a SecureString through
            // NetworkCredential before it is passed on.
            AuthenticationResult _AuthentifizierungsResult = await _PublicClientApplication.AcquireTokenByUsernamePassword(_Scopes, _MailParameter.Login, new NetworkCredential("", _MailParameter.Passwort).SecurePassword).ExecuteAsync();
                
            if (_AuthentifizierungsResult == null) 
                throw new Exception("ExchangeTokenHoler: Authentifizierungstoken konnte nicht geholt werden.");

            if (string.IsNullOrEmpty(_AuthentifizierungsResult.AccessToken))
                throw new Exception("ExchangeTokenHoler: AccessToken ist nicht gesetzt!");

            LogSchreiber.SchreibeLogEintrag(LogLevel.Information, "ExchangeTokenHoler: Authentifizierungstoken wurde erfolgreich geholt.");
            LogSchreiber.SchreibeLogEintrag(LogLevel.Information, string.Format("ExchangeTokenHoler: Token läuft am {0} um {1} Uhr aus.", _AuthentifizierungsResult.ExpiresOn.DateTime.ToString("dd.MM.yyyy"), _AuthentifizierungsResult.ExpiresOn.DateTime.ToString("HH:mm:ss")));
            // The caller's parameter object receives the token and its expiry converted to local
            // time.
            _MailParameter.Token = _AuthentifizierungsResult.AccessToken;
            _MailParameter.TokenAblaufDatum = _AuthentifizierungsResult.ExpiresOn.LocalDateTime;

            // Kept so later calls can tell whether the held token belongs to the same login.
            _Account = _AuthentifizierungsResult.Account;

            return _AuthentifizierungsResult;
        }

        private bool _AccountDatenVorhanden()
        {
            // This is an exact, case-sensitive match, so a different login forces a new token even
            // while the old one is still valid.
            return _Account != null && _Account.Username.Equals(_MailParameter.Login);
        }        
    }
}
