/*
 * Sends one already built MimeMessage through a caller-supplied SmtpClient. Any exception,
 * including a failed argument check, is logged and turned into a Fehlschlag instead of escaping.
 */
using System;
using GlobaleDefinitionen;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Text;

namespace ElvoNex.Implementationen
{
    public class SmtpMailSender : ISmtpMailSender
    {
        public GlobaleDefinitionen.Ergebnis SendeEmail( SmtpClient smtpClient, MimeMessage mimeMessage )
        {
            try
            {
                _PruefeParameter( smtpClient, mimeMessage );

                // This method neither connects nor authenticates the client.
                smtpClient.Send( mimeMessage );

                return GlobaleDefinitionen.Ergebnis.Erfolg();
            }
            catch( Exception exc )
            {
                LogSchreiber.SchreibeLogEintrag( LogLevel.Fehler, string.Empty, string.Empty, "IPOS", exc );

                return GlobaleDefinitionen.Ergebnis.Fehlschlag( "Fehler beim Senden der E-Mail. " + exc.Message );
            }
        }

        /// <summary>
        /// Throws ArgumentException with only the parameter name, so the Fehlschlag text from
        /// SendeEmail ends with that name.
        /// </summary>
        private void _PruefeParameter( SmtpClient smtpClient, MimeMessage mimeMessage )
        {
            if( smtpClient == null )
            {
                throw new ArgumentException( "smtpClient" );
            }

            if( mimeMessage == null )
            {
                throw new ArgumentException( "mimeMessage" );
            }
        }
    }
}
