/*
 * Dialog model for entering a new or renamed rounding scheme name. It removes apostrophes as the
 * name is typed. CanSave checks the name against the supplied list of existing names and sets
 * ErrorMessage.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class RoundingSchemeNameInputViewModel : ViewModelBase
    {
        /// <summary>
        /// Existing names to reject. The list is the caller's own, not a copy.
        /// </summary>
        private readonly List<string> currentNameList;

        public virtual string ErrorMessage { get; set; } = string.Empty;

        public virtual string SeedName { get; set; } = string.Empty;

        protected RoundingSchemeNameInputViewModel(string message, List<string> roundingSchemeNameList)
        {
            SchemeName = string.Empty;
            // Appends ": " so the message can read as a label before the input box.
            Message = message + ": ";
            currentNameList = roundingSchemeNameList;
        }

        public virtual string Message { get; set; }
        public virtual string SchemeName { get; set; }

        /// <summary>
        /// Called by the DevExpress POCO subclass after SchemeName changes. Setting the name again
        /// here runs the callback a second time, which finds no apostrophe and stops.
        /// </summary>
        protected void OnSchemeNameChanged()
        {
            if (SchemeName?.Contains('\'') ?? false)
            {
                SchemeName = SchemeName.Replace("'", string.Empty);
            }
        }

        public static RoundingSchemeNameInputViewModel Create(string message, List<string> roundingSchemeNameList)
        {
            return ViewModelSource.Create(() => new RoundingSchemeNameInputViewModel(
                message, 
                roundingSchemeNameList));
        }

        public bool CanSave()
        {
            // Case-insensitive, so "Std" and "std" count as the same existing name. This check
            // runs before the empty check.
            bool nameTaken = currentNameList.Any(x => x.Equals(SchemeName, StringComparison.OrdinalIgnoreCase));

            // check if we have the name already
            if (nameTaken)
            {
                ErrorMessage = "Name Exists";
                return false;
            }

            if (string.IsNullOrEmpty(SchemeName))
            {
                ErrorMessage = string.Empty;
                return false;
            }
            else
            {
                ErrorMessage = string.Empty;

                if (string.IsNullOrEmpty(SeedName))
                {
                    // Not a rename, anything is OK
                    return true;
                }

                // Is a rename, but not the original seed name
                if (SchemeName != SeedName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
