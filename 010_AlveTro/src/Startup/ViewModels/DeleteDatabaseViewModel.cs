/*
 * Backs the Delete Database prompt: Initialize fills the instance list, picking an instance starts
 * an asynchronous listing of its AlveTro databases, and the user then picks a database and types
 * "delete". Each database choice resets the typed confirmation and checks whether it is the
 * application's active database on the same server. A match is reported in a message box and the
 * choice is cleared, because CanDelete refuses it. DeleteCommand runs DeleteAsync, which relays
 * progress from the migration service, removes the database from the connection list on success,
 * and leaves the model finished. Setters raise notices for derived properties and requery commands
 * so buttons follow the state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using DevExpress.Data.Extensions;
using AlveTro.Common.Services;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// Drives the Delete Database prompt (opened from the database setup menu). Lists the
/// AlveTro databases on the instance; flags the active database;
/// optionally backs it up first, then deletes it.
/// </summary>
public class DeleteDatabaseViewModel : INotifyPropertyChanged
{
	private readonly ILogger<DeleteDatabaseViewModel> _logger;
	private readonly IInstanceMigrationService _migrationService;
	private readonly AlveTro.Common.Services.IDatabaseConnectionService _dbConnections;

	private SqlInstanceRow? _selectedInstance;
	private string? _selectedDatabase;
	private bool _isLoadingDatabases;
	private bool _isRunning;
	private bool _isFinished;
	private bool _resultIsSuccess;
	private double _percent;
	/// <summary>
	/// Bumped at the start of every listing; a fetch that finishes after a newer one began sees a
	/// mismatch and drops its result. Example: pick A (1), then B (2); A's late reply sees 1 != 2
	/// and leaves Databases alone.
	/// </summary>
	private int _loadGeneration;

	public event PropertyChangedEventHandler? PropertyChanged;

	private string _confirmationText = string.Empty;
	private bool _backupFirst = true;
	private string _statusMessage = "Choose an instance and database";
	private string _resultMessage = string.Empty;
	private string _activeDbWarning = string.Empty;

	public ObservableCollection<SqlInstanceRow> Instances { get; } = new();
	public ObservableCollection<string> Databases { get; } = new();

	public DeleteDatabaseViewModel(ILogger<DeleteDatabaseViewModel> logger,
		IInstanceMigrationService migrationService,
		AlveTro.Common.Services.IDatabaseConnectionService dbConnections)
	{
		_logger = logger;
		_migrationService = migrationService;
		_dbConnections = dbConnections;

		DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync(), _ => CanDelete);
		// Close is disabled while a delete runs, so the prompt cannot be dismissed mid-operation.
		CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty), _ => !IsRunning);
	}

	public SqlInstanceRow? SelectedInstance
	{
		get => _selectedInstance;
		set
		{
			_selectedInstance = value;
			OnPropertyChanged();
			OnPropertyChanged(nameof(CanDelete));
			// The task is discarded; LoadDatabasesAsync catches fetch failures itself and reports
			// them through StatusMessage.
			_ = LoadDatabasesAsync();
		}
	}

	public string? SelectedDatabase
	{
		get => _selectedDatabase;
		set
		{
			_selectedDatabase = value;
			// Clearing the typed word on every database change ties the confirmation to the
			// database it was typed for.
			ConfirmationText = string.Empty;
			OnPropertyChanged();
			OnPropertyChanged(nameof(CanDelete));
			UpdateActiveDbState();
		}
	}

	public string ConfirmationText
	{
		get => _confirmationText;
		set
		{
			_confirmationText = value;
			OnPropertyChanged();
			OnPropertyChanged(nameof(CanDelete));
			// Forces WPF to re-query CanExecute so Delete enables as soon as the word matches.
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}

	/// <summary>True once a database is picked and the operation hasn't run — gates whether the
	/// type-DELETE box is usable.</summary>
	public bool CanTypeConfirmation => !IsRunning && !IsFinished && SelectedDatabase != null;

	/// <summary>Back it up before deleting — strongly recommended. When off, the user has to
	/// confirm once more (see DeleteAsync).</summary>
	public bool BackupFirst
	{
		get => _backupFirst;
		set { _backupFirst = value; OnPropertyChanged(); }
	}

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
			OnPropertyChanged(nameof(CanDelete));
			OnPropertyChanged(nameof(CanTypeConfirmation));
			System.Windows.Input.CommandManager.InvalidateRequerySuggested();
		}
	}

	public bool IsFinished
	{
		get => _isFinished;
		private set { _isFinished = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanTypeConfirmation)); }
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

	public string ActiveDbWarning
	{
		get => _activeDbWarning;
		private set { _activeDbWarning = value; OnPropertyChanged(); }
	}

	public double Percent
	{
		get => _percent;
		private set { _percent = value; OnPropertyChanged(); }
	}

	public bool SelectedIsActiveDatabase { get; private set; }

	/// <summary>True after the database was deleted.</summary>
	public bool DeletionSucceeded { get; private set; }

	/// <summary>
	/// Example: " DELETE " trims to "DELETE" and matches ignoring case; "deleted" fails.
	/// </summary>
	public bool CanDelete => !IsRunning && !IsFinished
		&& SelectedInstance != null
		&& SelectedDatabase != null
		&& !SelectedIsActiveDatabase
		// Must type the word — this permanently destroys data, so no one-click deletion.
		&& string.Equals(ConfirmationText?.Trim(), "delete", StringComparison.OrdinalIgnoreCase);

	public ICommand DeleteCommand { get; }
	public ICommand CloseCommand { get; }
	public event EventHandler? RequestClose;

	public void Initialize(IEnumerable<SqlInstanceRow> onlineInstances)
	{
		// The list is replaced, not merged, and Databases stays empty until an instance is chosen.
		Instances.Clear();
		foreach (var row in onlineInstances)
			Instances.Add(row);
		// No auto-selection — the user always chooses the instance.
	}

	private async Task LoadDatabasesAsync()
	{
		var generation = ++_loadGeneration;
		Databases.Clear();
		// Going through the setter also runs UpdateActiveDbState, so the previous database's
		// active flag is cleared.
		SelectedDatabase = null;
		if (SelectedInstance == null) return;

		IsLoadingDatabases = true;
		StatusMessage = $"Finding AlveTro databases on {SelectedInstance.ConnectTo}...";
		try
		{
			var names = await _migrationService.GetAlveTroDatabasesAsync(SelectedInstance.ConnectTo);
			// After the await, both the generation and a still-selected instance are rechecked
			// before touching the list.
			if (generation != _loadGeneration || SelectedInstance == null) return;
			foreach (var n in names)
				Databases.Add(n);
			StatusMessage = names.Count == 0
				? $"No AlveTro databases found on {SelectedInstance.ConnectTo}"
				: $"{names.Count} AlveTro database(s) on {SelectedInstance.ConnectTo}";
		}
		catch (Exception ex)
		{
			// The same check here stops a superseded load's error from overwriting the newer
			// status.
			if (generation != _loadGeneration || SelectedInstance == null) return;
			_logger.LogWarning(ex, "Could not list databases on {Server}", SelectedInstance.ConnectTo);
			StatusMessage = $"Could not read databases on {SelectedInstance.ConnectTo}: {ex.Message}";
		}
		finally
		{
			IsLoadingDatabases = false;
		}
	}

	/// <summary>If the selected database is the currently-connected AlveTro database, flag
	/// it — it can't be deleted until another database is the active one.</summary>
	private void UpdateActiveDbState()
	{
		// Reset first so a flag from the previous selection never carries over.
		SelectedIsActiveDatabase = false;
		ActiveDbWarning = string.Empty;
		if (SelectedDatabase == null || SelectedInstance == null)
		{
			// Even on the early return, bindings learn that the flag was cleared.
			OnPropertyChanged(nameof(SelectedIsActiveDatabase));
			return;
		}
		try
		{
			var activeDb = _dbConnections.GetActiveMM3DatabaseName();
			var activeServer = _dbConnections.GetActiveMM3ServerName();
			// Name and server must both match; the same database name on another instance can
			// still be deleted.
			if (activeDb != null
				&& activeDb.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase)
				&& ServerNamesMatch(activeServer, SelectedInstance.ConnectTo))
			{
				SelectedIsActiveDatabase = true;
				MessageBox.Show(
					$"'{SelectedDatabase}' is AlveTro's ACTIVE database and cannot be deleted.\n\n" +
					"Switch to another database first (File > Manage Database Connections), then try again.",
					"Delete Database", MessageBoxButton.OK, MessageBoxImage.Information);
				// On a delay so the dropdown can close first.
				System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
					new Func<string?>(() => SelectedDatabase = null));
			}
		}
		catch { /* can't determine – leave it enabled */ }
		// These notices run whether or not the active check succeeded or threw.
		OnPropertyChanged(nameof(SelectedIsActiveDatabase));
		OnPropertyChanged(nameof(CanDelete));
		OnPropertyChanged(nameof(CanTypeConfirmation));
		System.Windows.Input.CommandManager.InvalidateRequerySuggested();
	}

	private static bool ServerNamesMatch(string? a, string? b)
	{
		// Local spellings collapse to "."; e.g. on machine PC1, "PC1\SQLEXPRESS" and
		// "localhost\SQLEXPRESS" both become ".\SQLEXPRESS".
		string Normalize(string s) => s
			.Replace("(local)", ".", StringComparison.OrdinalIgnoreCase)
			.Replace("localhost", ".", StringComparison.OrdinalIgnoreCase)
			.Replace(Environment.MachineName, ".", StringComparison.OrdinalIgnoreCase);
		// A null on either side counts as no match.
		return a != null && b != null && Normalize(a).Equals(Normalize(b), StringComparison.OrdinalIgnoreCase);
	}

	private async Task DeleteAsync()
	{
		// CanDelete is rechecked here in case state changed after the button was last evaluated.
		if (SelectedInstance == null || SelectedDatabase == null || !CanDelete) return;
		// Captured before any await so logging and the connection-list update use the values sent
		// to the service.
		var server = SelectedInstance.ConnectTo;
		var db = SelectedDatabase;

		// Extra gate when taking no backup: permanent loss, so say exactly that — second step
		// after the type-DELETE box, so nobody can get here by accident.
		if (!BackupFirst && MessageBox.Show(
				$"You chose NOT to back up '{db}' first.\n\nWithout a backup, this database CANNOT be " +
				"restored after deletion — the data is permanently gone.\n\nDelete it anyway?",
				"Delete Without Backup", MessageBoxButton.YesNo,
				MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
			return;

		// IsRunning disables Delete, Close and the confirmation box for the duration.
		IsRunning = true;
		Percent = 0;
		try
		{
			// Progress<T> created here on the UI thread posts its callbacks back to it, so the
			// bound properties update safely from the service.
			var progress = new Progress<string>(s => StatusMessage = s);
			var pct = new Progress<double>(p => Percent = p);
			var result = await _migrationService.DeleteDatabaseAsync(server, db, BackupFirst, progress, pct);

			ResultIsSuccess = result.Success;
			if (result.Success)
			{
				DeletionSucceeded = true;
				// Drop it from the connection list so it isn't offered again.
				_dbConnections.DeleteDatabase(server, db);
				ResultMessage = $"{db} was deleted from {server}." +
					(result.BackupFilePath != null ? $" A backup was kept at {result.BackupFilePath}." : " No backup was taken.");
				StatusMessage = "Finished";
			}
			else
			{
				// Falls back to a generic text when the service gives no error message.
				ResultMessage = result.ErrorMessage ?? "Delete failed.";
				StatusMessage = "Failed";
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Delete database failed: {Db} on {Server}", db, server);
			ResultIsSuccess = false;
			ResultMessage = ex.Message;
			StatusMessage = "Failed";
		}
		finally
		{
			// Runs on success, failure and exception alike: IsFinished stays true, so CanDelete
			// remains false and this model allows no second attempt; Percent is forced to 100 even
			// on failure.
			IsRunning = false;
			IsFinished = true;
			Percent = 100;
		}
	}

	/// <summary>
	/// CallerMemberName supplies the calling property's name when none is passed.
	/// </summary>
	private void OnPropertyChanged([CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
