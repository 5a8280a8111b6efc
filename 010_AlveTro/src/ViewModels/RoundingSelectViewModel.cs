/*
 * Dialog model for picking one rounding scheme name from a list, optionally with one preselected.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class RoundingSelectViewModel : ViewModelBase
    {
        protected RoundingSelectViewModel(List<string> schemeNames, string initialSchemeSelected)
        {
            SchemeNames = new ObservableCollection<string>(schemeNames);

            // An empty or unknown initial name leaves nothing selected (index -1).
            if (!string.IsNullOrEmpty(initialSchemeSelected) &&
                schemeNames.Contains(initialSchemeSelected))
            {
                SchemeNameSelectedIndex = SchemeNames.IndexOf(initialSchemeSelected);
            }
            else
            {
                SchemeNameSelectedIndex = -1;
            }
        }
        public virtual ObservableCollection<string> SchemeNames { get; set; }

        /// <summary>
        /// Returns an empty string whenever the index is -1 or outside the list.
        /// </summary>
        public virtual string SchemeNameSelected
        {
            get
            {
                if (SchemeNameSelectedIndex >= 0 &&
                    SchemeNameSelectedIndex < SchemeNames.Count)
                {
                    return SchemeNames[SchemeNameSelectedIndex];
                }

                return string.Empty;
            }
        }

        public virtual int SchemeNameSelectedIndex { get; set; }

        /// <summary>
        /// The initial selection defaults to empty, which means no preselection.
        /// </summary>
        public static RoundingSelectViewModel Create(List<string> schemeNames, string initialSchemeSelected = "")
        {
            return ViewModelSource.Create(() => new RoundingSelectViewModel(schemeNames, initialSchemeSelected));
        }
    }
}
