/*
 * Checks email address syntax with a single case-insensitive regular expression.
 */
using System.Text.RegularExpressions;

namespace Valrovio.Framework.Validation
{
    public class CommonFields
    {
        /// <summary>
        ///  Validates an input email (string) 
        /// </summary>
        /// <param name="inputEmail">email to validate</param>
        /// <returns>True or False</returns>
        public static bool IsValidEmail(string inputEmail)
        {
            if (string.IsNullOrEmpty(inputEmail))
            {
                return false;
            }

            // The local part is dot-separated runs of word characters and allowed symbols. The
            // domain is either labels ending in a top level of 2 to 6 letters, or a dotted
            // four-number address with an optional port.
            string strRegex = @"^([\w\!\#$\%\&\'\*\+\-\/\=\?\^\`{\|\}\~]+\.)*[\w\!\#$\%\&\'\*\+\-\/\=\?\^\`{\|\}\~]+@((((([a-z0-9]{1}[a-z0-9\-]{0,62}[a-z0-9]{1})|[a-z])\.)+[a-z]{2,6})|(\d{1,3}\.){3}\d{1,3}(\:\d{1,5})?)$";

            Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);
            if (re.IsMatch(inputEmail))
            {
                return true;
            }
            return false;
        }
    }
}
