/*
 * Writes mail attachments into a target directory, accepting only files with the configured
 * extension. Both public methods first validate the retrieval parameters, creating the directory
 * when needed, and store them in a field. They then save one attachment or each attachment of a
 * list. Problems are returned as error objects rather than thrown. For a list, each attachment's
 * errors are collected, so one rejected file does not stop the others.
 */
using GlobaleDefinitionen;
using GlobaleDefinitionen.Extensions;
using Implementationen;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;

namespace ElvoNex.Implementationen
{
    public class MailAnhangSpeicherer : IMailAnhangSpeicherer
    {
        private readonly IVerzeichnisBasisOperationen _VerzeichnisBasisOperationen;

        private MailAbrufParameter _MailAbrufParameter;

        public MailAnhangSpeicherer()
            : this(new VerzeichnisBasisOperationen())
        {
        }

        public MailAnhangSpeicherer(IVerzeichnisBasisOperationen verzeichnisBasisOperationen)
        {
            _VerzeichnisBasisOperationen = verzeichnisBasisOperationen;
        }

        public FehlerObjekt Speichere(MailAbrufParameter mailAbrufParameter, MimeEntity anhang)
        {
            try
            {
                _PruefeParameter(mailAbrufParameter);
                return _Speichere(anhang);
            }
            catch (Exception ex)
            {
                return new FehlerObjekt(ex.Message);
            }
        }

        public FehlerObjekt SpeichereListe(MailAbrufParameter mailAbrufParameter, IList<MimeEntity> anhaenge)
        {
            FehlerObjekt _Fehler = new FehlerObjekt();
            try
            {
                _PruefeParameter(mailAbrufParameter);

                anhaenge.Each(x => { _Fehler.AddRange(_Speichere(x)); });
            }
            catch (Exception ex)
            {
                return new FehlerObjekt(ex.Message);
            }

            return _Fehler;
        }

        private void _PruefeParameter(MailAbrufParameter mailAbrufParameter)
        {
            if (mailAbrufParameter == null)
            {
                throw new ArgumentNullException(nameof(mailAbrufParameter));
            }

            // _VerzeichnisExistiertNicht first tries to create the directory. The exception
            // therefore comes only when the path is empty or still missing afterwards.
            if (string.IsNullOrEmpty(mailAbrufParameter.AnhangVerzeichnis) || _VerzeichnisExistiertNicht(mailAbrufParameter.AnhangVerzeichnis))
            {
                throw new ArgumentNullException($"{nameof(mailAbrufParameter)}.{nameof(mailAbrufParameter.AnhangVerzeichnis)}");
            }
                
            if (string.IsNullOrEmpty(mailAbrufParameter.DateiEndung))
            {
                throw new ArgumentNullException($"{nameof(mailAbrufParameter)}.DateiErweiterung");
            }

            _MailAbrufParameter = mailAbrufParameter;
        }

        private FehlerObjekt _Speichere(MimeEntity anhang)
        {
            if (anhang == null)
            {
                return new FehlerObjekt($"{nameof(MailAnhangSpeicherer)}: Mailanhang ist nicht vorhanden!");
            }

            // The name comes from the Content-Disposition filename, falling back to the
            // Content-Type name parameter.
            string _DateiName = anhang.ContentDisposition.FileName ?? anhang.ContentType.Name;
            if (!string.IsNullOrEmpty(_DateiName))
            {
                // Only the last name segment is kept. Example: on Windows, 'in/a/liste.csv'
                // becomes 'in\a\liste.csv' and then 'liste.csv'.
                _DateiName = Path.GetFileName(_DateiName.Replace('/', Path.DirectorySeparatorChar));
            }

            if (string.IsNullOrEmpty(_DateiName))
            {
                return new FehlerObjekt($"{nameof(MailAnhangSpeicherer)}: Mailanhang enthält keine Datei zum Speichern!");
            }

            if (_DateiendungDarfNichtGespeichertWerden(_DateiName))
            {
                return new FehlerObjekt($"{nameof(MailAnhangSpeicherer)}: Datei {_DateiName} darf nicht gespeichert werden!");
            }

            return _SpeichereAnhang(anhang, Path.Combine(_MailAbrufParameter.AnhangVerzeichnis, _DateiName));
        }

        protected virtual FehlerObjekt _SpeichereAnhang(MimeEntity anhang, string dateiPfad)
        {
            FehlerObjekt _Fehler = new FehlerObjekt();

            try
            {
                // File.Create overwrites an existing file of the same name, so a later attachment
                // with that name replaces the earlier file.
                using (var _Stream = File.Create(dateiPfad))
                {
                    // An attached e-mail is written whole. Any other entity is treated as a
                    // MimePart and its transfer encoding is decoded. A failing cast ends in the
                    // catch below, with its message as the error.
                    if (anhang is MessagePart _MailPart)
                    {
                        _MailPart.Message.WriteTo(_Stream);
                    }
                    else
                    {
                        var _Part = (MimePart) anhang;

                        _Part.Content.DecodeTo(_Stream);
                    }
                }
            }
            catch (Exception ex)
            {
                _Fehler.Add(ex.Message);
            }

            return _Fehler;
        }

        private bool _DateiendungDarfNichtGespeichertWerden(string dateiname)
        {
            // Case-insensitive suffix test after trimming '*' and '.' from the setting. Example:
            // DateiEndung '*.csv' becomes 'CSV', so 'Liste.Csv' is kept while 'liste.csv.txt' is
            // rejected.
            return !dateiname.ToUpper().EndsWith("." + _MailAbrufParameter.DateiEndung.ToUpper().Trim('*', '.'));
        }

        private bool _VerzeichnisExistiertNicht(string pfad)
        {
            _VerzeichnisBasisOperationen.PruefeUndErstelleVerzeichnisse(pfad);
            return !_VerzeichnisBasisOperationen.ExistiertDasVerzeichnis(pfad);
        }
    }
}
