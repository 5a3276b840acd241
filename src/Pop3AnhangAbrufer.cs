/*
 * Reads a POP3 inbox in batches of 100 messages and saves the attachments of each mail whose
 * subject contains the configured search text. Mails are deleted only after their attachments were
 * saved. RufeAnhaengeAb validates the parameter and stores it in a field. The loading loop, the
 * subject filter and the saver all read that field, so validation must come first. Save errors are
 * collected across all mails and returned as one Fehlschlag, while exceptions end the run at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlobaleDefinitionen;
using MailKit;
using MailKit.Net.Pop3;
using MimeKit;

namespace ElvoNex.Implementationen
{
    public class Pop3AnhangAbrufer : IMailAnhangAbrufer
    {
        /// <summary>
        /// Obtained by casting the given service. A service that does not implement IPop3Client
        /// makes the constructor throw InvalidCastException.
        /// </summary>
        private readonly IPop3Client        _Pop3Client;
        private readonly IMailAnhangSpeicherer _MailAnhangSpeicherer;
        /// <summary>
        /// Set on each call of RufeAnhaengeAb and shared by the filter and save helpers for the
        /// rest of that call.
        /// </summary>
        private          MailAbrufParameter _MailAbrufParameter;

        public Pop3AnhangAbrufer() : this( new Pop3Client(), new MailAnhangSpeicherer() )
        {
        }

        public Pop3AnhangAbrufer( IMailService mailService ) : this( mailService, new MailAnhangSpeicherer() )
        {
        }

        public Pop3AnhangAbrufer( IMailService mailService, IMailAnhangSpeicherer mailAnhangSpeicherer )
        {
            _Pop3Client           = (IPop3Client) mailService;
            _MailAnhangSpeicherer = mailAnhangSpeicherer;
        }

        public GlobaleDefinitionen.Ergebnis RufeAnhaengeAb( MailAbrufParameter mailAbrufParameter )
        {
            try
            {
                _PruefeParameter( mailAbrufParameter );
                var fehlerObjekt = _LadeMailsUndSpeichereAnhaenge();

                // An empty FehlerObjekt yields Erfolg, and so does an empty inbox. Any collected
                // save error makes the whole call a Fehlschlag, even when other mails were saved
                // and deleted.
                return fehlerObjekt.HatFehler()
                             ? GlobaleDefinitionen.Ergebnis.Fehlschlag( fehlerObjekt )
                             : GlobaleDefinitionen.Ergebnis.Erfolg();
            }
            catch( Exception exc )
            {
                // Exceptions from validation, loading or deleting end the run here. Deletions
                // already requested for earlier batches are not undone.
                return GlobaleDefinitionen.Ergebnis.Fehlschlag( "Fehler beim Abrufen der E-Mail-Anhänge. " + exc.Message );
            }
        }

        private void _PruefeParameter( MailAbrufParameter mailAbrufParameter )
        {
            if( mailAbrufParameter == null )
            {
                throw new ArgumentNullException( "mailAbrufParameter" );
            }

            if( string.IsNullOrEmpty( mailAbrufParameter.BetreffzeileSuchText ) )
            {
                throw new ArgumentNullException( "mailAbrufParameter.BetreffzeileSuchText" );
            }

            _MailAbrufParameter = mailAbrufParameter;
        }

        private GlobaleDefinitionen.FehlerObjekt _LadeMailsUndSpeichereAnhaenge()
        {
            var fehlerObjekt = new GlobaleDefinitionen.FehlerObjekt();

            if( _Pop3Client.Count == 0 )
            {
                var hinweisMeldung = string.Format( "Keine neuen {0} Mails im Posteingang gefunden!", _MailAbrufParameter.BetreffzeileSuchText );
                LogSchreiber.SchreibeLogEintrag( LogLevel.Hinweis, hinweisMeldung, string.Empty, "Pop3AnhangAbrufer", null );

                return fehlerObjekt;
            }

            // Indexes are zero-based, so with Count 250 the list holds 0 to 249.
            var indexListe = Enumerable.Range( 0, _Pop3Client.Count )
                                       .ToList();
            var ladeIndexListe = new List< int >();
            int aktuellerLoop  = 0;

            while( true )
            {
                // With 250 mails, loop 0 fetches 0–99, loop 1 fetches 100–199 and loop 2 fetches
                // 200–249. Loop 3 skips past the end, gets null and ends the loop.
                Dictionary< int, MimeMessage > mailDictionary = _HoleDictionaryMitMailsfuerListe( 100, aktuellerLoop++, indexListe );

                if( mailDictionary == null || !mailDictionary.Any() )
                {
                    break;
                }

                foreach( KeyValuePair< int, MimeMessage > kvPair in mailDictionary )
                {
                    // A mail without attachments is skipped like one without the search text, so it
                    // is not deleted with nothing saved.
                    if( _SuchtextIstInBetreffzeileNichtEnthalten( kvPair.Value ) || !kvPair.Value.Attachments.Any() )
                    {
                        continue;
                    }

                    var speichernFehlerObjekt = _SpeichereMailAnhaenge( kvPair.Value.Attachments.ToList() );

                    if( speichernFehlerObjekt.HatFehler() )
                    {
                        // A failed save keeps this mail on the server and does not stop processing
                        // of the remaining mails.
                        fehlerObjekt.AddRange( speichernFehlerObjekt );

                        continue;
                    }

                    ladeIndexListe.Add( kvPair.Key );
                }

                if( ladeIndexListe.Any() )
                {
                    // Deletes once per batch, and only mails whose attachments were saved. POP3
                    // merely marks deleted messages and keeps their numbers until the session
                    // ends, so the precomputed indexes of later batches stay valid.
                    _LoescheMailNachrichtenFuerListe( ladeIndexListe );
                    ladeIndexListe.Clear();
                }
            }

            return fehlerObjekt;
        }

        private Dictionary< int, MimeMessage > _HoleDictionaryMitMailsfuerListe( int maxAnzahlMails, int aktuellerLoop, IList< int > indexListe )
        {
            var mailobjekte = new Dictionary< int, MimeMessage >();

            List< int > ladeIndexListe = indexListe.Skip( aktuellerLoop * maxAnzahlMails )
                                                   .Take( maxAnzahlMails )
                                                   .ToList();

            if( !ladeIndexListe.Any() )
            {
                return null;
            }

            IList< MimeMessage > nachrichtenListe = _HoleMailNachrichtenFuerListe( ladeIndexListe );

            if( nachrichtenListe == null || !nachrichtenListe.Any() )
            {
                // An empty result for a non-empty batch counts as failure and reaches the caller
                // through the catch in RufeAnhaengeAb.
                throw new Exception( "Pop3AnhangAbrufer: Es konnten keine Mails geladen werden." );
            }

            int zaehlerIndex = 0;

            foreach( int index in ladeIndexListe )
            {
                // Pairs each requested index with the message at the same position in the returned
                // list, so the key can later be used for deletion.
                mailobjekte.Add( index, nachrichtenListe[zaehlerIndex++] );
            }

            return mailobjekte;
        }

        private IList< MimeMessage > _HoleMailNachrichtenFuerListe( IList< int > indexListe )
                => _Pop3Client.GetMessages( indexListe );

        private bool _SuchtextIstInBetreffzeileNichtEnthalten( MimeMessage nachricht )
                => nachricht == null || string.IsNullOrEmpty( nachricht.Subject ) || !nachricht.Subject.Contains( _MailAbrufParameter.BetreffzeileSuchText );

        private GlobaleDefinitionen.FehlerObjekt _SpeichereMailAnhaenge( IList< MimeEntity > anhaenge ) => _MailAnhangSpeicherer.SpeichereListe( _MailAbrufParameter, anhaenge );

        private void _LoescheMailNachrichtenFuerListe( IList< int > indexListe ) => _Pop3Client.DeleteMessages( indexListe );
    }
}
