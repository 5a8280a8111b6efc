/*
 * Runs ad-hoc or canned MySQL queries for a DevExpress POCO view and exposes the rows for display,
 * clipboard copy and Excel export. RunScript or the bound commands call ExecuteQuery. ExecuteQuery
 * opens a connection from the factory using the configured connection string, rewrites any
 * trailing LIMIT to match SelectedLimitIndex, and stores Dapper's dynamic rows in SqlResults.
 * Status and IsError report the outcome to the view, and the Can* methods enable commands based on
 * whether SQL text or results exist.
 */
namespace AlveTro.ViewModels;

using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Services;
using AlveTro.Services;

/// <summary>
/// One entry of the row-limit picker; Value is the row cap, and 0 means no LIMIT clause.
/// </summary>
public class LimitItem
{
    public int Value { get; set; }
    public string Text { get; set; } = string.Empty;
}

[POCOViewModel]
public class MySqlScriptsManagerViewModel : ViewModelBase, IDocumentContent
{
    private readonly IMySqlConnectionDetail mySqlConnectionDetail;
    private readonly IMySqlConnectionFactory connectionFactory;

    /// <summary>
    /// Names accepted by RunScript, each mapped to one of the private SQL texts below.
    /// </summary>
    public const string ScriptInStoreOrdinals = "IN store ordinals";
    public const string ScriptInxStoreOrdinals = "INX store ordinals";
    public const string ScriptStoreColumnCharset = "Store column charset";
    public const string ScriptConnectionInfo = "Connection info";

    /// <summary>
    /// Groups IN rows by in_store and shows each value's hex bytes and its ordinal both as stored
    /// and after conversion to latin1, largest groups first.
    /// </summary>
    private const string SqlInStoreOrdinals =
        """
        SELECT in_store,
               HEX(in_store)                       AS bytes_hex,
               ORD(in_store)                       AS ord_now,
               ORD(CONVERT(in_store USING latin1)) AS ord_latin1,
               COUNT(*)                            AS skus
        FROM `IN`
        GROUP BY in_store
        ORDER BY skus DESC
        """;

    /// <summary>
    /// Same breakdown as the IN query, applied to INX.inx_store.
    /// </summary>
    private const string SqlInxStoreOrdinals =
        """
        SELECT inx_store,
               HEX(inx_store)                       AS bytes_hex,
               ORD(inx_store)                        AS ord_now,
               ORD(CONVERT(inx_store USING latin1)) AS ord_latin1,
               COUNT(*)                             AS rows_count
        FROM `INX`
        GROUP BY inx_store
        ORDER BY rows_count DESC
        """;

    /// <summary>
    /// Reads the character set and collation of every in_store or inx_store column in the current
    /// database.
    /// </summary>
    private const string SqlStoreColumnCharset =
        """
        SELECT TABLE_NAME, COLUMN_NAME, CHARACTER_SET_NAME, COLLATION_NAME, DATA_TYPE
        FROM information_schema.COLUMNS
        WHERE TABLE_SCHEMA = DATABASE()
          AND COLUMN_NAME IN ('in_store','inx_store')
        ORDER BY TABLE_NAME
        """;

    private const string SqlConnectionInfo =
        """
        SELECT VERSION()                AS mysql_version,
               DATABASE()               AS current_db,
               @@character_set_database AS db_charset,
               @@collation_database     AS db_collation
        """;

