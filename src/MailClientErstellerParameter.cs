/*
 * Holds the connection and sign-in settings for one mail server, tells whether the protocol
 * fetches mail, and checks whether a cached OAuth2 token is still fresh. Equals and GetHashCode
 * compare every field by value, so two parameter objects with the same settings count as equal.
 */
using System;
using GlobaleDefinitionen;
using Implementationen;

namespace ElvoNex.Implementationen
{
    public class MailClientErstellerParameter
    {
        public string                  Login;
        public string                  Passwort;
        public string                  MailServer;
        public int                     MailPort;
        public string                  ClientId;
        public string                  Token;
        public DateTime?               TokenAblaufDatum;
        public MailClientSecureSocketOptions SecureSocketOptions;
        public MailserverVerbindungsart MailserverVerbindungsart;

        /// <summary>
        /// True for IMAP and POP3 and false for SMTP; MailClientErsteller uses it to choose the
        /// connection path.
        /// </summary>
        public bool IstMailAbruf()
        {
            return MailserverVerbindungsart == MailserverVerbindungsart.Imap || MailserverVerbindungsart == MailserverVerbindungsart.Pop3;
        }

        /// <summary>
        /// A token counts only if it is non-empty, has an expiry, and that expiry lies more than
        /// one minute after DatumsBereitsteller.Jetzt(). Example: an expiry 30 seconds ahead gives
        /// false and one two minutes ahead gives true. A token without an expiry is never reused.
        /// </summary>
        public bool HatGueltigenToken()
        {
            if (!string.IsNullOrEmpty(Token))
            {
                if (TokenAblaufDatum.HasValue)
                {
                    return TokenAblaufDatum.Value > DatumsBereitsteller.Jetzt().AddMinutes(1);
                }

                return false;
            }

            return false;
        }

        #region Equals

        protected bool Equals(MailClientErstellerParameter other)
        {
            return string.Equals(ClientId, other.ClientId)
                && string.Equals(Login, other.Login) 
                && MailPort == other.MailPort
                && string.Equals(MailServer, other.MailServer)
                && MailserverVerbindungsart == other.MailserverVerbindungsart
                && string.Equals(Passwort, other.Passwort) 
                && SecureSocketOptions == other.SecureSocketOptions
                && string.Equals(Token, other.Token) 
                && TokenAblaufDatum == other.TokenAblaufDatum;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Comparing exact runtime types makes an instance of a derived class unequal to a base
            // instance with the same fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((MailClientErstellerParameter)obj);
        }

        public override int GetHashCode()
        {
            // Each step multiplies by 397 and XORs in the next field; unchecked lets the product
            // wrap on overflow rather than throw in a checked build. Null strings count as 0.
            unchecked
            {
                var hashCode = ClientId != null ? ClientId.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Login != null ? Login.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ MailPort;
                hashCode = (hashCode * 397) ^ (MailServer != null ? MailServer.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)MailserverVerbindungsart;
                hashCode = (hashCode * 397) ^ (Passwort != null ? Passwort.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)SecureSocketOptions;
                hashCode = (hashCode * 397) ^ (Token != null ? Token.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ TokenAblaufDatum.GetHashCode();
                return hashCode;
            }
        }

        #endregion
    }
}
