/*
 * Reads a text file line by line, but only after a username and password check has passed on the
 * same instance. Validate compares the credentials and sets a private flag, and GrabAllLines
 * checks that flag before opening the file. Call Validate first; otherwise GrabAllLines returns an
 * error entry instead of file contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Extensions;

namespace LorraBex.DalrevoLabelPrinter
{
    public class LabelPrintFile
    {
        // File Fields
        public String Filename { get; set; } = String.Empty;

        public LabelPrintFile()
        {
            validated = false;
        }

        public LabelPrintFile(String inFileName)
        {
            Filename = inFileName;
            validated = false;
        }

        /// <summary>
        /// Only Validate sets this, and nothing clears it, so one successful check unlocks every
        /// later read on this instance.
        /// </summary>
        private bool validated { get; set; }

        /// <summary>
        /// Errors come back inside the list as a single string starting with "ERROR:", so callers
        /// must check the content and not just the count.
        /// </summary>
        public List<String> GrabAllLines()
        {
            List<String> fields = new List<String>();
            String temp;

            if (validated)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(Filename))
                    {
                        while (!sr.EndOfStream)
                        {
                            temp = sr.ReadLine();
                            fields.Add(temp);
                        }
                    }

                    return fields;
                }
                catch (Exception)
                {
                    // Lines read before a failure are dropped, so a missing file and a mid-file
                    // read failure both return only the error entry.
                    fields.Clear();
                    fields.Add("ERROR: 235");
                    return fields;
                }
            }
            else
            {
                fields.Clear();
                fields.Add("ERROR: NOT VALIDATED");
                return fields;
            }
        }

        public void Validate(string user, string pass)
        {
            // The password is the DalrevoLabelPrintFilePassword setting, with the original value
            // until one is stored.
            String password = DI.Get<IApplicationSettingsService>()?.GetValue(ApplicationSettingKey.DalrevoLabelPrintFilePassword, "PASSWORD_PLACEHOLDER") ?? "PASSWORD_PLACEHOLDER";
            // Both comparisons are ordinal and case-sensitive. A null user or pass throws here,
            // and a mismatch leaves the flag unchanged.
            if (user.Equals("labeluser") && pass.Equals(password))
                validated = true;
            
        }
    }
}
