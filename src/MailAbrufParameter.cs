/*
 * Holds the settings for one attachment retrieval run and gives them value equality. Two instances
 * are equal when they have the same exact type and all four properties match, with strings
 * compared case-sensitively.
 */
namespace ElvoNex.Implementationen
{
    public class MailAbrufParameter
    {
        public string AnhangVerzeichnis { get; set; }
        public string DateiEndung { get; set; }
        public bool MailsLoeschen { get; set; }
        public string BetreffzeileSuchText { get; set; }

        /// <summary>
        /// Assumes other is not null; it is reached only through the public Equals after its null
        /// check.
        /// </summary>
        protected bool Equals(MailAbrufParameter other)
        {
            return string.Equals(AnhangVerzeichnis, other.AnhangVerzeichnis) && string.Equals(DateiEndung, other.DateiEndung) && MailsLoeschen.Equals(other.MailsLoeschen) && string.Equals(BetreffzeileSuchText, other.BetreffzeileSuchText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An instance of a derived type never equals a base instance, even when all properties
            // match.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return this.Equals((MailAbrufParameter)obj);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing. Example: with all strings null and MailsLoeschen
            // true, the steps give 0, then 1, then 397. Changing a property later changes the
            // hash.
            unchecked
            {
                var hashCode = (AnhangVerzeichnis != null ? AnhangVerzeichnis.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (DateiEndung != null ? DateiEndung.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ MailsLoeschen.GetHashCode();
                hashCode = (hashCode*397) ^ (BetreffzeileSuchText != null ? BetreffzeileSuchText.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
