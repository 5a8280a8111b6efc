/*
 * Renames a database on a SQL Server instance by copying it to the new name and then dropping the
 * original. The window first calls Initialize with the online instances. Choosing an instance
 * loads its databases, and choosing a database suggests a new name and checks whether it is the
 * one AlveTro is connected to. Every edit to the name is validated against the names already on
 * that instance. RenameAsync then copies the database and registers the new name. If the renamed
 * database was the active one, it switches the connection before dropping the old copy. The view
 * model serves one run: afterwards IsFinished keeps renaming and name editing disabled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Input;
using AlveTro.Startup.Commands;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using AlveTro.Startup.Services;
using IDatabaseConnectionService = AlveTro.Common.Services.IDatabaseConnectionService;

namespace AlveTro.Startup.ViewModels
{
    /// <summary>
    /// Rename a AlveTro database.
    ///
    /// There is no rename command in SQL Server for a database, so this copies it to the new
    /// name, then drops the old one once the copy is known good. The old copy is dropped
    /// without uploading its backup.
    /// </summary>
    public class RenameDatabaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Logs failures while listing and renaming databases, and when the old copy cannot be
        /// dropped.
        /// </summary>
        private readonly ILogger<RenameDatabaseViewModel> _logger;
        /// <summary>
        /// Lists databases, reads the store identity used for name suggestions, and performs the
        /// copy and the drop.
        /// </summary>
        private readonly IInstanceMigrationService _migrationService;
        /// <summary>
        /// Tells which database and server are active and keeps the registered connections in step
        /// with the rename.
        /// </summary>
        private readonly IDatabaseConnectionService _dbConnections;

        /// <summary>
        /// Filled only by Initialize; the user picks from this list.
        /// </summary>
        public ObservableCollection<SqlInstanceRow> Instances { get; } = new();
        /// <summary>
        /// Rebuilt by LoadDatabasesAsync each time the selected instance changes.
        /// </summary>
        public ObservableCollection<string> Databases { get; } = new();

        private SqlInstanceRow? _selectedInstance;
        private string? _selectedDatabase;
        private string _newName = string.Empty;
        private string _nameError = string.Empty;
        private bool _isLoadingDatabases;
        private bool _isRunning;
        private bool _isFinished;
        private bool _resultIsSuccess;
        private string _statusMessage = "Choose an instance and database";
        private string _resultMessage = string.Empty;
        private double _percent;
        private string _activeDbNote = string.Empty;

        // Names that already exist on the selected instance, to validate against.
        private List<string> _namesOnInstance = new();

        // A database name passed in at startup to select once the list loads.
        private string? _pendingPreselectDatabase;

        public RenameDatabaseViewModel(
            ILogger<RenameDatabaseViewModel> logger,
            IInstanceMigrationService migrationService,
            IDatabaseConnectionService dbConnections)
        {
            _logger = logger;
            _migrationService = migrationService;
            _dbConnections = dbConnections;

            // RenameCommand is enabled only while CanRename holds, so it is disabled during a run
            // and after it.
            RenameCommand = new AsyncRelayCommand(_ => RenameAsync(), _ => CanRename);
            // The suggestion task is discarded, so the command returns at once and NewName is
            // filled in when the lookup completes.
            SuggestNameCommand = new RelayCommand(_ => _ = SuggestNameAsync(), _ => CanEditName);
            // Closing is blocked while a rename runs, so the window cannot disappear between the
            // copy and the drop.
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty), _ => !IsRunning);
        }

        public SqlInstanceRow? SelectedInstance
        {
            get => _selectedInstance;
            set
            {
                _selectedInstance = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanRename));
                // Loading starts without being awaited. It clears SelectedDatabase at once, and
                // that in turn clears NewName through SuggestNameAsync.
                _ = LoadDatabasesAsync();
            }
        }

        public string? SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                _selectedDatabase = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanRename));
                OnPropertyChanged(nameof(CanEditName));
                // The active-database check runs before the suggestion so that the warning
                // reflects the new selection immediately.
                UpdateActiveDbNote();
                // Clearing the selection (null) also empties NewName here.
                _ = SuggestNameAsync();
            }
        }

        public string NewName
        {
            get => _newName;
            set
            {
                _newName = value;
                // Validate runs before the change notifications, so NameError and CanRename are
                // already current when the view re-reads them.
                Validate();
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanRename));
                // Makes WPF query CanExecute again, so the Rename button follows the new name
                // without waiting for other input.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string NameError
        {
            get => _nameError;
            private set { _nameError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNameError)); }
        }

        /// <summary>
        /// True when NameError is non-empty; CanRename refuses to start while it holds.
        /// </summary>
        public bool HasNameError => !string.IsNullOrEmpty(NameError);

        /// <summary>
        /// Name editing needs a chosen database and is closed both while a rename runs and after
        /// it.
        /// </summary>
        public bool CanEditName => !IsRunning && !IsFinished && SelectedDatabase != null;

        public bool IsLoadingDatabases
        {
            get => _isLoadingDatabases;
            private set { _isLoadingDatabases = value; OnPropertyChanged(); }
        }

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                _isRunning = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanRename));
                OnPropertyChanged(nameof(CanEditName));
                // Commands are queried again so that Close and Rename re-enable as soon as a run
                // starts or ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsFinished
        {
            get => _isFinished;
            private set { _isFinished = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanEditName)); }
        }

        public bool ResultIsSuccess
        {
            get => _resultIsSuccess;
            private set { _resultIsSuccess = value; OnPropertyChanged(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(); }
        }

        public string ResultMessage
        {
            get => _resultMessage;
            private set { _resultMessage = value; OnPropertyChanged(); }
        }

        public double Percent
        {
            get => _percent;
            private set { _percent = value; OnPropertyChanged(); }
        }

        public string ActiveDbNote
        {
            get => _activeDbNote;
            private set { _activeDbNote = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasActiveDbNote)); }
        }

        public bool HasActiveDbNote => !string.IsNullOrEmpty(ActiveDbNote);

        /// <summary>True when the database being renamed is the one AlveTro has connected to.</summary>
        public bool SelectedIsActiveDatabase { get; private set; }

        /// <summary>True once the rename itself has completed.</summary>
        public bool RenameSucceeded { get; private set; }

        /// <summary>True when AlveTro was switched over to the new name while it was running.</summary>
        public bool LiveSwitched { get; private set; }

        /// <summary>
        /// A blank name carries no NameError, because Validate returns early on it. This check is
        /// what keeps Rename disabled for a blank name.
        /// </summary>
        public bool CanRename =>
            !IsRunning && !IsFinished &&
            SelectedInstance != null &&
            SelectedDatabase != null &&
            !HasNameError &&
            !string.IsNullOrWhiteSpace(NewName);

        public ICommand RenameCommand { get; }
        public ICommand SuggestNameCommand { get; }
        public ICommand CloseCommand { get; }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? RequestClose;

        /// <summary>
        /// Loads the online instances and optionally pre-selects one, then its database.
        /// </summary>
        public void Initialize(IEnumerable<SqlInstanceRow> onlineInstances,
                               string? preselectServer = null,
                               string? preselectDatabase = null)
        {
            // Any previous list is replaced. The current selection is kept unless a preselect
            // match replaces it.
            Instances.Clear();
            foreach (var i in onlineInstances)
                Instances.Add(i);

            if (preselectServer == null)
                return;

            // Matches server spellings loosely. For example, "(local)\SQL" finds a row whose
            // ConnectTo is "localhost\SQL".
            var match = Instances.FirstOrDefault(i => ServerNamesMatch(i.ConnectTo, preselectServer));
            if (match == null)
                return;

            // Stored before SelectedInstance is set, because that setter starts the load that
            // consumes this value.
            _pendingPreselectDatabase = preselectDatabase;
            SelectedInstance = match;
        }

        private async Task LoadDatabasesAsync()
        {
            // The old instance's names are cleared first so that nothing from the previous
            // instance stays selectable or counts in validation while the new list loads.
            Databases.Clear();
            SelectedDatabase = null;
            _namesOnInstance = new List<string>();

            if (SelectedInstance == null)
                return;

            IsLoadingDatabases = true;
            StatusMessage = $"Finding AlveTro databases on {SelectedInstance.ConnectTo}...";

            try
            {
                var names = await _migrationService.GetAlveTroDatabasesAsync(SelectedInstance.ConnectTo);
                foreach (var n in names)
                    Databases.Add(n);

                // From here on, Validate and SuggestNameAsync check conflicts against this
                // instance's names.
                _namesOnInstance = names;
                StatusMessage = names.Count == 0
                    ? $"No AlveTro databases found on {SelectedInstance.ConnectTo}"
                    : $"{names.Count} AlveTro database(s) on {SelectedInstance.ConnectTo}";

                if (_pendingPreselectDatabase != null)
                {
                    // The match is case-insensitive. If nothing matches, the selection stays null.
                    // The pending name is cleared either way, so it applies to one load only.
                    SelectedDatabase = names.FirstOrDefault(n =>
                        n.Equals(_pendingPreselectDatabase, StringComparison.OrdinalIgnoreCase));
                    _pendingPreselectDatabase = null;
                }
            }
            catch (Exception ex)
            {
                // A listing failure shows in the status line and leaves the database list empty.
                _logger.LogWarning(ex, "Could not list databases on {Server}", SelectedInstance.ConnectTo);
                StatusMessage = $"Could not read databases on {SelectedInstance.ConnectTo}: {ex.Message}";
            }
            finally
            {
                IsLoadingDatabases = false;
            }
        }

        /// <summary>
        /// Suggests a name from the store the database holds, and keeps it unique on the instance.
        /// The admin can always type their own; nothing here is forced.
        /// </summary>
        private async Task SuggestNameAsync()
        {
            // Called after every selection change; without both selections the name is blanked.
            if (SelectedInstance == null || SelectedDatabase == null)
            {
                NewName = string.Empty;
                return;
            }

            // Selection can change during this await, so the name written below comes from
            // whichever lookup finishes last.
            var identity = await _migrationService.GetStoreIdentityAsync(SelectedInstance.ConnectTo, SelectedDatabase);
            var suggestion = identity?.SuggestedDatabaseName ?? string.Empty;
            if (string.IsNullOrEmpty(suggestion))
            {
                NewName = string.Empty;
                StatusMessage = $"'{SelectedDatabase}' has no store information to build a name from — type one.";
                return;
            }

            // The database being renamed is not a conflict with itself.
            var others = _namesOnInstance.Where(n =>
                !n.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase));
            // The selected database is left out, so only other databases count as conflicts. A
            // suggestion equal to the current name then fails in Validate with the "already the
            // name" message.
            NewName = DatabaseNameBuilder.MakeUnique(suggestion, others);
        }

        private void Validate()
        {
            // Checks run in a fixed order and only the first failure is shown: format, then same
            // as the current name, then already on the instance.
            NameError = string.Empty;
            if (string.IsNullOrWhiteSpace(NewName))
                return;

            var invalid = DatabaseNameBuilder.DescribeInvalidName(NewName);
            if (invalid != null)
            {
                NameError = invalid;
                return;
            }

            if (SelectedDatabase != null && NewName.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase))
            {
                NameError = "That is already the name of this database.";
                return;
            }

            // Compared case-insensitively, so "Store1" clashes with an existing "STORE1".
            if (_namesOnInstance.Any(n => n.Equals(NewName, StringComparison.OrdinalIgnoreCase)))
                NameError = $"A database named '{NewName}' already exists on this instance.";
        }

        private void UpdateActiveDbNote()
        {
            // Reset first, so any exit below leaves the flag false unless a full match is found.
            SelectedIsActiveDatabase = false;
            ActiveDbNote = string.Empty;

            if (SelectedDatabase == null || SelectedInstance == null)
            {
                OnPropertyChanged(nameof(SelectedIsActiveDatabase));
                return;
            }

            try
            {
                // The database and the server must both match; the same name on another instance
                // is a different database.
                var active = _dbConnections.GetActiveMM3DatabaseName();
                var activeServer = _dbConnections.GetActiveMM3ServerName();

                if (active != null &&
                    active.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase) &&
                    ServerNamesMatch(activeServer, SelectedInstance.ConnectTo))
                {
                    SelectedIsActiveDatabase = true;
                    ActiveDbNote =
                        "This is the database AlveTro is using. It will reconnect to the new " +
                        "name automatically when the rename finishes.";
                }
            }
            catch
            {
                // No connection configured — nothing to warn about.
            }

            // SelectedIsActiveDatabase has no notifying setter, so the change is raised by hand on
            // both paths.
            OnPropertyChanged(nameof(SelectedIsActiveDatabase));
        }

        /// <summary>
        /// Compares two SQL server references, forgiving of `(local)` / `localhost` / machine-name spellings.
        /// </summary>
        private static bool ServerNamesMatch(string? a, string? b)
        {
            // Each spelling of the local machine becomes ".". For example, "localhost\SQLEXPRESS"
            // and "(local)\SQLEXPRESS" both become ".\SQLEXPRESS", and so does the machine name
            // followed by "\SQLEXPRESS".
            string Normalize(string s) => s
                .Replace("(local)", ".", StringComparison.OrdinalIgnoreCase)
                .Replace("localhost", ".", StringComparison.OrdinalIgnoreCase)
                .Replace(Environment.MachineName, ".", StringComparison.OrdinalIgnoreCase);

            // A missing name on either side, even on both, never counts as a match.
            if (a == null || b == null)
                return false;

            return Normalize(a).Equals(Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        private async Task RenameAsync()
        {
            // Guards against a call that bypasses the command's CanExecute check.
            if (SelectedInstance == null || SelectedDatabase == null || !CanRename)
                return;

            // These values are captured before any await, so every later step uses what was
            // selected when the run began. The new name is trimmed here.
            var server = SelectedInstance.ConnectTo;
            var oldName = SelectedDatabase;
            var newName = NewName.Trim();
            var wasActive = SelectedIsActiveDatabase;

            IsRunning = true;
            Percent = 0;

            try
            {
                // Progress<T> posts each report to the context it was created on, here the UI
                // thread, so the copy can report from any thread.
                var status = new Progress<string>(s => StatusMessage = s);
                var progress = new Progress<double>(p => Percent = p);

                // The copy never drops its source. The drop happens only later, after the new copy
                // has been registered and any connection switch is done.
                var result = await _migrationService.CopyDatabaseAsync(
                    server, oldName,
                    server, newName,
                    dropSourceAfterSuccess: false,
                    status, progress);

                ResultIsSuccess = result.Success;
                if (!result.Success)
                {
                    // A failed copy returns at this point; the finally block still ends the run,
                    // and the old database is left untouched.
                    ResultMessage = result.ErrorMessage ?? "Rename failed.";
                    StatusMessage = "Failed";
                    return;
                }

                // Set before the later steps, so it stays true even if the drop or the switch runs
                // into trouble.
                RenameSucceeded = true;

                // Register the new name so it shows up immediately and can be opened directly.
                _dbConnections.AddConnection(server, newName, "");

                var connectNote = "";
                // The connection is switched before the old database is dropped, so AlveTro
                // is never left pointing at a database that no longer exists.
                if (wasActive)
                    connectNote = await SwitchConnectionAsync(server, newName);

                // Drop failures come back as text rather than exceptions, so a completed rename
                // still reports success.
                var dropNote = await DropOldCopyAsync(server, oldName, status);

                // Each note starts with a space or is empty. The result reads, for example: "'A'
                // is now 'B'. A backup was kept at X. AlveTro is now connected to it."
                ResultMessage = $"'{oldName}' is now '{newName}'.{dropNote} " +
                                $"A backup was kept at {result.BackupFilePath}.{connectNote}";
                StatusMessage = "Finished";
            }
            catch (Exception ex)
            {
                // Only exceptions reach here; a copy that reports failure returned earlier.
                _logger.LogError(ex, "Rename failed: {Old} -> {New} on {Server}", oldName, newName, server);
                ResultIsSuccess = false;
                ResultMessage = ex.Message;
                StatusMessage = "Failed";
            }
            finally
            {
                // Runs on every path, which makes this a single run: IsFinished keeps Rename and
                // name editing off, while Close re-enables.
                IsRunning = false;
                IsFinished = true;
                // The bar is filled to 100 on failure as well as on success.
                Percent = 100;
            }

            // Close the window once AlveTro has been switched to the new name live.
            if (LiveSwitched)
                RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Points AlveTro at the renamed database. Live when it is running in a shell,
        /// otherwise saved for the next start.
        /// </summary>
        private async Task<string> SwitchConnectionAsync(string server, string newName)
        {
            // A live switch is attempted only when the main window is the AlveTro shell;
            // otherwise only the saved setting changes.
            if (System.Windows.Application.Current.MainWindow is MainMMWindow)
            {
                // Both outcomes leave the saved connection pointing at the new name. Only a
                // successful live switch sets LiveSwitched, which closes this window.
                StatusMessage = $"Connecting AlveTro to {newName}...";
                var switched = await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
                    server, newName, userName: null, password: null,
                    reRunStartupFlow: true, showProgress: true);

                if (switched.IsSuccess)
                {
                    LiveSwitched = true;
                    return " AlveTro is now connected to it.";
                }

                // Switching live failed — still leave the saved choice pointing at the new name so
                // the next start does not fall back to the old one.
                _dbConnections.SetActiveConnection(server, newName);
                // The saved connection still moves to the new name. Otherwise the next start would
                // look for the dropped database.
                return $" AlveTro will connect to it at the next restart.";
            }

            // Outside the shell, no live switch is attempted; only the saved choice changes.
            _dbConnections.SetActiveConnection(server, newName);
            return " AlveTro will use it the next time it starts.";
        }

        /// <summary>Drops the old copy once the new one is known good. A failure here is reported, not thrown.</summary>
        private async Task<string> DropOldCopyAsync(string server, string oldName, IProgress<string> status)
        {
            // Any exception is caught and turned into a message, so a rename that already
            // succeeded is never reported as failed.
            try
            {
                // Uses the same status reporter as the copy, so this message replaces the status
                // line.
                status.Report($"Removing the old '{oldName}'...");
                // No backup is taken here; the copy step already produced the backup reported in
                // the result.
                var result = await _migrationService.DeleteDatabaseAsync(
                    server, oldName, backupFirst: false);

                if (result.Success)
                {
                    // The registered connection is removed only after the server confirms the
                    // drop.
                    _dbConnections.DeleteDatabase(server, oldName);
                    return string.Empty;
                }

                // The old database stays on the server, and the returned text tells the admin to
                // delete it by hand.
                _logger.LogWarning("Renamed {Old} to a new copy but could not drop it: {Error}", oldName, result.ErrorMessage);
                return $" The old '{oldName}' could not be removed ({result.ErrorMessage}) and can be deleted manually.";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Renamed {Old} but could not drop the old copy", oldName);
                return $" The old '{oldName}' could not be removed ({ex.Message}) and can be deleted manually.";
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