    public MySqlScriptsManagerViewModel(IMySqlConnectionDetail mySqlConnectionDetail, IMySqlConnectionFactory connectionFactory)
    {
        this.mySqlConnectionDetail = mySqlConnectionDetail;
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Index into LimitItems, not a row count; ExecuteQuery maps it to a LIMIT clause, so the
    /// default 2 gives LIMIT 100.
    /// </summary>
    public virtual int SelectedLimitIndex { get; set; } = 2;

    public virtual string Sql { get; set; } = string.Empty;

    public virtual string Status { get; set; } = string.Empty;

    public IDocumentOwner? DocumentOwner { get; set; }
    public virtual bool IsError { get; set; }

    public virtual bool IsWaitIndicatorVisible { get; set; }

    /// <summary>
    /// A new list is built on every read, and its positions must stay in step with the switch in
    /// ExecuteQuery, which matches on index rather than on Value.
    /// </summary>
    public virtual List<LimitItem> LimitItems =>
    [
        new LimitItem { Value = 0, Text = "Don't Limit" },
        new LimitItem { Value = 10, Text = "Limit to 10 Items" },
        new LimitItem { Value = 100, Text = "Limit to 100 Items" },
        new LimitItem { Value = 500, Text = "Limit to 500 Items" },
        new LimitItem { Value = 1000, Text = "Limit to 1,000 Items" },
        new LimitItem { Value = 10000, Text = "Limit to 10,000 Items" }
    ];

    public virtual List<object>? SqlResults { get; set; }

    public object Title => "MySql Scripts Manager";

    public bool CanExecuteQuery()
    {
        return !string.IsNullOrEmpty(Sql);
    }

    /// <summary>
    /// Reset is offered while there is either SQL text or a result set to clear.
    /// </summary>
    public bool CanReset()
    {
        return SqlResults != null || !string.IsNullOrEmpty(Sql);
    }

    public void Close()
    {
        DocumentOwner.Close(this, true);
    }

    public bool CanExportToExcel()
    {
        return SqlResults != null && SqlResults.Count > 0;
    }

    /// <summary>
    /// The DevExpress POCO proxy overrides these virtual getters to return services from the view's
    /// service container.
    /// </summary>
    protected virtual ISaveFileDialogService SaveFileDialogService => null!;
    protected virtual IExportService ExportService => null!;
    protected virtual IMessageBoxService MessageBoxService => null!;

    public void ExportToExcel()
    {
        SaveFileDialogService.DefaultExt = "xlsx";
        SaveFileDialogService.Filter = "Excel|*.xlsx";
        SaveFileDialogService.DefaultFileName = "MySqlResult.xlsx";

        // Nothing is exported if the dialog is cancelled; after an export the user may open the
        // file with its associated application through the shell.
        if (SaveFileDialogService.ShowDialog())
        {
            var fileName = SaveFileDialogService.GetFullFileName();
            ExportService.ExportTo(ExportType.XLSX, fileName);
            var messageResult = MessageBoxService.ShowMessage("Would you like to open the file?", "Export finished", MessageButton.YesNo);

            if (messageResult == MessageResult.Yes)
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// An unknown name leaves Sql unchanged and reruns it; every script runs unlimited because the
    /// limit index is set to 0 first.
    /// </summary>
    public void RunScript(string scriptName)
    {
        Sql = scriptName switch
        {
            ScriptInStoreOrdinals => SqlInStoreOrdinals,
            ScriptInxStoreOrdinals => SqlInxStoreOrdinals,
            ScriptStoreColumnCharset => SqlStoreColumnCharset,
            ScriptConnectionInfo => SqlConnectionInfo,
            _ => Sql
        };
        SelectedLimitIndex = 0;
        ExecuteQuery();
    }

    public bool CanCopyResultsToClipboard()
    {
        return SqlResults != null && SqlResults.Count > 0;
    }

    public void CopyResultsToClipboard()
    {
        if (SqlResults == null) return;

        // Dapper's dynamic rows implement IDictionary<string, object>, so the first row's keys
        // become the tab-separated header and fix the column order for every row; null values
        // become empty cells.
        var rows = SqlResults.Cast<IDictionary<string, object>>().ToList();
        var keys = rows[0].Keys.ToList();
        var sb = new StringBuilder();
        sb.AppendLine(string.Join('\t', keys));
        foreach (var row in rows)
            sb.AppendLine(string.Join('\t', keys.Select(c => row[c]?.ToString() ?? string.Empty)));

        Status = ClipboardHelper.TrySetText(sb.ToString())
            ? $"Copied {rows.Count} rows to clipboard"
            : "Could not copy — the clipboard is in use by another application.";
    }

    public void ExecuteQuery()
    {
        // Results are cleared before running, so after a failure SqlResults stays null and the
        // export and copy commands stay disabled.
        IsWaitIndicatorVisible = true;

        ClearResults();

        IsError = false;

        try
        {
            Status = "Running Query";
            using (var sqlConnection = connectionFactory.CreateConnection(mySqlConnectionDetail.MySqlConnectionString))
            {
                // Every semicolon is removed, so a trailing one cannot sit between the query and
                // the appended LIMIT clause.
                var sqlText = this.Sql.Replace(";", string.Empty);

                // A trailing LIMIT clause in any case is dropped so the selected limit replaces
                // any typed one; identifiers or strings containing LIMIT are left alone.
                sqlText = Regex.Replace(sqlText, @"\s+LIMIT\s+\d+(\s*,\s*\d+|\s+OFFSET\s+\d+)?\s*$", string.Empty, RegexOptions.IgnoreCase).Trim();

                // Example: "SELECT * FROM t LIMIT 5, 10" with index 1 becomes "SELECT * FROM t"
                // and then "SELECT * FROM t LIMIT 10"; an index outside 0 to 5 adds no clause.
                switch (SelectedLimitIndex)
                {
                    case 1:
                        sqlText += " LIMIT 10";
                        break;
                    case 2:
                        sqlText += " LIMIT 100";
                        break;
                    case 3:
                        sqlText += " LIMIT 500";
                        break;
                    case 4:
                        sqlText += " LIMIT 1000";
                        break;
                    case 5:
                        sqlText += " LIMIT 10000";
                        break;
                    case 0:
                        // Don't Limit — no clause
                        break;
                }

                this.SqlResults = sqlConnection.Query<object>(sqlText).ToList();
                Status = "Query Successful";
            }
        }
        catch (Exception exception)
        {
            // Any failure, whether in connecting or in the query, ends here, with the driver's
            // message shown in Status.
            Status = exception.Message;
            IsError = true;
        }

        IsWaitIndicatorVisible = false;
    }

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    public void Reset()
    {
        ClearResults();
        Sql = string.Empty;
        IsError = false;
        Status = "Reset Completed";
    }

    private void ClearResults()
    {
        if (SqlResults != null)
        {
            SqlResults = null;
        }
    }
}
