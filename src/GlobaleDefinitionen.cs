/*
 * Error handling passes through these types: FehlerObjekt collects messages, Ergebnis wraps one so
 * that success means no message was added, and Ergebnis<T> adds a payload. ErgebnisFehler carries
 * a FehlerObjekt inside an exception so the messages survive a throw. LogSchreiber writes one line
 * to standard error, and Each runs an action over a sequence that may be null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoNex.Implementationen;

namespace GlobaleDefinitionen
{
    /// <summary>
    /// Collects error messages; ToString gives the Anzeigetext, so it can be joined to a string.
    /// </summary>
    public class FehlerObjekt
    {
        private readonly List<string> _Meldungen = new List<string>();

        public FehlerObjekt()
        {
        }

        public FehlerObjekt(string meldung)
        {
            Add(meldung);
        }

        public void Add(string meldung)
        {
            _Meldungen.Add(meldung);
        }

        public void AddRange(FehlerObjekt fehlerObjekt)
        {
            // Copies the other object's messages as they stand now, so messages added to it later
            // do not appear here.
            _Meldungen.AddRange(fehlerObjekt._Meldungen);
        }

        public bool HatFehler()
        {
            return _Meldungen.Any();
        }

        public string Anzeigetext()
        {
            // With no messages this returns an empty string.
            return string.Join(Environment.NewLine, _Meldungen);
        }

        public override string ToString()
        {
            return Anzeigetext();
        }
    }

    /// <summary>
    /// Result of an operation: successful exactly when Fehler holds no error.
    /// </summary>
    public class Ergebnis
    {
        public FehlerObjekt Fehler { get; }

        protected Ergebnis(FehlerObjekt fehler)
        {
            // A null argument becomes an empty FehlerObjekt, so Fehler is never null and Erfolg()
            // yields a successful result.
            Fehler = fehler ?? new FehlerObjekt();
        }

        public bool Erfolgreich()
        {
            return !Fehler.HatFehler();
        }

        public static Ergebnis Erfolg()
        {
            return new Ergebnis(null);
        }

        /// <summary>
        /// Success is judged only by whether messages exist, so passing an empty FehlerObjekt still
        /// gives a result where Erfolgreich() is true.
        /// </summary>
        public static Ergebnis Fehlschlag(FehlerObjekt fehler)
        {
            return new Ergebnis(fehler);
        }

        public static Ergebnis Fehlschlag(string fehler)
        {
            return new Ergebnis(new FehlerObjekt(fehler));
        }
    }

    public class Ergebnis<T> : Ergebnis
    {
        public T Inhalt { get; }

        /// <summary>
        /// A null fehler here gives a successful result that still holds inhalt.
        /// </summary>
        internal Ergebnis(T inhalt, FehlerObjekt fehler)
            : base(fehler)
        {
            Inhalt = inhalt;
        }

        public static Ergebnis<T> Erfolg(T inhalt)
        {
            return new Ergebnis<T>(inhalt, null);
        }
    }

    /// <summary>
    /// Carries its FehlerObjekt, so the handler can hand the errors on as a failed result.
    /// </summary>
    public class ErgebnisFehler : Exception
    {
        public FehlerObjekt Fehler { get; }

        public ErgebnisFehler(string meldung)
            : this(new FehlerObjekt(meldung))
        {
        }

        /// <summary>
        /// The exception message is the joined text of the messages present at construction, and
        /// fehler must not be null because Anzeigetext is called on it.
        /// </summary>
        public ErgebnisFehler(FehlerObjekt fehler)
            : base(fehler.Anzeigetext())
        {
            Fehler = fehler;
        }
    }

    public class ErgebnisUnerwarteterFehler : ErgebnisFehler
    {
        public ErgebnisUnerwarteterFehler(string meldung)
            : base(meldung)
        {
        }

        public ErgebnisUnerwarteterFehler(FehlerObjekt fehler)
            : base(fehler)
        {
        }
    }

    public static class LogSchreiber
    {
        /// <summary>
        /// Writes one line per entry to standard error.
        /// </summary>
        public static void SchreibeLogEintrag(LogLevel logLevel, string meldung, string detail = null, string quelle = null, Exception exception = null)
        {
            // The line holds the time, level, source, message and exception message, and null
            // values print as empty text.
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel} {quelle} {meldung} {exception?.Message}");
        }
    }
}

namespace GlobaleDefinitionen.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action for every element; a null sequence does nothing.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> elemente, Action<T> aktion)
        {
            // Returning early avoids the exception that foreach throws on a null sequence.
            if (elemente == null)
            {
                return;
            }

            foreach (T element in elemente)
            {
                aktion(element);
            }
        }
    }
}
