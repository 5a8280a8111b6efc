/*
 * Describes one entry of a database menu. It is either a server or database with its
 * last-connected time and checked state, or one of three command entries built from the
 * parameterless constructor. DisplayText turns the entry into its label, giving the command flags
 * priority over the database fields. The factories wrap the constructors; Create for a server
 * always hides the server name.
 */
using System.Text;

namespace AlveTro.Common.Models;

public class DatabaseMenuItem {
    public DateTime LastConnected { get; set; }
    public string ServerName { get; set; }
    public string DatabaseName { get; set; }
    public bool IsChecked { get; set; }
    public bool ShowServerName { get; set; }
    public bool IsMoreItem { get; set; }
    public bool IsConnectExistingItem { get; set; }
    public bool IsCreateNewItem { get; set; }

    /// <summary>
    /// Command entries are checked in the order connect-existing, create-new, more. Otherwise the
    /// label is an optional server prefix, the database name, then "(Active)" when checked or the
    /// last-connected date in short format. Example: ServerName ".", DatabaseName Sales, with
    /// ShowServerName and IsChecked true, gives the machine name, a backslash and "Sales (Active)".
    /// </summary>
    public string DisplayText {
        get {
            // Return the appropriate display text for "More...", "Connect to existing database", or "Create a new database"
            if (IsConnectExistingItem) return $"Connect to existing database";
            if (IsCreateNewItem) return $"Create a new database";
            if (IsMoreItem) return $"More...";
            var returnVal = new StringBuilder();
            if (ShowServerName) {
                // "." is shown as this machine's name; other server names are shown as stored.
                var serverName = ServerName == "." ? System.Environment.MachineName : ServerName;
                returnVal.Append($"{serverName}\\");
            }
            returnVal.Append($"{DatabaseName} ");
            returnVal.Append(IsChecked ? "(Active)" : "(" + LastConnected.ToShortDateString() + ")");

            return returnVal.ToString();

        }
    }

    /// <summary>
    /// Without arguments the item is the "More..." command; the other command factories reset
    /// IsMoreItem to false.
    /// </summary>
    public DatabaseMenuItem() {
        IsMoreItem = true;  // Set this as the "More..." item
    }

    public event EventHandler<bool> OnIsCheckedChanged;

    /// <summary>
    /// Server entries leave DatabaseName empty. A checked item is stamped with the current time
    /// instead of the stored last-connected value.
    /// </summary>
    public DatabaseMenuItem(SqlServer sqlServer, bool isChecked = false, bool showServerName = false) {
        ServerName = sqlServer.ServerName;
        DatabaseName = string.Empty;
        IsChecked = isChecked;
        ShowServerName = showServerName;
        LastConnected = (isChecked) ? DateTime.Now : sqlServer.LastConnected;

        RaiseIsCheckedChangedIfNeeded();
    }

    public DatabaseMenuItem(SqlServerDatabase sqlServerDatabase, string serverName, bool isChecked = false, bool showServerName = false) {
        ServerName = serverName;
        DatabaseName = sqlServerDatabase.DatabaseName;
        IsChecked = isChecked;
        ShowServerName = showServerName;
        LastConnected = (isChecked) ? DateTime.Now : sqlServerDatabase.LastConnected;

        RaiseIsCheckedChangedIfNeeded();
    }

    private void RaiseIsCheckedChangedIfNeeded() {
        // Ensure OnIsCheckedChanged is triggered on initialization with IsChecked being true
        if (IsChecked) {
            OnIsCheckedChanged?.Invoke(this, true);
        }
    }
    public static DatabaseMenuItem Create(SqlServer sqlServer, bool isChecked = false) =>
        new(sqlServer, isChecked, showServerName: false);

    public static DatabaseMenuItem Create(SqlServerDatabase sqlServerDatabase, string serverName, bool isChecked = false, bool showServerName = false) =>
        new(sqlServerDatabase, serverName, isChecked, showServerName);

    // Static factory for "More..." item
    public static DatabaseMenuItem CreateMoreItem() =>
        new();

    public static DatabaseMenuItem CreateConnectExistingItem() =>
        new() {
            IsMoreItem = false,
            IsConnectExistingItem = true
        };

    public static DatabaseMenuItem CreateNewDatabaseItem() =>
        new() {
            IsMoreItem = false,
            IsCreateNewItem = true
        };
}
