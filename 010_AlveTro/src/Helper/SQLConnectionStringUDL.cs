/*
 * Lets a user build a SQL Server connection string interactively. The constructor creates an empty
 * .udl file in the temp folder. GetConnectionString opens that file through the shell, waits for
 * the launched process to exit and reads back the file's last line. It then drops PROVIDER
 * sections, forces MultipleActiveResultSets on and normalises the text through
 * SqlConnectionStringBuilder. Each step is appended to a timestamped log exposed by Log, and
 * Dispose removes the temp file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;


using Microsoft.Data.SqlClient;

using File = System.IO.File;

namespace AlveTro.Helper;

public class SQLConnectionStringUDL : IDisposable
{
    #region Fields

    /// <summary>
    /// The .udl extension is what lets the shell open the file with whatever handler is registered
    /// for that type.
    /// </summary>
    private readonly string temporaryUDLfilename;
    /// <summary>
    /// Only ever appended to, through AddToLog and the constructor, and read back through Log.
    /// </summary>
    private readonly StringBuilder log = new StringBuilder();

    #endregion Fields

    #region Constructors

    public SQLConnectionStringUDL()
    {
        temporaryUDLfilename = Path.GetTempFileName().Replace(".tmp", ".udl");
        log.AppendLine($"SQLConnectionStringUDL Instance Created {DateTime.Now.ToShortTimeString()}");
        AddToLog("Temp Filename is: " + temporaryUDLfilename);

        // Clears any leftover file at this path so the launched editor starts from an empty file.
        DeleteTempFile();
        File.WriteAllText(temporaryUDLfilename, string.Empty); //empty file
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Stays empty until GetConnectionString succeeds, and is reset to empty when it fails.
    /// </summary>
    public string ConnectionString { get; private set; } = string.Empty;

    /// <summary>
    /// Builds a name such as "AlveTro_2024-01-05_03-07-09PM.txt" from the catalog and the
    /// current time; spaces become underscores and apostrophes are removed. Null until
    /// GetConnectionString has succeeded.
    /// </summary>
    public string ConnectionStringFileName
    {
        get
        {
            // The catalog and the clock are read on every access, so two reads can give different
            // names, and each read adds a log line.
            if (SqlConnectionStringBuilder != null)
            {
                string FileName = string.Join("_", new List<string>
                    {
                        SqlConnectionStringBuilder.InitialCatalog
                            .Replace(" ", "_")
                            .Replace("'", string.Empty),
                        string.Format("{0}", DateTime.Now.ToString("yyyy-MM-dd_hh-mm-sstt"))
                    });
                AddToLog($"ConnectionStringFileName:\t{FileName}.txt");
                return $"{FileName}.txt";
            }
            AddToLog("ConnectionStringFileName:\tnull exception");
            return null;
        }
    }

    /// <summary>
    /// Holds the exception caught by the last failed GetConnectionString call, and stays null until
    /// a call fails.
    /// </summary>
    public Exception Exception { get; private set; }

    public string Instructions
    {
        get
        {
            // Built fresh on each read, with the override file path taken from the shared path
            // helper.
            StringBuilder instructions = new StringBuilder();
            instructions.AppendLine("\n\n");
            instructions.AppendLine("GENERAL INSTRUCTIONS for ALVETRO Connection String\n");
            instructions.AppendLine(@$"The connection string listed above can be used in the {Path.Combine(Common.Helper.PathHelper.GetCommonApplicationDataLorraBexApplicationPath(), "DatabaseConnections.json")} file to OVERRIDE the standard Database Connection Settings.  When AlveTro starts, it reads the file and loads the ""Active"": true, Database.");
            instructions.AppendLine(@"If this Database has a value in the ""ConnectionString"": ""[connection string goes here between quotes]"" section, this connection string will be used to load the database. 

There is no validation of this connection string and credentials (if used) are not encrypted.
");
            instructions.AppendLine(@"To restore the default settings, simply remove the ""ConnectionString"": """" value.");

            return instructions.ToString();
        }
    }

    public string Log
    {
        get
        {
            return log.ToString();
        }
    }

    /// <summary>
    /// Set once the edited text parses, and its presence is what lets ConnectionStringFileName
    /// return a name.
    /// </summary>
    public SqlConnectionStringBuilder? SqlConnectionStringBuilder { get; private set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Only the temp file is removed, so Log and the results can still be read after disposal.
    /// </summary>
    public void Dispose()
    {
        DeleteTempFile();
    }

    public bool GetConnectionString()
    {
        try
        {
            AddToLog("Begin Executing UDL file");
            // UseShellExecute is needed to open a data file instead of an executable, and when
            // Start returns null no process is waited on.
            using (Process? process = Process.Start(new ProcessStartInfo(temporaryUDLfilename) { UseShellExecute = true }))
            {
                process?.WaitForExit();
            }

            AddToLog("Execution Completed");
            AddToLog("Reading File Text");

            // A missing file throws here, and an empty file makes the index below -1 and throws,
            // so both end in the catch and return false.
            string[] lines = File.ReadAllLines(temporaryUDLfilename);
            AddToLog($"Read {lines.Length} lines");

            // Only the last line is used as the connection string, and any earlier lines are
            // ignored.
            string connectionStringConfig = lines[lines.Length - 1];
            AddToLog($"Last Line:\t{connectionStringConfig}");

            string[] connectionStringSections = connectionStringConfig.Split(';');
            List<string> connectionStringSectionList = new List<string>();

            bool hasMultipleActiveResultSetDefined = false;

            // Example: "Provider=SQLOLEDB.1;Integrated Security=SSPI;Initial Catalog=Shop;Data
            // Source=." keeps three sections, then MultipleActiveResultSets=True is appended.
            // Matching ignores case and looks for the text anywhere in a section.
            foreach (string connectionStringSection in connectionStringSections)
            {
                if (connectionStringSection.Contains("MultipleActiveResultSets=", StringComparison.CurrentCultureIgnoreCase))
                {
                    hasMultipleActiveResultSetDefined = true;
                }

                // Provider is an OLE DB keyword that SqlConnectionStringBuilder rejects as
                // unknown, so it is left out.
                if (!connectionStringSection.Contains("PROVIDER=", StringComparison.CurrentCultureIgnoreCase))
                {
                    AddToLog($"Added Config Section:\t'{connectionStringSection}'");
                    connectionStringSectionList.Add(connectionStringSection);
                }
                else
                {
                    AddToLog($"Ignored Config Section:\t'{connectionStringSection}'");
                }
            }

            if (!hasMultipleActiveResultSetDefined)
            {
                AddToLog("Added Config Section:\t'MultipleActiveResultSets=True'");
                connectionStringSectionList.Add("MultipleActiveResultSets=True");
            }

            string connectionString = string.Join(";", connectionStringSectionList);
            AddToLog($"New Raw Connection String:\t{connectionString}");

            AddToLog($"Running through SqlConnectionStringBuilder to Verify");
            // Parsing throws on unknown keywords or bad values, which sends the method to the
            // failure path.
            SqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);

            // Covers a MultipleActiveResultSets section that was present but set to false.
            if (!SqlConnectionStringBuilder.MultipleActiveResultSets)
            {
                SqlConnectionStringBuilder.MultipleActiveResultSets = true;
            }
            // Double quotes in the builder's output become single quotes, so a value written as
            // "a;b" comes out as 'a;b'.
            ConnectionString = SqlConnectionStringBuilder.ConnectionString.Replace("\"", "'") ?? "";

            AddToLog($"Verified Connection String:\t{ConnectionString}");
            AddToLog("SUCCESS!");
            return true;
        }
        catch (Exception ex)
        {
            Exception = ex;
            AddToLog($"Exception:\t{ex.Message}");
            ConnectionString = string.Empty;
        }

        AddToLog("FAIL!");
        return false;
    }

    /// <summary>
    /// Each entry is prefixed with the short local time and a tab.
    /// </summary>
    private void AddToLog(string message)
    {
        log.AppendLine($" {DateTime.Now.ToShortTimeString()}\t{message}");
    }

    private void DeleteTempFile()
    {
        // The existence check lets both the constructor and Dispose call this when no file is
        // present.
        if (File.Exists(temporaryUDLfilename))
        {
            File.Delete(temporaryUDLfilename);
            AddToLog("Temp File " + temporaryUDLfilename + " Deleted!");
        }
    }

    #endregion Methods
}
