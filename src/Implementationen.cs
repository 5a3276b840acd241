using System;
using System.IO;
using GlobaleDefinitionen;

namespace Implementationen
{
    public static class DatumsBereitsteller
    {
        public static DateTime Jetzt()
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Turns an exception into a failed result: an ErgebnisFehler hands on its own errors, any
    /// other exception its message.
    /// </summary>
    public abstract class BehandleErgebnisExceptionBasis
    {
        protected Ergebnis _BehandleException(string meldung = null, Exception ex = null)
        {
            return Ergebnis.Fehlschlag(_ErstelleFehlerObjekt(meldung, ex));
        }

        protected Ergebnis<T> _BehandleTypedException<T>(string meldung, Exception ex)
        {
            return new Ergebnis<T>(default(T), _ErstelleFehlerObjekt(meldung, ex));
        }

        private FehlerObjekt _ErstelleFehlerObjekt(string meldung, Exception ex)
        {
            FehlerObjekt _Fehler = new FehlerObjekt();
            if (!string.IsNullOrEmpty(meldung))
            {
                _Fehler.Add(meldung);
            }

            if (ex is ErgebnisFehler ergebnisFehler)
            {
                _Fehler.AddRange(ergebnisFehler.Fehler);
            }
            else
            {
                _Fehler.Add(ex.Message);
            }

            return _Fehler;
        }
    }

    public interface IVerzeichnisBasisOperationen
    {
        void PruefeUndErstelleVerzeichnisse(string pfad);

        bool ExistiertDasVerzeichnis(string pfad);
    }

    public class VerzeichnisBasisOperationen : IVerzeichnisBasisOperationen
    {
        /// <summary>
        /// Creates the folder, with any missing parents; an existing folder is left as it is.
        /// </summary>
        public void PruefeUndErstelleVerzeichnisse(string pfad)
        {
            Directory.CreateDirectory(pfad);
        }

        public bool ExistiertDasVerzeichnis(string pfad)
        {
            return Directory.Exists(pfad);
        }
    }
}
