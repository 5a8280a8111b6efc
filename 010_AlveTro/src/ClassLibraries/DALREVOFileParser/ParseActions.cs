/*
 * Provides static helpers that cut pieces out of fixed-layout report text. Each helper finds a key
 * with IndexOf, takes a window that starts at the key (the key is included), and either returns
 * that window or splits it. The window ends at a stop key, or after a fixed 70 characters, or
 * after a caller-given count. Most overloads catch failures and return an empty string, one
 * returns null, and the two-argument returnSection has no catch, so its exceptions reach the
 * caller.
 */
using System;

namespace AlveTro.ClassLibraries.DALREVOFileParser
{
    public class ParseActions
    {
        /// <summary>
        /// Returns the text from the start key up to, but not including, the stop key. For example,
        /// "xxSTARTabcSTOPyy" gives START at 2 and STOP at 10, so the length is 8 and the result is
        /// "STARTabc". A missing key, or a stop key before the start key, makes Substring throw,
        /// and the method returns empty.
        /// </summary>
        public static string returnReportSection(string mainString, string startKey, string stopKey)
        {
            try
            {
                int startKeyIndex = mainString.IndexOf(startKey);
                int stopKeyIndex = mainString.IndexOf(stopKey);
                string subString = mainString.Substring(startKeyIndex, (stopKeyIndex - startKeyIndex));

                if (!string.IsNullOrEmpty(subString))
                {
                    return subString;
                }

                return string.Empty;
            }

            catch (Exception e1)
            {
                return string.Empty;
            }
        }

        public static string returnSection(string mainString, string startKey)
        {
            int startKeyIndex = mainString.IndexOf(startKey);
            // The window is always 70 characters, so a missing key, or fewer than 70 characters
            // from the key to the end, throws here.
            int stopKeyIndex = startKeyIndex + 70;

            string subString = mainString.Substring(startKeyIndex, (stopKeyIndex - startKeyIndex));
            // Splits once on the first run of three spaces and keeps the trimmed remainder. For
            // example, "Name:   John Smith" padded to 70 characters gives "John Smith".
            string[] returnString = subString.Split(new string[] { "   " }, 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (returnString.Length > 1)
            {
                return returnString[1].Trim();
            }

            return string.Empty;
        }


        /// <summary>
        /// The bool only tells this overload apart from the two-argument one, and its value is not
        /// read.
        /// </summary>
        public static string[] returnSection(string mainString, string startKey, bool dummy)
        {
            try
            {
                string[] returnString = new string[3];

                int startKeyIndex = mainString.IndexOf(startKey);
                int stopKeyIndex = startKeyIndex + 70;
                string subString = mainString.Substring(startKeyIndex, (stopKeyIndex - startKeyIndex));

                // Cuts the 70-character window into fixed columns at 0–29, 30–44 and 45–59, each
                // trimmed. Characters 60–69 are not returned, and the key sits inside the first
                // field.
                returnString[0] = subString.Substring(0, 30).Trim();
                returnString[1] = subString.Substring(30, 15).Trim();
                returnString[2] = subString.Substring(45, 15).Trim();

                return returnString;
            }

            catch
            {
                // Any failure here gives null, not the empty string the other overloads return.
                return null;
            }
        }

        /// <summary>
        /// Works like the two-argument overload, but the window length comes from the caller and
        /// the split is on four spaces. A negative or too-long count throws, and the method returns
        /// empty.
        /// </summary>
        public static string returnSection(string mainString, string startKey, int numberToGrab)
        {
            try
            {
                int startKeyIndex = mainString.IndexOf(startKey);
                int stopKeyIndex = startKeyIndex + numberToGrab;

                string subString = mainString.Substring(startKeyIndex, (stopKeyIndex - startKeyIndex));
                string[] returnString = subString.Split(new string[] { "    " }, 2, System.StringSplitOptions.RemoveEmptyEntries);

                if (returnString.Length > 1)
                {
                    if (returnString[1].Trim().EndsWith("("))
                    {
                        // TrimEnd removes every trailing '(' character, so "Code:    ABC (" yields
                        // "ABC" after the final Trim.
                        returnString[1] = (returnString[1].Trim()).TrimEnd('(');
                    }
                    return returnString[1].Trim();
                }

                return string.Empty;
            }

            catch (Exception e1)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses a caller-chosen separator and window length. For example, "Total: 42  next" with
        /// key "Total", splitter ":" and 10 characters gives the window "Total: 42 ", which splits
        /// into "Total" and " 42 " and returns "42".
        /// </summary>
        public static string returnSection(string mainString, string startKey, string splitter, int charsOut)
        {
            try
            {
                int startKeyIndex = mainString.IndexOf(startKey);
                int stopKeyIndex = startKeyIndex + charsOut;

                string subString = mainString.Substring(startKeyIndex, (stopKeyIndex - startKeyIndex));
                string[] returnString = subString.Split(new string[] { splitter }, 2, System.StringSplitOptions.RemoveEmptyEntries);

                if (returnString.Length > 1)
                {
                    return returnString[1].Trim();
                }

                return string.Empty;
            }

            catch (Exception e1)
            {
                return string.Empty;
            }
        }
    }
}
