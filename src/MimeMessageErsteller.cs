/*
 * Turns one MimeMessageErstellerParameter into a MimeKit MimeMessage with subject, HTML or plain
 * body, attachments, sender, and To and BCC recipients. Erstelle validates first, creates a fresh
 * message and then fills it. The parameter and the message live in fields that every call
 * overwrites. Any exception, including the validation ones, comes back as a failed Ergebnis rather
 * than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoNex.Tools;
using GlobaleDefinitionen;
using GlobaleDefinitionen.Extensions;
using Implementationen;
using MimeKit;

namespace ElvoNex.Implementationen
{
    public class MimeMessageErsteller : BehandleErgebnisExceptionBasis, IMimeMessageErsteller
    {
        private MimeMessage              _MimeMessage;
        private MimeMessageErstellerParameter _Parameter;

        #region IMimeMessageErsteller

        public Ergebnis<MimeMessage> Erstelle(MimeMessageErstellerParameter mimeMessageErstellerParameter)
        {
            try
            {
                _Initialisiere(mimeMessageErstellerParameter);

                _ErstelleMessage();

                return Ergebnis<MimeMessage>.Erfolg(_MimeMessage);
            }
            catch (Exception exception)
            {
                return _BehandleTypedException<MimeMessage>(null, exception);
            }
        }

        #endregion

        #region private Methoden

        private void _ErstelleMessage()
        {
            _MimeMessage.Subject = _Parameter.Titel;

            // IstHtml decides which single body part is set and the other stays empty, so the
            // message carries no alternative plain-text version.
            var bodyBuilder = _Parameter.IstHtml ?
                              new BodyBuilder { HtmlBody = _Parameter.Text } :
                              new BodyBuilder { TextBody = _Parameter.Text };

            // Byte attachments are added under their given file name. Entries in ListeAnhaenge are
            // file paths that MimeKit reads from disk when they are added, so a missing file
            // throws and fails the whole message.
            _Parameter.DicByteAnhaenge.Each(x => bodyBuilder.Attachments.Add(x.Key, x.Value));
            _Parameter.ListeAnhaenge.Each(x => bodyBuilder.Attachments.Add(x));

            _MimeMessage.Body = bodyBuilder.ToMessageBody();

            // A null sender name becomes empty, so MailboxAddress always gets a name string and
            // only the address shows.
            _MimeMessage.From.Add(new MailboxAddress(_Parameter.SenderName ?? string.Empty, _Parameter.SenderEmail));

            foreach (var empfaenger in _Parameter.Empfaenger)
            {
                // The dictionary key is the address and the value is the display name; BCC below
                // uses the same layout.
                _MimeMessage.To.Add(new MailboxAddress(empfaenger.Value ?? string.Empty, empfaenger.Key));
            }

            // BCC is optional, and a null dictionary simply adds no BCC recipients.
            if (_Parameter.BccEmpfaenger != null)
            {
                _Parameter.BccEmpfaenger.Each(x => _MimeMessage.Bcc.Add(new MailboxAddress(x.Value ?? string.Empty, x.Key)));
            }
        }

        private void _Initialisiere(MimeMessageErstellerParameter mimeMessageErstellerParameter)
        {
            _PruefeParameter(mimeMessageErstellerParameter);

            _MimeMessage = new MimeMessage();
        }

        private void _PruefeParameter(MimeMessageErstellerParameter mimeMessageErstellerParameter)
        {
            if (mimeMessageErstellerParameter == null)
            {
                throw new ArgumentNullException(nameof(mimeMessageErstellerParameter));
            }
            if (string.IsNullOrWhiteSpace(mimeMessageErstellerParameter.Titel))
            {
                throw new ArgumentNullException("mimeMessageErstellerParameter.Titel");
            }
            // Invalid sender and recipient addresses are also reported as ArgumentNullException,
            // naming the field.
            if (!mimeMessageErstellerParameter.SenderEmail.IsValidEmail())
            {
                throw new ArgumentNullException("mimeMessageErstellerParameter.SenderEmail");
            }
            if (mimeMessageErstellerParameter.Empfaenger == null || !mimeMessageErstellerParameter.Empfaenger.Any())
            {
                throw new ArgumentNullException("mimeMessageErstellerParameter.EmpfaengerEmail");
            }
            // Throws on the first recipient whose address fails the check, with that address in
            // the message.
            foreach (var kvp in mimeMessageErstellerParameter.Empfaenger.Where(kvp => !kvp.Key.IsValidEmail()))
            {
                throw new ArgumentNullException("mimeMessageErstellerParameter.EmpfaengerEmail - " + kvp.Key);
            }

            _Parameter = mimeMessageErstellerParameter;
            // A null file list is replaced on the caller's parameter object, so the attachment
            // loop always has a list to walk.
            if (_Parameter.ListeAnhaenge == null)
            {
                _Parameter.ListeAnhaenge = new List<string>();
            }
        }
        #endregion
    }
}
