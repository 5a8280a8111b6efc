/*
 * Builds the list of SQL maintenance tasks a user can pick from, each pairing a name and label
 * with a script generated for an optional database name, and reports whether any task is selected.
 * Create goes through ViewModelSource, which produces a DevExpress POCO proxy that raises change
 * notification for the virtual properties. The protected constructor fills eight options in a
 * fixed order, then drops the shrink entry when includeShrink is false. The selection list is
 * assigned from outside, and CanProcessButtonClicked only reads it.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace AlveTro.ViewModels
{
    public class DatabaseMaintenanceViewModel : ViewModelBase
    {
        /// <summary>
        /// The constructor is protected, so this is the way to get an instance. For example,
        /// Create("Sales", false) yields seven options with scripts built for that database.
        /// </summary>
        public static DatabaseMaintenanceViewModel Create(string specificDatabaseName = null, bool includeShrink = true)
        {
            return ViewModelSource.Create<DatabaseMaintenanceViewModel>(() => new DatabaseMaintenanceViewModel(specificDatabaseName, includeShrink));
        }

        protected DatabaseMaintenanceViewModel(string specificDatabaseName = null, bool includeShrink = true)
        {
            DatabaseMaintenanceOptions = new ObservableCollection<DatabaseMaintenanceOption>()
            {

                new DatabaseMaintenanceOption()
                {
                    // The includeShrink removal below finds the shrink entry by its Name, so
                    // renaming "ShrinkLogFiles" here without changing that lookup would leave the
                    // shrink option in the list.
                    Name = "RebuildIndexes",
                    Description = "Rebuild and Reorganize Indexes",
                    SQLScript = DatabaseMaintenanceScripts.RebuildIndexes(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "UpdateStatistics",
                    Description = "Update Statistics",
                    SQLScript = DatabaseMaintenanceScripts.UpdateStatistics(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "RemoveUnusedIndexes",
                    Description = "Remove Unused Indexes",
                    SQLScript = DatabaseMaintenanceScripts.RemoveUnusedIndexes(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "KillLongRunningQueries",
                    Description = "Kill Long Running Queries",
                    SQLScript = DatabaseMaintenanceScripts.KillLongRunningQueries(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "ShrinkLogFiles",
                    Description = "Shrink Log Files",
                    SQLScript =DatabaseMaintenanceScripts.ShrinkLogFiles(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "RemoveDuplicateIndexes",
                    Description = "Remove Duplicate Indexes",
                    SQLScript = DatabaseMaintenanceScripts.RemoveDuplicateIndexes(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "IdentifyMissingIndexes",
                    Description = "Identify Missing Indexes",
                    SQLScript = DatabaseMaintenanceScripts.IdentifyMissingIndexes(specificDatabaseName)
                },
                new DatabaseMaintenanceOption()
                {
                    Name = "CreateMissingIndexes",
                    Description = "Create Missing Indexes",
                    SQLScript = DatabaseMaintenanceScripts.CreateMissingIndexes(specificDatabaseName)
                }
            };

            // Remove shrink option if includeShrink is false
            if (!includeShrink)
            {
                // The lookup is by Name rather than by index, so reordering the list above does
                // not affect it. FirstOrDefault finds only the first match, so a second entry with
                // the same name would stay.
                var shrinkOption = DatabaseMaintenanceOptions.FirstOrDefault(o => o.Name == "ShrinkLogFiles");
                if (shrinkOption != null)
                {
                    DatabaseMaintenanceOptions.Remove(shrinkOption);
                }
            }
        }
        public virtual ObservableCollection<DatabaseMaintenanceOption> DatabaseMaintenanceOptions { get; set; }
        /// <summary>
        /// Stays null until something assigns it. While it is null, CanProcessButtonClicked returns
        /// false.
        /// </summary>
        public virtual List<object> DatabaseMaintenanceOptionsSelected { get; set; }

        public virtual bool CanProcessButtonClicked
        {
            // A null list makes the left side a null int?, and null > 0 evaluates to false, so no
            // selection and an empty selection both disable processing.
            get => DatabaseMaintenanceOptionsSelected?.Count > 0;
        }
    }

    /// <summary>
    /// Holds plain values. It does not implement change notification, so setting a property after
    /// the option is bound does not update the UI.
    /// </summary>
    public class DatabaseMaintenanceOption
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string SQLScript { get; set; } = string.Empty;
    }

}
