/*
 * Lists the stored SQL scripts as SqlScriptViewModel items and lets the user create, import, save,
 * delete and run them against the database behind DatabaseService. InitializeAsync must run first,
 * because it fills SqlScriptViewModels from the SqlScripts table. Every command acts on
 * SelectedSqlScriptViewModel and returns early when it is null. Items not yet stored carry id -1:
 * SaveSQL inserts those, updates ids above zero, and then hands the saved model back through Saved
 * to clear the dirty state. Errors from save and run are shown through the message box service
 * instead of propagating.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Docking;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class SqlScriptsManagerViewModel : ViewModelBase, IDocumentContent
    {
        /// <summary>
        /// Both services are looked up through GetService on each access instead of being held in
        /// fields.
        /// </summary>
        protected IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();
        protected IOpenFileDialogService OpenFileDialogService => GetService<IOpenFileDialogService>();

        public object Title => "SQL Scripts Manager";

        public virtual ObservableCollection<SqlScriptViewModel> SqlScriptViewModels { get; set; } = [];
        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly DatabaseService databaseService;

        public SqlScriptsManagerViewModel(
            Microsoft.Extensions.Logging.ILogger<SqlScriptsManagerViewModel> logger,
            DatabaseService databaseService,
            IApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.databaseService = databaseService;
        }

        public async Task InitializeAsync() =>        
            await LoadDBScriptsAsync();

        public IDocumentOwner DocumentOwner { get; set; }
        public virtual SqlScriptViewModel SelectedSqlScriptViewModel { get; set; }

        private async Task LoadDBScriptsAsync()
        {
            // Executes the statement from MeltaNex.CreateSQLScriptsTable before the SELECT on
            // SqlScripts.
            await databaseService.ExecuteAsync(MeltaNex.CreateSQLScriptsTable());

            // A null query result is treated as no rows.
            List<SqlScript> sqlScripts = (await databaseService.QueryAsync<SqlScript>("SELECT * FROM SqlScripts") ?? new List<SqlScript>()).ToList();

            // Both branches assign a new collection to the virtual property, so the generated
            // proxy raises change notification for the replaced instance.
            if (sqlScripts.Count > 0)
            {
                List<SqlScriptViewModel> sqlScriptViewModels =
                [
                    .. sqlScripts.Select(s => 
                        SqlScriptViewModel.Create(
                            s.SqlScriptId, 
                            s.Name, 
                            s.SQL, 
                            s.Description, 
                            s.RunCommands, 
                            s.LastUpdated, 
                            s.LastExecuted)),
                ];
                SqlScriptViewModels = new ObservableCollection<SqlScriptViewModel>(sqlScriptViewModels);
            }
            else
            {
                SqlScriptViewModels = new ObservableCollection<SqlScriptViewModel>();
            }
        }

        public bool CanDeleteSQL()
        {
            if (SelectedSqlScriptViewModel is not null)
                return true;
            return false;
        }

        /// <summary>
        /// IsDirty alone is also true when fields are empty, so the three emptiness checks limit
        /// saving to a selected script that has real changes and a non-empty SQL text, name and
        /// description.
        /// </summary>
        public bool CanSaveSQL()
        {
            if (SelectedSqlScriptViewModel is not null &&
                SelectedSqlScriptViewModel.IsDirty &&
                !string.IsNullOrEmpty(SelectedSqlScriptViewModel.SQL) &&
                !string.IsNullOrEmpty(SelectedSqlScriptViewModel.Name) &&
                !string.IsNullOrEmpty(SelectedSqlScriptViewModel.Description))
                return true;
            return false;
        }

        public void Close()
        {
            DocumentOwner.Close(this, true);
        }

        public async Task DeleteSQL()
        {
            if (SelectedSqlScriptViewModel is null)
                return;

            // Only ids above zero are stored in the table; an item with id -1 is just removed from
            // the list.
            if (SelectedSqlScriptViewModel.SqlScriptId > 0)
                await databaseService.ExecuteAsync($"DELETE FROM SqlScripts WHERE SQLScriptId = {SelectedSqlScriptViewModel.SqlScriptId}");

            SqlScriptViewModels.Remove(SelectedSqlScriptViewModel);
            RaisePropertyChanged(nameof(SqlScriptViewModels));
        }

        public async Task ImportSQL()
        {
            await Task.Delay(0);
            OpenFileDialogService.Title = "Import SQL File";
            OpenFileDialogService.Filter = "SQL (.sql)|*.sql|All Files (*.*)|*.*";
            OpenFileDialogService.FilterIndex = 0;
            OpenFileDialogService.InitialDirectory = applicationSettingsService.GetDefaultImportPath();

            // Cancelling the dialog adds nothing.
            if (OpenFileDialogService.ShowDialog())
            {
                string fileName = OpenFileDialogService.Files.First().GetFullName();
                string filetext = File.ReadAllText(fileName);

                // The file name without its extension becomes the script name, made unique by
                // NextScriptName.
                string scriptName = Path.GetFileNameWithoutExtension(fileName);
                scriptName = NextScriptName(scriptName);

                // A file whose text is empty adds nothing.
                if (!string.IsNullOrEmpty(filetext))
                {
                    FileInfo fi = new(fileName);
                    // The new item gets id -1 so SaveSQL will insert it. Its description records
                    // the full path and the import time; the file's creation time fills
                    // LastUpdated and its last write time fills LastExecuted.
                    SqlScriptViewModel svm = SqlScriptViewModel.Create(-1, scriptName, filetext, $"Imported from file {fileName}\nOn {DateTime.Now:d} at {DateTime.Now:t}", string.Empty, fi.CreationTime, fi.LastWriteTime);
                    SqlScriptViewModels.Add(svm);
                    RaisePropertyChanged(nameof(SqlScriptViewModels));
                    // Selecting the new item makes it the target of the save, run and delete
                    // commands.
                    SelectedSqlScriptViewModel = svm;
                }
            }
        }

        public void NewSQL()
        {
            // The new item has empty SQL and description, so it reads as dirty, but CanSaveSQL
            // stays false until both are filled.
            string scriptName = NextScriptName("New SQL Script");
            SqlScriptViewModel svm = SqlScriptViewModel.Create(-1, scriptName, string.Empty, string.Empty, string.Empty, DateTime.Now, null);
            SqlScriptViewModels.Add(svm);
            RaisePropertyChanged(nameof(SqlScriptViewModels));
            SelectedSqlScriptViewModel = svm;
        }

        public void OnClose(CancelEventArgs e)
        {            
        }

        public void OnDestroy()
        {
        }

        public async Task RunSQL()
        {
            if (SelectedSqlScriptViewModel is null) return;
            try
            {
                // Executes the script text exactly as it currently stands in the view model, saved
                // or not; any exception becomes an error message showing its text.
                await databaseService.ExecuteAsync(SelectedSqlScriptViewModel.SQL);
                MessageBoxService.ShowMessage("Successfully executed Script: " + SelectedSqlScriptViewModel.Name, "Script Success", MessageButton.OK, MessageIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowMessage("Error executing Script: " + SelectedSqlScriptViewModel.Name + "\n\n" + ex.Message, "Script Error", MessageButton.OK, MessageIcon.Error);
            }
        }

        public async Task SaveSQL()
        {
            if (SelectedSqlScriptViewModel is null) return;

            // Works on a fresh model copy: LastExecuted is cleared and LastUpdated is stamped with
            // the current time before persisting.
            SqlScript modelToSave = SelectedSqlScriptViewModel.DapperModels_SqlScript;
            modelToSave.LastExecuted = null;
            modelToSave.LastUpdated = DateTime.Now;

            try
            {
                if (SelectedSqlScriptViewModel.SqlScriptId > 0)
                {
                    await databaseService.UpdateAsync(modelToSave);
                }
                else
                {
                    await databaseService.InsertAsync(modelToSave);
                }
                // Reached only when the insert or update did not throw; on failure the baselines
                // stay unchanged, so the item remains dirty.
                SelectedSqlScriptViewModel.Saved(modelToSave);
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowMessage("Error saving Script: " + SelectedSqlScriptViewModel.Name + "\n\n" + ex.Message, "Save Error", MessageButton.OK, MessageIcon.Error);
            }
        }

        /// <summary>
        /// Raises change notification for the selection again, so bindings that depend on it
        /// re-evaluate.
        /// </summary>
        public void SelectedSqlScriptViewModelIndexChanged()
        {
            RaisePropertyChanged(nameof(SelectedSqlScriptViewModel));
        }

        #region Helpers

        /// <summary>
        /// Appends a two-digit counter until no existing item matches, ignoring case. With "New SQL
        /// Script" and "new sql script(01)" taken, the result is "New SQL Script(02)"; counters
        /// past 99 grow to three digits.
        /// </summary>
        private string NextScriptName(string name)
        {
            string scriptName = name;
            int num = 0;
            while (SqlScriptViewModels.Where(x => x.Name.Equals(scriptName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault() is not null)
            {
                num++;
                scriptName = name + "(" + num.ToString().PadLeft(2, '0') + ")";
            }
            return scriptName;
        }

        #endregion
    }
}
