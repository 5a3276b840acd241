/*
 * Runs one attachment retrieval against a POP3 or IMAP account. RufeAnhaengeAb validates the
 * parameters and asks the client creator for a mail service. It then chooses the matching
 * attachment retriever by the service's runtime type, lets it do the work and disconnects. The
 * service and the retriever are kept in fields, and protected virtual hooks let subclasses change
 * type detection and retriever creation. Every exception, including a failed client creation, ends
 * in the base class handler, and the connection is closed on both paths.
 */
using GlobaleDefinitionen;
using Implementationen;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using System;
using System.ComponentModel;

namespace ElvoNex.Implementationen
{
    public class MailAbrufer : BehandleErgebnisExceptionBasis, IMailAbrufer
    {
        private readonly IMailClientErsteller _MailClientErsteller;
        /// <summary>
        /// Set only after a successful client creation. It is read by the type checks and by
        /// _SchliesseVerbindung.
        /// </summary>
        private IMailService _MailService;

        protected IMailAnhangAbrufer _MailAnhangAbrufer;


        public MailAbrufer()
            : this(new MailClientErsteller())
        {

        }

        public MailAbrufer(IMailClientErsteller mailClientErsteller)
        {
            _MailClientErsteller = mailClientErsteller;
        }

        public Ergebnis RufeAnhaengeAb(MailClientErstellerParameter mailClientErstellerParameter, MailAbrufParameter abrufParameter)
        {
            try
            {
                _PruefeParameter(mailClientErstellerParameter, abrufParameter);
                _ErstelleMailAnhangAbrufer(mailClientErstellerParameter);
                Ergebnis _Ergebnis = _RufeAnhaengeAb(abrufParameter);
                _SchliesseVerbindung();

                return _Ergebnis;
            }
            catch (Exception ex)
            {
                // The connection is closed here too; exceptions are turned into a result by the base
                // class instead of propagating to the caller.
                _SchliesseVerbindung();
                return _BehandleException(ex: ex);
            }
        }

        private void _PruefeParameter(MailClientErstellerParameter mailClientErstellerParameter, MailAbrufParameter abrufParameter)
        {
            if (mailClientErstellerParameter == null)
            {
                throw new ArgumentNullException(nameof(mailClientErstellerParameter));
            }

            // Only IMAP and POP3 can fetch mail, so Smtp and NichtDefiniert are rejected before
            // any connection is made.
            if (mailClientErstellerParameter.MailserverVerbindungsart != MailserverVerbindungsart.Imap && mailClientErstellerParameter.MailserverVerbindungsart != MailserverVerbindungsart.Pop3)
            {
                throw new InvalidEnumArgumentException($"{nameof(mailClientErstellerParameter)}.{nameof(mailClientErstellerParameter.MailserverVerbindungsart)} != {nameof(MailserverVerbindungsart)}.{nameof(MailserverVerbindungsart.Imap)} && {nameof(mailClientErstellerParameter)}.{nameof(mailClientErstellerParameter.MailserverVerbindungsart)} != {nameof(MailserverVerbindungsart)}.{nameof(MailserverVerbindungsart.Pop3)}");
            }

            if (abrufParameter == null)
            {
                throw new ArgumentNullException(nameof(abrufParameter));
            }
        }

        private void _ErstelleMailAnhangAbrufer(MailClientErstellerParameter mailClientErstellerParameter)
        {
            Ergebnis<IMailService> _ClientErstellerErgebnis = _MailClientErsteller.Erstelle(mailClientErstellerParameter);
            if (_ClientErstellerErgebnis.Erfolgreich())
            {
                _MailService = _ClientErstellerErgebnis.Inhalt;
                _SetzeMailAnhangAbrufer();
            }
            else
            {
                // A failed creation is thrown so that the outer catch converts it through
                // _BehandleException like any other error.
                throw new ErgebnisUnerwarteterFehler(_ClientErstellerErgebnis.Fehler);
            }
        }

        protected void _SetzeMailAnhangAbrufer()
        {
            if (_IstMailServicePop3Client())
            {
                _ErzeugePop3AnhangAbrufer();
            }
            else if (_IstMailServiceImapClient())
            {
                _ErzeugeImapAnhangAbrufer();
            }
            else
            {
                throw new ErgebnisUnerwarteterFehler($"Fehler bei der Erstellung der Mailkontenverbindung. Unbekannte Mailserververbindungsart {_MailService.GetType()}!");
            }
        }

        protected virtual bool _IstMailServicePop3Client()
        {
            // This is an exact type match: a class derived from Pop3Client does not count and
            // falls to the error branch unless a subclass overrides these checks.
            return _MailService.GetType() == typeof(Pop3Client);
        }

        protected virtual bool _IstMailServiceImapClient()
        {
            return _MailService.GetType() == typeof(ImapClient);
        }

        protected virtual void _ErzeugePop3AnhangAbrufer()
        {
            _MailAnhangAbrufer = new Pop3AnhangAbrufer(_MailService);
        }

        protected virtual void _ErzeugeImapAnhangAbrufer()
        {
            _MailAnhangAbrufer = new ImapAnhangAbrufer(_MailService);
        }

        private Ergebnis _RufeAnhaengeAb(MailAbrufParameter abrufParameter)
        {
            return _MailAnhangAbrufer.RufeAnhaengeAb(abrufParameter);
        }

        private void _SchliesseVerbindung()
        {
            if (_MailService != null && _MailService.IsConnected)
            {
                // Passing true asks the client to log out from the server before closing. A
                // service that is not connected is left alone, so the call from the catch block
                // does nothing when no connection came up.
                _MailService.Disconnect(true);
            }
        }
    }
}
