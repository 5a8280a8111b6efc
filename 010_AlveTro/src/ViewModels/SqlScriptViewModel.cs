/*
 * Wraps one stored SQL script for editing and keeps the name, SQL text and description it was
 * loaded or last saved with, so IsDirty can compare the current values against them. Instances are
 * built through Create, which goes through ViewModelSource so the virtual auto-properties get
 * change notification. The manager reads DapperModels_SqlScript to persist the script and then
 * calls Saved, so the saved values become the new baseline. The setters of the three tracked texts
 * also raise IsDirty, so anything bound to it re-checks on each edit.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.DapperModels;
using System;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class SqlScriptViewModel : ViewModelBase
    {
        /// <summary>
        /// These fields hold the current values behind the tracked properties; the i-prefixed
        /// fields hold the baseline copies that IsDirty compares against.
        /// </summary>
        private string description = string.Empty;
        private string idescription = string.Empty;
        private string iname = string.Empty;
        private string isql = string.Empty;
        private string name = string.Empty;
        private string sql = string.Empty;

        public SqlScriptViewModel(
                int Id,
                string name,
                string sql,
                string desc,
                string runCommands,
                DateTime lastUpdated,
                DateTime? lastExecuted)
        {
            // Each tracked text is written to both the property and its baseline, so a freshly
            // created instance with non-empty values reads as not dirty.
            this.SqlScriptId = Id;
            this.Name = name;
            this.iname = name;
            this.SQL = sql;
            this.isql = sql;
            this.Description = desc;
            this.idescription = desc;
            this.RunCommands = runCommands;
            this.LastUpdated = lastUpdated;
            // A null lastExecuted leaves LastExecuted at DateTime's default value.
            if (lastExecuted is not null)
                LastExecuted = lastExecuted.Value;
        }

        /// <summary>
        /// Builds a new model on every read, so changes made to the returned object do not flow
        /// back into this view model.
        /// </summary>
        public SqlScript DapperModels_SqlScript
        {
            get => new SqlScript()
            {
                Description = Description,
                LastExecuted = LastExecuted,
                LastUpdated = LastUpdated,
                Name = Name,
                RunCommands = RunCommands,
                SQL = SQL,
                SqlScriptId = SqlScriptId
            };
        }

        public virtual string Description
        {
            get => this.description;
            set
            {
                this.description = value;
                this.RaisePropertiesChanged(nameof(Description), nameof(IsDirty));
            }
        }

        /// <summary>
        /// An empty or null Description, SQL or Name counts as dirty even when it matches its
        /// baseline, so a new script with empty text starts dirty. Otherwise dirty means any of the
        /// three differs by ordinal comparison from its baseline: renaming "A" to "B" is dirty, and
        /// renaming it back to "A" is not.
        /// </summary>
        public virtual bool IsDirty
        {
            get
            {
                if (string.IsNullOrEmpty(Description))
                {
                    return true;
                }
                if (string.IsNullOrEmpty(SQL))
                {
                    return true;
                }
                if (string.IsNullOrEmpty(Name))
                {
                    return true;
                }
                return !this.idescription.Equals(Description) ||
                    !this.isql.Equals(SQL) ||
                    !this.iname.Equals(Name);
            }
        }

        public virtual DateTime LastExecuted {set; get;}
        public virtual DateTime LastUpdated { set; get; }

        public virtual string Name
        {
            get => this.name;
            set
            {
                this.name = value;
                this.RaisePropertiesChanged(nameof(Name), nameof(IsDirty));
            }
        }

        public virtual string RunCommands {set; get;}

        public virtual string SQL
        {
            get => this.sql;
            set
            {
                this.sql = value;
                this.RaisePropertiesChanged(nameof(SQL), nameof(IsDirty));
            }
        }

        public virtual int SqlScriptId { set; get; }

        public static SqlScriptViewModel Create(
            int Id, 
            string name, 
            string sql, 
            string desc,
            string runCommands,
            DateTime lastUpdated,
            DateTime? lastExecuted) =>
            ViewModelSource.Create(() => new SqlScriptViewModel(Id, name, sql, desc, runCommands, lastUpdated, lastExecuted));

        /// <summary>
        /// Called after a successful insert or update. It copies the persisted values in and resets
        /// the baselines, so IsDirty reads false afterwards; a null LastExecuted on the model keeps
        /// the previous value.
        /// </summary>
        internal void Saved(SqlScript sqlScript)
        {
            SqlScriptId = sqlScript.SqlScriptId;
            Name = sqlScript.Name;
            iname = sqlScript.Name;
            SQL = sqlScript.SQL;
            isql = sqlScript.SQL;
            Description = sqlScript.Description;
            idescription = sqlScript.Description;
            RunCommands = sqlScript.RunCommands;
            LastUpdated = sqlScript.LastUpdated;
            if (sqlScript.LastExecuted is not null)
                LastExecuted = sqlScript.LastExecuted.Value;
        }
    }
}
