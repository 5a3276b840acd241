/*
 * Declares the contracts for fetching and saving mail attachments, creating mail clients and MIME
 * messages, OAuth2 authorisation, token retrieval and SMTP sending. Every method except
 * ITokenHoler's reports its outcome through a GlobaleDefinitionen.Ergebnis or FehlerObjekt value
 * rather than through an exception.
 */
using System.Collections.Generic;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace ElvoNex.Implementationen
{
    public interface IMailAbrufer
    {
        /// <summary>
        /// Takes client settings as well as retrieval settings. IMailAnhangAbrufer takes only the
        /// latter, and its implementation Pop3AnhangAbrufer receives an already created mail
        /// service through its constructor.
        /// </summary>
        GlobaleDefinitionen.Ergebnis RufeAnhaengeAb( MailClientErstellerParameter mailClientErstellerParameter, MailAbrufParameter abrufParameter );
    }

    public interface IMailAnhangAbrufer
    {
        GlobaleDefinitionen.Ergebnis RufeAnhaengeAb( MailAbrufParameter abrufParameter );
    }

    public interface IMailAnhangSpeicherer
    {
        GlobaleDefinitionen.FehlerObjekt Speichere( MailAbrufParameter abrufParameter, MimeEntity anhang );

        /// <summary>
        /// Pop3AnhangAbrufer passes all attachments of one mail in one call and keeps that mail on
        /// the server when the returned FehlerObjekt has errors.
        /// </summary>
        GlobaleDefinitionen.FehlerObjekt SpeichereListe( MailAbrufParameter abrufParameter, IList< MimeEntity > anhaenge );
    }

    public interface IMailClientErsteller
    {
        GlobaleDefinitionen.Ergebnis< IMailService > Erstelle( MailClientErstellerParameter mailClientErstellerParameter );

        GlobaleDefinitionen.Ergebnis PruefeZugangsdaten( MailClientErstellerParameter mailClientErstellerParameter );
    }

    public interface IMailSender
    {
        GlobaleDefinitionen.Ergebnis SendeMail( MailClientErstellerParameter mailClientErstellerParameter, IList< MimeMessageErstellerParameter > mimeMessageErstellerParameterListe );
    }

    public interface IMimeMessageErsteller
    {
        GlobaleDefinitionen.Ergebnis< MimeMessage > Erstelle( MimeMessageErstellerParameter mimeMessageErstellerParameter );
    }

    public interface IOAuth2Autorisierer
    {
        GlobaleDefinitionen.Ergebnis< SaslMechanismOAuth2 > ErstelleAutorisierung( MailClientErstellerParameter mailClientErstellerParameter );
    }

    public interface ISmtpMailSender
    {
        GlobaleDefinitionen.Ergebnis SendeEmail( SmtpClient smtpClient, MimeMessage mimeMessage );
    }

    public interface ITokenHoler
    {
        string HoleAuthentifizierungstoken( MailClientErstellerParameter mailClientErstellerParameter );
    }
}
