/*
 * Checks the shape of an e-mail address with one shared regex.
 */
using System;
using System.Text.RegularExpressions;

namespace midafen
{
    public static class RegHelper
    {
        static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// False for null, empty or anything that is not name@domain.tld.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            try
            {
                return EmailRegex.IsMatch(email);
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that times out counts as invalid.
                return false;
            }
        }
    }
}
