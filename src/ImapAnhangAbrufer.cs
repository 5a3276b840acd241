/*
 * Downloads attachments from IMAP inbox messages that match a search text and can delete the
 * processed messages. RufeAnhaengeAb checks the parameters, opens the inbox read-write and
 * searches for matching message ids. It then loads each message and hands its attachments to the
 * attachment saver. A message is flagged for deletion when saving succeeded and deletion is
 * wanted, and a final expunge removes the flagged messages. The folder and the parameters are kept
 * in fields between these steps, and any exception becomes a failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlobaleDefinitionen;
using GlobaleDefinitionen.Extensions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace ElvoNex.Implementationen
{
    public class ImapAnhangAbrufer : IMailAnhangAbrufer
    {
        private readonly IImapClient _ImapClient;
        private readonly IMailAnhangSpeicherer _MailAnhangSpeicherer;

        private IMailFolder _MailFolder;
        private MailAbrufParameter _AbrufParameter;

        public ImapAnhangAbrufer()
            : this(new ImapClient(), new MailAnhangSpeicherer())
        {
        }

        public ImapAnhangAbrufer(IMailService mailService)
            : this(mailService, new MailAnhangSpeicherer())
        {
        }

        public ImapAnhangAbrufer(IMailService mailService, IMailAnhangSpeicherer mailAnhangSpeicherer)
        {
            // The service must be an IMAP client; any other type throws InvalidCastException here.
            _ImapClient = (IImapClient)mailService;
            _MailAnhangSpeicherer = mailAnhangSpeicherer;
        }

        public Ergebnis RufeAnhaengeAb(MailAbrufParameter abrufParameter)
        {
            try
            {
                _PruefeParameter(abrufParameter);
                // Read-write access is needed so the Deleted flag can be set and the folder
                // expunged later.
                _OeffneOrdnerPosteingangMitLeseSchreibzugriff();
                FehlerObjekt _Fehler = _LadeMailsUndSpeichereAnhaenge();

                return _Fehler.HatFehler() ? Ergebnis.Fehlschlag(_Fehler) : Ergebnis.Erfolg();
            }
            catch (Exception ex)
            {
                return Ergebnis.Fehlschlag($"Fehler beim Abrufen der E-Mail-Anhänge. {ex.Message}");
            }
        }

        private void _PruefeParameter(MailAbrufParameter abrufParameter)
        {
            if (abrufParameter == null)
            {
                throw new ArgumentNullException("abrufParameter");
            }

            _AbrufParameter = abrufParameter;
        }

        private void _OeffneOrdnerPosteingangMitLeseSchreibzugriff()
        {
            _MailFolder = _ImapClient.Inbox;
            _MailFolder.Open(FolderAccess.ReadWrite);
        }

        private FehlerObjekt _LadeMailsUndSpeichereAnhaenge()
        {
            FehlerObjekt _Fehler = new FehlerObjekt();
            var _Filter = _ErstelleFilterFuerMailAbruf();

            IList<UniqueId> _VorhandeneMailIds = _LadeMailIdsFuerFilter(_Filter);
            // With no match, nothing is flagged or expunged and the untouched error object is
            // returned.
            if (_VorhandeneMailIds == null || !_VorhandeneMailIds.Any())
            {
                var _Meldung = $"Für {_AbrufParameter.BetreffzeileSuchText} konnten keine E-Mails gefunden werden!";
                LogSchreiber.SchreibeLogEintrag(LogLevel.Information, _Meldung, string.Empty, nameof(ImapAnhangAbrufer));
                return _Fehler;
            }

            // Example: for ids 5, 6 and 7, suppose 5 saves cleanly, 6 has no attachments and 7 has
            // a save error. Only 5 is flagged. 6 is merely logged, and the errors of 7 are
            // collected while its message stays in the inbox.
            _VorhandeneMailIds.Each(x =>
            {
                var _Mail = _HoleMailNachrichtFuer(x);

                if (_MailIstUnvollstaendig(x, _Mail))
                {
                    // This returns from the lambda only, so processing continues with the next id.
                    return;
                }
                    
                FehlerObjekt _SpeichereMailAnhaenge = this._SpeichereMailAnhaenge(_Mail.Attachments.ToList());
                if (_SpeichereMailAnhaenge.HatFehler())
                {
                    _Fehler.AddRange(_SpeichereMailAnhaenge);
                }
                else
                {
                    if (_DuerfenMailsGeloeschtWerden())
                    {
                        _MarkiereMailFuersLoeschen(x);
                    }
                }
            });

            // Expunge without a UID set removes every message in the inbox that carries the
            // Deleted flag, including any flagged outside this run.
            if (_DuerfenMailsGeloeschtWerden())
            {
                _LoescheMailNachrichten();
            }

            return _Fehler;
        }

        private SearchQuery _ErstelleFilterFuerMailAbruf()
        {
            // Any message containing the subject text, read or not; the file extension is checked
            // when each attachment is saved.
            return SearchQuery.MessageContains(_AbrufParameter.BetreffzeileSuchText);
        }

        private IList<UniqueId> _LadeMailIdsFuerFilter(SearchQuery filter)
        {
            return _MailFolder.Search(filter);
        }

        private MimeMessage _HoleMailNachrichtFuer(UniqueId id)
        {
            return _MailFolder.GetMessage(id);
        }

        private bool _MailIstUnvollstaendig(UniqueId mailId, MimeMessage mail)
        {
            // A message counts as usable only when it loaded and has at least one attachment.
            // Otherwise the log states which of the two cases applied.
            if (mail != null && mail.Attachments != null && mail.Attachments.Any())
            {
                return false;
            }

            string _Meldung = $"ImapAnhangAbrufer: {_AbrufParameter.BetreffzeileSuchText} E-Mail mit der Id {mailId} ";
            _Meldung += mail == null ? "konnte nicht geladen werden." : "enthält keine Anhänge.";
            LogSchreiber.SchreibeLogEintrag(LogLevel.Information, _Meldung, string.Empty, nameof(ImapAnhangAbrufer));

            return true;
        }

        private FehlerObjekt _SpeichereMailAnhaenge(IList<MimeEntity> anhaenge)
        {
            return _MailAnhangSpeicherer.SpeichereListe(_AbrufParameter, anhaenge);
        }

        private bool _DuerfenMailsGeloeschtWerden()
        {
            return _AbrufParameter.MailsLoeschen;
        }

        private void _MarkiereMailFuersLoeschen(UniqueId id)
        {
            _MailFolder.AddFlags(id, MessageFlags.Deleted, true);
        }

        private void _LoescheMailNachrichten()
        {
            _MailFolder.Expunge();
        }
    }
}
