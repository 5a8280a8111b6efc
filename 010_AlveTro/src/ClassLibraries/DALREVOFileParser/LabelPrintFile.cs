/*
 * Reads a text file line by line, but only after Validate has accepted a user and password.
 * Callers set Filename, call Validate, then call GrabAllLines. Until validation succeeds, or if
 * reading throws, GrabAllLines returns a one-element list holding an error marker instead of file
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Extensions;

namespace AlveTro.ClassLibraries.DALREVOFileParser
{
    public class LabelPrintFile
    {
        public string Filename { get; set; } = string.Empty;

        /// <summary>
        /// Both constructors start this flag as false, and only a matching Validate call sets it to
        /// true.
        /// </summary>
        bool validated { get; set; }

        public LabelPrintFile()
        {
            validated = false;
        }

        public LabelPrintFile(string inFileName)
        {
            Filename = inFileName;
            validated = false;
        }

        public List<string> GrabAllLines()
        {
            List<string> lines = new List<string>();
            string line;
            if (validated == true)
            {
                try
                {
                    // Adds lines in file order until the end of the stream, so an empty file
                    // yields an empty list.
                    using (StreamReader sr = new StreamReader(Filename))
                    {
                        while (!sr.EndOfStream)
                        {
                            line = sr.ReadLine();
                            lines.Add(line);
                        }
                    }

                    return lines;
                }

                catch (Exception e1)
                {
                    // Drops any lines read before the failure, so the caller gets the marker alone
                    // and not a partial file.
                    lines.Clear();
                    lines.Add("ERROR: 235");

                    return lines;
                }
            }

            else
            {
                lines.Clear();
                lines.Add("ERROR: NOT VALIDATED");
                return lines;
            }
        }

        public void Validate(string user, string pass)
        {
            // Validation sets the flag only on an exact, case-sensitive match, and nothing here
            // clears it again. The password is the LabelPrintFilePassword setting, with the
            // original value until one is stored.
            string password = DI.Get<IApplicationSettingsService>()?.GetValue(ApplicationSettingKey.LabelPrintFilePassword, "LABEL_FILE_PASSWORD") ?? "LABEL_FILE_PASSWORD";
            // Equals is called on both arguments, so a null user, or a null pass after the user
            // matches, throws instead of returning.
            if (user.Equals("labeluser") && pass.Equals(password))
            {
                validated = true;
            }
        }
    }
}
