/*
 * Holds one rejected import line with its reason and the action taken.
 */
using System;

namespace AlveTro.Helper
{
    public class FileHelpersAfterReadImportErrors
    {
        public string Error { get; set; } = string.Empty;
        public string RecordLine { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
    }
}
