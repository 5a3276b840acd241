/*
 * Carries everything needed to build one mail: subject, body text and format, attachments from
 * files or bytes, recipients, BCC recipients and sender. The add helpers create their dictionary
 * on first use and keep the first entry for a given key, so adding the same address or file name
 * twice has no effect. Equals compares collections by content regardless of order, and GetHashCode
 * follows that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElvoNex.Implementationen
{
    public class MimeMessageErstellerParameter
    {
        public string                           Titel;
        public string                           Text;
        public IList<string>                    ListeAnhaenge;
        public Dictionary<string, byte[]>       DicByteAnhaenge;            //<Dateiname, byte[]>
        /// <summary>
        /// The key is the e-mail address and the value is the display name; BccEmpfaenger uses the
        /// same layout.
        /// </summary>
        public Dictionary<string, string>       Empfaenger;
        public Dictionary<string, string>       BccEmpfaenger;
        public string                           SenderName;
        public string                           SenderEmail;
        public bool                             IstHtml;


        /// <summary>
        /// Keys use the dictionary's default ordinal comparison, so addresses that differ only in
        /// case are stored as two recipients. A null name is stored as empty, while a null address
        /// throws from the dictionary lookup.
        /// </summary>
        public void FuegeEmpfaengerHinzu(string empfaengerEmail, string empfaengerName)
        {
            if(Empfaenger == null)
            {
                Empfaenger = new Dictionary<string, string>();
            }

            if (Empfaenger.ContainsKey(empfaengerEmail))
            {
                return;
            }
            Empfaenger.Add(empfaengerEmail, empfaengerName ?? string.Empty);
        }

        public void FuegeBccEmpfaengerHinzu(string empfaengerEmail, string empfaengerName)
        {
            if(BccEmpfaenger == null)
            {
                BccEmpfaenger = new Dictionary<string, string>();
            }

            if (BccEmpfaenger.ContainsKey(empfaengerEmail))
            {
                return;
            }
            BccEmpfaenger.Add(empfaengerEmail, empfaengerName ?? string.Empty);
        }

        /// <summary>
        /// The name doubles as the attachment's file name in MimeMessageErsteller, so it must be
        /// non-empty. A second call with the same name keeps the first bytes.
        /// </summary>
        public void FuegeByteAnhangHinzu(string dateiname, byte[] anhang)
        {
            if (string.IsNullOrEmpty(dateiname))
            {
                throw new ArgumentNullException(nameof(dateiname));
            }

            if(DicByteAnhaenge == null)
            {
                DicByteAnhaenge = new Dictionary<string, byte[]>();
            }

            if (DicByteAnhaenge.ContainsKey(dateiname))
            {
                return;
            }

            DicByteAnhaenge.Add(dateiname, anhang);
        }

        #region Equals

        private bool _SindDieListenIdentisch(IList<string> listOne, IList<string> listTwo)
        {
            if (listOne == null && listTwo == null)
            {
                return true;
            }

            // Equal counts are checked first, then each element must appear in the other list.
            // Order is ignored, so ["a","b"] equals ["b","a"].
            if (listOne == null || listTwo == null || listOne.Count != listTwo.Count)
            {
                return false;
            }

            return listOne.All(listTwo.Contains) && listTwo.All(listOne.Contains);
        }

        private bool _SindDieDictionariesIdentisch(Dictionary<string, string> dictOne, Dictionary<string, string> dictTwo)
        {
            if (dictOne == null && dictTwo == null)
            {
                return true;
            }

            if (dictOne == null || dictTwo == null || dictOne.Count != dictTwo.Count)
            {
                return false;
            }

            // Each key must exist in both dictionaries with the same value by string ==, which
            // compares by value; a value that is null on both sides counts as equal.
            return dictOne.All(x => dictTwo.ContainsKey(x.Key) && dictOne[x.Key] == dictTwo[x.Key]) && dictTwo.All(x => dictOne.ContainsKey(x.Key) && dictOne[x.Key] == dictTwo[x.Key]);
        }

        /// <summary>
        /// Attachment lists and recipient dictionaries go through the order-independent helpers,
        /// while the string fields are compared exactly.
        /// </summary>
        protected bool Equals(MimeMessageErstellerParameter other)
        {
            return _SindDieDictionariesIdentisch(Empfaenger, other.Empfaenger)
                && _SindDieDictionariesIdentisch(BccEmpfaenger, other.BccEmpfaenger) 
                && _SindDieListenIdentisch(ListeAnhaenge, other.ListeAnhaenge) 
                && string.Equals(SenderEmail, other.SenderEmail) 
                && string.Equals(SenderName, other.SenderName) 
                && string.Equals(Text, other.Text) 
                && string.Equals(Titel, other.Titel);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((MimeMessageErstellerParameter)obj);
        }

        /// <summary>
        /// Hashes only the collections' sizes, as Equals compares their contents in any order, so
        /// equal objects give equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Empfaenger?.Count ?? 0;
                hashCode = (hashCode * 397) ^ (BccEmpfaenger?.Count ?? 0);
                hashCode = (hashCode * 397) ^ (ListeAnhaenge?.Count ?? 0);
                hashCode = (hashCode * 397) ^ (SenderEmail?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (SenderName?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Text?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Titel?.GetHashCode() ?? 0);
                return hashCode;
            }
        }
        #endregion
    }
}
