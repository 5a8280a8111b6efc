/*
 * Editable view of one SQL Server database entry, built from either a SqlDatabaseSetting or a
 * SqlServerDatabase and written back through AsSqlServerDatabase. Each constructor first fills
 * AuthenticationModes with the name and value pairs of SqlAuthenticationMode, so a list can bind
 * by integer through AuthenticationModeInt. The constructors are protected, so instances come from
 * the Create methods, which go through ViewModelSource to get change notification on the virtual
 * properties.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlveTro.ViewModels
{    
    [POCOViewModel]
    public class SqlServerDatabaseViewModel : ViewModelBase
    {
        public ObservableCollection<KeyValuePair<string, int>> AuthenticationModes { get; set; } = [];

        public virtual DateTime LastConnected { get; set; } = new DateTime(2000, 1, 1);

        protected SqlServerDatabaseViewModel(SqlDatabaseSetting sqlServerDatabase)
        {
            SetAuthenticationModes();
            DatabaseName = sqlServerDatabase.Id;
            // Both constructors set the same fixed ApplicationId instead of reading one from the
            // source.
            ApplicationId = "MM3";
            UserName = sqlServerDatabase.Username;
            Password = sqlServerDatabase.Password;
            // A SqlDatabaseSetting may have no last-connected time; in that case the value falls
            // back to one year before now.
            LastConnected = sqlServerDatabase.LastConnected ?? DateTime.Now.AddYears(-1);
            Active = sqlServerDatabase.Active;
            AuthenticationMode = sqlServerDatabase.AuthenticationMode;
        }

        protected SqlServerDatabaseViewModel(SqlServerDatabase sqlServerDatabase)
        {
            SetAuthenticationModes();
            DatabaseName = sqlServerDatabase.DatabaseName;
            ApplicationId = "MM3";
            UserName = sqlServerDatabase.UserName;
            Password = sqlServerDatabase.Password;
            LastConnected = sqlServerDatabase.LastConnected;
            Active = sqlServerDatabase.Active;
            AuthenticationMode = sqlServerDatabase.AuthenticationMode;
        }

        public virtual bool Active { get; set; }

        public virtual string ApplicationId { get; set; }

        public virtual SqlAuthenticationMode AuthenticationMode { get; set; }

        /// <summary>
        /// Maps to and from the enum's underlying value; an integer with no defined member is cast
        /// without error.
        /// </summary>
        public virtual int AuthenticationModeInt
        {
            get => (int)AuthenticationMode;

            set
            {
                AuthenticationMode = (SqlAuthenticationMode)value;
            }
        }

        public virtual bool ConnectionIsValid { get; set; }

        public virtual string DatabaseName { get; set; }

        public virtual string Password { get; set; }

        public virtual string UserName { get; set; }

        internal static SqlServerDatabaseViewModel Create(SqlDatabaseSetting sqlServerDatabase) =>
            ViewModelSource.Create(() => new SqlServerDatabaseViewModel(sqlServerDatabase));

        internal static SqlServerDatabaseViewModel Create(SqlServerDatabase sqlServerDatabase) =>
            ViewModelSource.Create(() => new SqlServerDatabaseViewModel(sqlServerDatabase));

        /// <summary>
        /// ConnectionIsValid is not part of the copy.
        /// </summary>
        public SqlServerDatabase AsSqlServerDatabase()
        {
            return
                new SqlServerDatabase
                {
                    Active = this.Active,
                    ApplicationId = this.ApplicationId,
                    AuthenticationMode = this.AuthenticationMode,
                    DatabaseName = this.DatabaseName,
                    LastConnected = this.LastConnected,
                    Password = this.Password,
                    UserName = this.UserName,
                };
        }

        #region Helpers

        /// <summary>
        /// Pairs each member's name with its integer value, in the order Enum.GetValues returns
        /// them.
        /// </summary>
        private void SetAuthenticationModes()
        {
            var asList = Enum.GetValues<SqlAuthenticationMode>()
                .Cast<SqlAuthenticationMode>()
                .Select(v => new KeyValuePair<string, int>(v.ToString(), (int)v))
                .ToList();

            var list = asList.ToList();

            AuthenticationModes = new ObservableCollection<KeyValuePair<string, int>>(list);
        }

        #endregion
    }
}
