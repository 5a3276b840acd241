/*
 * Sends a batch of mails over one SMTP connection and reports the outcome as an Ergebnis.
 * SendeMail checks its input and builds the SMTP client through IMailClientErsteller. It then
 * turns each parameter into a MimeMessage through IMimeMessageErsteller, sends the messages in
 * order through ISmtpMailSender and closes the connection. Problems with single mails are gathered
 * in a FehlerObjekt that is reset on every call, and any entry makes the whole result a failure,
 * even when other mails went out. Exceptions close the connection and become a failed result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ElvoNex.Tools;
using GlobaleDefinitionen;
using GlobaleDefinitionen.Extensions;
using Implementationen;
using MailKit.Net.Smtp;

using MimeKit;

namespace ElvoNex.Implementationen
{
    public class MailSender : BehandleErgebnisExceptionBasis, IMailSender
    {
        #region Felder
        private readonly IMailClientErsteller    _MailClientErsteller;
        private readonly IMimeMessageErsteller   _MimeMessageErsteller;
        private readonly ISmtpMailSender         _SmtpMailSender;
        /// <summary>
        /// Kept in a field so that _SchliesseVerbindung can reach it from both the normal path and
        /// the catch block.
        /// </summary>
        private MailKit.IMailService           _MailService;
        private FehlerObjekt _FehlerObjekt;
        #endregion

        #region Konstruktor
        public MailSender()
            : this(new MailClientErsteller(), new MimeMessageErsteller(), new SmtpMailSender())
        { }

        public MailSender(IMailClientErsteller mailClientErsteller,
                          IMimeMessageErsteller mimeMessageErsteller,
                          ISmtpMailSender smtpMailSender)
        {
            _MailClientErsteller = mailClientErsteller;
            _MimeMessageErsteller = mimeMessageErsteller;
            _SmtpMailSender = smtpMailSender;
        }
        #endregion

        #region IMailSender
        /// <summary>
        /// A mail that fails to build does not stop the rest: it is left out and noted in
        /// _FehlerObjekt, and the others are still sent. Example: three parameters with the second
        /// invalid give two sent mails and a failed result.
        /// </summary>
        public Ergebnis SendeMail(MailClientErstellerParameter mailClientErstellerParameter, IList<MimeMessageErstellerParameter> mimeMessageErstellerParameterListe)
        {
            try
            {
                _PruefeParameter(mailClientErstellerParameter, mimeMessageErstellerParameterListe);
                _Initialisiere();

                _MailService = _ErstelleSmtpClient(mailClientErstellerParameter);

                var mimeMessages = _ErstelleMimeMessages(mimeMessageErstellerParameterListe);

                _SendeMail(mimeMessages);

                _SchliesseVerbindung();

                return _FehlerObjekt.HatFehler() ? Ergebnis.Fehlschlag(_FehlerObjekt) : Ergebnis.Erfolg();
            }
            catch (Exception exception)
            {
                _SchliesseVerbindung();
                return _BehandleException(null, exception);
            }
        }

        private void _PruefeParameter(MailClientErstellerParameter mailClientErstellerParameter, IEnumerable<MimeMessageErstellerParameter> mimeMessageErstellerParameterListe)
        {
            if (mailClientErstellerParameter == null)
            {
                throw new ArgumentNullException(nameof(mailClientErstellerParameter));
            }
            // Only SMTP is accepted, because the client is later cast to SmtpClient.
            if (mailClientErstellerParameter.MailserverVerbindungsart != MailserverVerbindungsart.Smtp)
            {
                throw new InvalidEnumArgumentException("mailClientErstellerParameter.MailserverVerbindungsart != MailserverVerbindungsart.Smtp");
            }
            // An empty list is rejected with the same ArgumentNullException as null.
            if (mimeMessageErstellerParameterListe == null || !mimeMessageErstellerParameterListe.Any())
            {
                throw new ArgumentNullException(nameof(mimeMessageErstellerParameterListe));
            }
        }

        private void _Initialisiere()
        {
            _FehlerObjekt = new FehlerObjekt();
        }

        private IEnumerable<MimeMessage> _ErstelleMimeMessages(IEnumerable<MimeMessageErstellerParameter> mimeMessageErstellerParameterListe)
        {
            var mimeMessages = new List<MimeMessage>();

            // For a failed build, the note names the first recipient address and the subject. The
            // null-conditional keeps a missing recipient dictionary from throwing while the note
            // is built.
            mimeMessageErstellerParameterListe.Each(mimeMessageErstellerParameter =>
                {
                    var mimeMessageErgebnis = _MimeMessageErsteller.Erstelle(mimeMessageErstellerParameter);
                    if (mimeMessageErgebnis.Erfolgreich())
                    {
                        mimeMessages.Add(mimeMessageErgebnis.Inhalt);
                    }
                    else
                    {
                        _FehlerObjekt.Add($"MailSender: Fehler bei der Erstellung der Mail-Nachricht. Die Mail für den Empfänger {mimeMessageErstellerParameter.Empfaenger?.FirstOrDefault().Key} mit dem Betreff {mimeMessageErstellerParameter.Titel} konnte nicht ersellt werden.");
                    }
                });

            return mimeMessages;
        }

        private SmtpClient _ErstelleSmtpClient(MailClientErstellerParameter mailClientErstellerParameter)
        {
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailSender: SmtpClient wird erstellt.");

            var mailClientErstellerErgebnis = _MailClientErsteller.Erstelle(mailClientErstellerParameter);
            if (mailClientErstellerErgebnis.Erfolgreich())
            {
                // The cast holds as long as the creator returns an SmtpClient for SMTP parameters,
                // which MailClientErsteller does.
                return (SmtpClient)mailClientErstellerErgebnis.Inhalt;
            }

            throw new ErgebnisFehler("Fehler bei der Erstellung der SMTP-Verbindung. " + mailClientErstellerErgebnis.Fehler);
        }

        private void _SendeMail(IEnumerable<MimeMessage> mimeMessages)
        {
            LogSchreiber.SchreibeLogEintrag(LogLevel.Info, "MailSender: Mails werden versendet.");
            // Materialises the sequence once, so the loop and the error report index into the same
            // array.
            var zuVersendendeMails = mimeMessages as MimeMessage[] ?? mimeMessages.ToArray();
            // Stops at the first failed send, and later mails are not attempted. Example: with
            // five mails and the third failing (i = 2), two are sent and the report lists the
            // recipients of mails three to five.
            for (var i = 0; i < zuVersendendeMails.Count(); i++)
            {
                var ergebnis = _SmtpMailSender.SendeEmail((SmtpClient) _MailService, zuVersendendeMails[i]);
                if (!ergebnis.Erfolgreich())
                {
                    _SchreibeFehlermeldungen(i, zuVersendendeMails, ergebnis);
                    break;
                }
            }
        }

        private void _SchreibeFehlermeldungen(int index, MimeMessage[] zuVersendendeMails, Ergebnis ergebnis)
        {
            // The doubled braces keep literal {0} and {1} in the interpolated string for the later
            // string.Format; the error goes in as {1}, so braces in its text are not read as
            // placeholders.
            var anzeigetext = $"MailSender: Fehler beim Versenden der E-Mail/s mit dem Beleg/en: '{{0}}' {Environment.NewLine}{{1}}";
            var empfaengerNamen = string.Empty;

            // Starts at the failed mail and runs to the end, naming every mail that was not sent.
            // Only the display name of each first To address is used, so a recipient without a
            // name adds an empty line and a mail without a To address adds nothing.
            for (var j = index; j < zuVersendendeMails.Count(); j++)
            {
                var mailto = zuVersendendeMails[j].To.FirstOrDefault();
                if (mailto != null)
                {
                    empfaengerNamen = empfaengerNamen + Environment.NewLine + mailto.Name;
                }
            }

            // The same formatted text goes to the log and into _FehlerObjekt.
            LogSchreiber.SchreibeLogEintrag(LogLevel.Error, string.Format(anzeigetext, empfaengerNamen, ergebnis.Fehler));
            _FehlerObjekt.Add(string.Format(anzeigetext, empfaengerNamen, ergebnis.Fehler));
        }

        private void _SchliesseVerbindung()
        {
            // Only closes a client that is still connected; true ends the SMTP session with QUIT
            // before closing.
            if(_MailService != null && _MailService.IsConnected)
            {
                _MailService.Disconnect(quit: true);
            }
        }
        #endregion
    }
}
