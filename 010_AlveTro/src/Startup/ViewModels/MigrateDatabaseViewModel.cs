using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using DevExpress.Data.Extensions;
using AlveTro.Common;
using AlveTro.Common.Services;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// Drives the Move Database prompt. Lists the AlveTro databases on the chosen source
/// instance, moves the selected one to the destination instance and (optionally) removes it
/// from the source.
/// </summary>
public class MigrateDatabaseViewModel : INotifyPropertyChanged
{
	private readonly ILogger<MigrateDatabaseViewModel> _logger;
	private readonly IInstanceMigrationService _migrationService;
	private readonly AlveTro.Common.Services.IDatabaseConnectionService _dbConnections;

	private SqlInstanceRow? _selectedSource;
	private SqlInstanceRow? _selectedDestination;
	private string? _selectedDatabase;
	private bool _isLoadingDatabases;
	private bool _isRunning;
	private bool _isFinished;
	private bool _resultIsSuccess;
	private double _percent;

	public event PropertyChangedEventHandler? PropertyChanged;

	private bool _removeFromSource = true;
	private string _statusMessage = "Choose a source instance and database";
	private string _resultMessage = string.Empty;
	private string _activeDbWarning = string.Empty;

	public ObservableCollection<SqlInstanceRow> Instances { get; } = new();
	public ObservableCollection<string> Databases { get; } = new();

