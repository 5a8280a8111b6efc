/*
 * Checks each record FileHelpers reads against per-property length limits. When attached to an
 * engine's AfterReadRecord event, it looks up each named property by reflection. The first
 * property whose text is longer than its limit adds an entry to ErrorLines, sets HasErrors and
 * makes the engine skip the record.
 */
using FileHelpers;
using FileHelpers.Events;
using System;
using System.Collections.Generic;

namespace AlveTro.Helper
{
    public class FileHelperAfterImportProcessor(Dictionary<string, short> maxLengths, Type type)
    {
        public List<FileHelpersAfterReadImportErrors> ErrorLines { get; set; } = [];

        public bool HasErrors { get; set; } = false;

        public void Engine_AfterReadRecord(EngineBase engine, AfterReadEventArgs<object> e)
        {
            foreach (var maxLength in MaxLengths)
            {
                // A name that matches no property, or a null value, is passed over without an
                // error.
                object? value = e.Record.GetType().GetProperty(maxLength.Key)?.GetValue(e.Record);
                if (value is not null)
                {
                    if ((value.ToString()?.Length ?? 0) > maxLength.Value)
                    {
                        ErrorLines.Add(new FileHelpersAfterReadImportErrors()
                        {
                            Error = $"{maxLength.Key} Exceeded Maximim Length of {maxLength.Value} Characters",
                            RecordLine = e.RecordLine,
                            Action = "Record Skipped"
                        });
                        HasErrors = true;
                        e.SkipThisRecord = true;
                        return;
                    }
                }
            }
        }

        private Dictionary<string, short> MaxLengths { get; } = maxLengths;
    }
}
