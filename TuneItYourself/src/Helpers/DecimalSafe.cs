/*
 * Parses user-typed numbers whatever separator style they use: the last non-digit character
 * becomes the decimal point and every earlier one is deleted.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TuneItYourself.Helpers
{
    /// <summary>
    /// Convert string to Decimal, stripping out any rogue dots and commas in the text
    /// </summary>
    public static class DecimalSafe
    {
        public static bool TryParse(string s, out decimal result)
        {
            result = 0;
            if (string.IsNullOrEmpty(s))
                return false;
            var validChars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '-' };
            var sb = new StringBuilder(s.Trim());
            var hitPoint = false;
            // Scanning from the end meets the last separator first, so "1.234,56" becomes
            // "1234.56" and "1,5" becomes "1.5". A lone thousands separator, as in "1,234", is
            // read as 1.234.
            for (var I = sb.Length - 1; I >= 0; I--)
                if (!validChars.Contains(sb[I]))
                {
                    if (!hitPoint)
                    {
                        sb[I] = '.';
                        hitPoint = true;
                    }
                    else
                        sb.Remove(I, 1);
                }

            var usCulture = CultureInfo.CreateSpecificCulture("en-US");
            return decimal.TryParse(sb.ToString(), NumberStyles.Number, usCulture, out result);
        }
    }
}