	public MigrateDatabaseViewModel(ILogger<MigrateDatabaseViewModel> logger,
		IInstanceMigrationService migrationService,
		AlveTro.Common.Services.IDatabaseConnectionService dbConnections)
	{
		_logger = logger;
		_migrationService = migrationService;
		_dbConnections = dbConnections;

		MigrateCommand = new AsyncRelayCommand(_ => MigrateAsync(), _ => CanMigrate);
		CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty), _ => !IsRunning);
	}

	public SqlInstanceRow? SelectedSource
	{
		get => _selectedSource;
		set
		{
			_selectedSource = value;
			OnPropertyChanged();
			OnPropertyChanged(nameof(CanMigrate));
			// Fire-and-forget reload; errors are handled inside LoadDatabasesAsync.
			_ = LoadDatabasesAsync();
		}
	}

	public SqlInstanceRow? SelectedDestination
	{
		get => _selectedDestination;
		set { _selectedDestination = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanMigrate)); }
	}

	public string? SelectedDatabase
	{
		get => _selectedDatabase;
		set { _selectedDatabase = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanMigrate)); UpdateActiveDbWarning(); }
	}

	public bool RemoveFromSource
	{
		get => _removeFromSource;
		set { _removeFromSource = value; OnPropertyChanged(); }
	}

	private bool _connectAfterMigration = true;
	/// <summary>When on, after the move AlveTro connects to the moved database. When off,
	/// the database is only added to the connection list.</summary>
	public bool ConnectAfterMigration
	{
		get => _connectAfterMigration;
		set { _connectAfterMigration = value; OnPropertyChanged(); }
	}

	/// <summary>True after a successful move.</summary>
	public bool MigrationSucceeded { get; private set; }

	/// <summary>The destination instance of the last successful move.</summary>
	public string? LastDestinationServer { get; private set; }
	/// <summary>True when the move completed AND AlveTro connected to the moved database
	/// right away.</summary>
	public bool LiveSwitched { get; private set; }

	public bool IsLoadingDatabases
	{
		get => _isLoadingDatabases;
		private set { _isLoadingDatabases = value; OnPropertyChanged(); }
	}

	public bool IsRunning
	{
		get => _isRunning;
		private set { _isRunning = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanMigrate)); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
	}

	public bool IsFinished
	{
		get => _isFinished;
		private set { _isFinished = value; OnPropertyChanged(); }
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

	/// <summary>
	/// Source and destination must differ by ConnectTo text, case ignored; aliases such as "." and
	/// "localhost" for the same server are not caught here.
	/// </summary>
	public bool CanMigrate => !IsRunning && !IsFinished
		&& SelectedSource != null
		&& SelectedDestination != null
		&& SelectedDatabase != null
		&& !SelectedSource.ConnectTo.Equals(SelectedDestination.ConnectTo, StringComparison.OrdinalIgnoreCase);

	/// <summary>If the selected database is AlveTro's currently-connected one, the move will
	/// be a copy (the original stays put) and the connection is switched to the new instance.</summary>
	public bool SelectedIsActiveDatabase { get; private set; }

	public ICommand MigrateCommand { get; }
	public ICommand CloseCommand { get; }

	/// <summary>Fired when the database screen should be closed (after a live switch, or Close).</summary>
	public event EventHandler? RequestClose;

	/// <summary>
	/// A preferred destination that matches no online instance leaves the destination empty, and
	/// the fallback then picks the first instance whose name starts with ALVETRO, if any.
	/// </summary>
	public void Initialize(IEnumerable<SqlInstanceRow> onlineInstances, string? preferredDestination)
	{
		Instances.Clear();
		foreach (var row in onlineInstances)
			Instances.Add(row);

		if (preferredDestination != null)
			SelectedDestination = Instances.FirstOrDefault(
				i => i.ConnectTo.Equals(preferredDestination, StringComparison.OrdinalIgnoreCase));
		SelectedDestination ??= Instances.FirstOrDefault(
			i => i.InstanceName.StartsWith("ALVETRO", StringComparison.OrdinalIgnoreCase));
		// No auto-selection of the source — the user always chooses it from the dropdown.
	}

	/// <summary>Fetches the AlveTro databases on the source instance. Awaited, so the
	/// busy flag spans the whole fetch.</summary>
	private async Task LoadDatabasesAsync()
	{
		Databases.Clear();
		SelectedDatabase = null;
		if (SelectedSource == null) return;

		IsLoadingDatabases = true;
		StatusMessage = $"Finding AlveTro databases on {SelectedSource.ConnectTo}...";
		try
		{
			var names = await _migrationService.GetAlveTroDatabasesAsync(SelectedSource.ConnectTo);
			foreach (var n in names)
				Databases.Add(n);
			StatusMessage = names.Count == 0
				? $"No AlveTro databases found on {SelectedSource.ConnectTo}"
				: $"{names.Count} AlveTro database(s) on {SelectedSource.ConnectTo}";
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not list databases on {Server}", SelectedSource.ConnectTo);
			StatusMessage = $"Could not read databases on {SelectedSource.ConnectTo}: {ex.Message}";
		}
		finally
		{
			IsLoadingDatabases = false;
		}
	}

	/// <summary>Flags when the selected database is the one AlveTro is connected to — the
	/// move becomes a copy and ends with a connection switch.</summary>
	private void UpdateActiveDbWarning()
	{
		// Once the active database is selected, RemoveFromSource is forced off and stays off if a
		// different database is picked later.
		SelectedIsActiveDatabase = false;
		ActiveDbWarning = string.Empty;
		if (SelectedDatabase == null || SelectedSource == null) return;
		try
		{
			var activeDb = _dbConnections.GetActiveMM3DatabaseName();
			var activeServer = _dbConnections.GetActiveMM3ServerName();
			if (activeDb != null
				&& activeDb.Equals(SelectedDatabase, StringComparison.OrdinalIgnoreCase)
				&& ServerNamesMatch(activeServer, SelectedSource.ConnectTo))
			{
				SelectedIsActiveDatabase = true;
				RemoveFromSource = false;
				ActiveDbWarning =
					"This is AlveTro's active database. It will be copied (the original " +
					"stays in place) and AlveTro will reconnect to the new instance when " +
					"the move completes.";
			}
			// CanMigrate is not re-raised here, since SelectedIsActiveDatabase does not feed it.
			OnPropertyChanged(nameof(SelectedIsActiveDatabase));
		}
		catch
		{
			// Can't determine — leave the plain move behaviour.
		}
	}

	private static bool ServerNamesMatch(string? a, string? b)
	{
		string Normalize(string s) => s
			.Replace("(local)", ".", StringComparison.OrdinalIgnoreCase)
			.Replace("localhost", ".", StringComparison.OrdinalIgnoreCase)
			.Replace(Environment.MachineName, ".", StringComparison.OrdinalIgnoreCase);
		return a != null && b != null && Normalize(a).Equals(Normalize(b), StringComparison.OrdinalIgnoreCase);
	}

	private async Task MigrateAsync()
	{
		if (SelectedSource == null || SelectedDestination == null || SelectedDatabase == null) return;
		var source = SelectedSource.ConnectTo;
		var dest = SelectedDestination.ConnectTo;
		var db = SelectedDatabase;
		// An active database can't be removed from its own source instance.
		var removeFromSource = RemoveFromSource && !SelectedIsActiveDatabase;

		IsRunning = true;
		Percent = 0;
		try
		{
			var progress = new Progress<string>(s => StatusMessage = s);
			var pct = new Progress<double>(p => Percent = p);
			var result = await _migrationService.MigrateAsync(
				source, db, dest,
				removeFromSource,
				progress, pct);

			ResultIsSuccess = result.Success;
			if (result.Success)
			{
				// Add the moved database to the connection list.
				_dbConnections.AddConnection(dest, db, "");

				// Active database (or the user asked): connect straight to the moved database.
				var wantConnect = ConnectAfterMigration || SelectedIsActiveDatabase;

				// The source entry leaves the connection list only when the service reports it
				// actually dropped the source database.
				if (result.SourceDropped) _dbConnections.DeleteDatabase(source, db);
				MigrationSucceeded = true;
				LastDestinationServer = dest;
				string switchNote = string.Empty;
				if (wantConnect)
				{
					// While AlveTro is running, switch its connection live; if that
					// fails, it connects to the moved database at the next restart.
					if (System.Windows.Application.Current.MainWindow is MainMMWindow)
					{
						StatusMessage = $"Connecting AlveTro to {db}...";
						var live = await AlveTro.Common.Services.ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
							dest, db, null, null, true, true);
						if (live.IsSuccess)
						{
							switchNote = " AlveTro is now connected to the moved database.";
							LiveSwitched = true;
						}
						else
						{
							// On a failed live switch the moved database is still made active so
							// the next restart uses it.
							_dbConnections.SetActiveConnection(dest, db);
							switchNote = " AlveTro will connect to the moved database at the next restart.";
						}
					}
					else
					{
						_dbConnections.SetActiveConnection(dest, db);
						switchNote = " The moved database is selected — connect to it from the database screen.";
					}
				}
				ResultMessage =
					$"{db} is now on {dest}." +
					(result.CompatibilityLevelSet.HasValue ? $" Compatibility level {result.CompatibilityLevelSet}." : string.Empty) +
					(result.SourceDropped ? $" The copy on {source} was removed." : $" The copy on {source} was left in place.") +
					$" Backup retained at {result.BackupFilePath}." +
					switchNote;
				StatusMessage = "Finished";
			}
			else
			{
				ResultMessage = result.ErrorMessage ?? "Migration failed.";
				StatusMessage = "Failed";
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Migration failed: {Db} {Source} -> {Dest}", db, source, dest);
			ResultIsSuccess = false;
			ResultMessage = ex.Message;
			StatusMessage = "Failed";
		}
		finally
		{
			IsRunning = false;
			// IsFinished stays true afterwards, so CanMigrate remains false: one move per opening
			// of this screen.
			IsFinished = true;
			Percent = 100;
		}

		// A live switch means AlveTro is reconnected — the screen is done, so it closes.
		if (LiveSwitched)
			RequestClose?.Invoke(this, EventArgs.Empty);
	}

	private void OnPropertyChanged([CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
