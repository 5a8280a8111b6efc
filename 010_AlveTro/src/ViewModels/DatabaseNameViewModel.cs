/*
 * Validates a proposed database name against the names of databases on the active SQL Server
 * connection. The constructor loads those names once. Each read of NameIsValid checks the current
 * name and sets ErrorMessage, which in turn sets ShowErrorMessage, so setting DatabaseName
 * refreshes all of them through the raised NameIsValid change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Data.SqlClient;
using Dapper;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.DTO;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class DatabaseNameViewModel : ViewModelBase
    {
        private string databaseName = string.Empty;
        private string errorMessage = string.Empty;

        private readonly List<string> existingDatabaseNames = new();
        public DatabaseNameViewModel(ILogger<DatabaseNameViewModel> logger, AlveTro.Common.Services.IConnectionStringProvider connectionStringProvider)
        {
            var connectionStrings = new List<string>();
            // The list holds at most the active connection string; if that is null the loop never
            // runs and every non-empty name counts as valid.
            if (connectionStringProvider.ActiveConnectionString != null) connectionStrings.Insert(0, connectionStringProvider.ActiveConnectionString);

            foreach (var connectionString in connectionStrings)
            {
                try
                {
                    using (SqlConnection cnn = new SqlConnection(connectionString))
                    {
                        // Dapper maps each row's first column, the database name, to a string;
                        // return stops after the first connection that answers, and a failing one
                        // is skipped by continue.
                        var masterDatabases = cnn.Query<string>("SELECT * FROM sys.Databases").ToList();
                        existingDatabaseNames.AddRange(masterDatabases);
                        return;
                    }

                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        public virtual string DatabaseName
        {
            get { return databaseName; }
            set
            {
                databaseName = value;
                RaisePropertiesChanged(nameof(DatabaseName), nameof(NameIsValid));
            }
        }

        public virtual string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                // ShowErrorMessage simply tracks whether the message is non-empty.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    ShowErrorMessage = false;
                }
                else
                {
                    ShowErrorMessage = true;
                }
                RaisePropertyChanged("ErrorMessage");
            }
        }

        public virtual bool NameIsValid
        {
            get
            {
                var ret = false;

                if (!string.IsNullOrEmpty(DatabaseName))
                {
                    // Comparison ignores case, so "Sales" is rejected when "sales" already exists.
                    if (!existingDatabaseNames.Contains(DatabaseName, StringComparer.OrdinalIgnoreCase))
                    {
                        ErrorMessage = string.Empty;
                        ret = true;
                    }
                    else
                    {
                        ErrorMessage = "A database with that name exists!";
                        ret = false;
                    }
                }
                else
                {
                    ErrorMessage = "Enter a valid database name.";
                    ret = false;
                }

                return ret;
            }
        }

        public virtual bool ShowErrorMessage { get; set; }
        
    }
}
