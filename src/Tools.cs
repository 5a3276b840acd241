using System;
using System.Net.Mail;

namespace ElvoNex.Tools
{
    public static class StringExtensions
    {
        /// <summary>
        /// True only for a bare, well-formed address such as "name@host"; false for null or empty.
        /// </summary>
        public static bool IsValidEmail(this string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                return new MailAddress(email).Address == email;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
