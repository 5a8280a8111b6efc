/*
 * Reads the About settings rows that belong to the machine recorded on the LastRun row and wraps
 * them in a DatabaseAboutSettings. One SQL batch creates the About table if it is missing, then
 * selects the rows, so the first read also sets up the table. Each public method builds on the one
 * below it, and every level catches, logs and returns null. As a result, a failed query, an empty
 * table and a bad row all look the same to callers.
 */
using AlveTro.Common.Models.DapperModels;
using AlveTro.Data;
using AlveTro.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Provides access to application <see cref="About"/> settings stored in the database.
/// </summary>
/// <remarks>
/// Expected table definition:
/// <code>
/// CREATE TABLE [dbo].[About](
///     [Setting] [nvarchar](200) NOT NULL,
///     [Value] [nvarchar](max) NOT NULL,
///     [ComputerName] [nvarchar](255) NULL
/// );
/// </code>
/// </remarks>
public class AboutSettingsService : IAboutSettingsService
{
    #region Fields

    private readonly DatabaseService databaseService;
    private readonly ILogger<AboutSettingsService> logger;

    #endregion

    #region Constructors

    public AboutSettingsService(ILogger<AboutSettingsService> logger, DatabaseService databaseService)
    {
        this.logger = logger;
        this.databaseService = databaseService;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns null both when GetSettingsList failed, giving null, and when it found no rows,
    /// giving an empty list; any exception from the DatabaseAboutSettings constructor is also
    /// logged and turned into null.
    /// </summary>
    public DatabaseAboutSettings? ActiveDatabaseSettings()
    {
        try
        {
            var settingsList = GetSettingsList();

            if (settingsList != null && settingsList.Count > 0)
            {
                var aboutSettings = new DatabaseAboutSettings(settingsList);

                return aboutSettings;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }

        return null;
    }

    public string? SettingsDescriptionPipeLine()
    {
        try
        {
            var databaseAboutSettings = ActiveDatabaseSettings();

            if (databaseAboutSettings != null)
                return databaseAboutSettings.SettingsDescriptionPipeLine;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }

        return null;
    }

    private List<About>? GetSettingsList()
    {
        try
        {
            // The batch runs with a null parameter object because it reads its filter value from
            // the table itself.
            var results = databaseService.Query<About>(LoadAboutSettingsSQL, null, 600, false);

            // A null result becomes an empty list, so null from this method means only that the
            // query threw.
            return [.. results ?? []];
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }

        return null;
    }

    #endregion

    #region Private Methods

    private string LoadAboutSettingsSQL
    {
        get
        {
            // With no LastRun row @PCName stays NULL, and under the default
            // CONCAT_NULL_YIELDS_NULL the LIKE pattern is NULL, so no rows come back. The name is
            // matched as a substring, so "POS1" also picks up rows for "POS12".
            return @"
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[About]') AND type in (N'U'))
CREATE TABLE [dbo].[About](
	[Setting] [nvarchar](200) NOT NULL,
	[Value] [nvarchar](max) NOT NULL,
	[ComputerName] [nvarchar](255) NULL,
 CONSTRAINT [PK_About] PRIMARY KEY CLUSTERED 
(
	[Setting] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]

DECLARE @PCName nvarchar(255)
DECLARE @sql nvarchar(255) 
      
SELECT @PCName = ComputerName FROM About WHERE Setting = 'LastRun' 
SET @sql = N'SELECT * FROM About WHERE ComputerName Like ''%'' + @PCName + ''%'''   
EXECUTE sp_executesql  @sql, N'@PCName nvarchar(255)', @PCName = @PCName;
";
        }
    }

    #endregion
}
