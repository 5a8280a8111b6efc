using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services.SingleMainTable;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Serilog;

// skipcq CS-R1003 - Suppressed as the view model is too complex to easily refactor into separate classes
namespace AlveTro.ViewModels
{
	public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
	{
		private async Task<List<ZonePricingScope>> GetZonePricingScopesAsync( List<string> mainTableNames )
		{
			var scopes = new List<ZonePricingScope>();

			foreach ( var table in mainTableNames )
			{
				// A single main table gives one scope per store key found in it, with unusable
				// keys and excluded stores dropped. Example: keys 001, 002 and 003 with 002
				// excluded give two scopes for the same table.
				if ( SingleMainTablePolicy.IsSingleMainTable( table ) )
				{
					var groupGrain = databaseService.UseStoreGrouping;
					var ignored = databaseService.StoresToExclude;
					var keys = await databaseService.QueryAsync<string>(
						EpicorFtpSingleTableSql.GrainScopeKeysSql( table, groupGrain ) ) ?? new List<string>();

					scopes.AddRange( keys
						.Where( k => EpicorFtpSingleTableSql.IsUsableStoreKey( k )
							&& !ignored.Contains( k, StringComparer.OrdinalIgnoreCase ) )
						.Select( k => new ZonePricingScope( table, k, groupGrain, SingleTable: true ) ) );
				}
				else
				{
					// Any other table is one scope named from the table itself; it is a group
					// scope only when the name starts with "StoreGroup", and the comparison is
					// case-sensitive.
					scopes.Add( new ZonePricingScope(
						table,
						databaseService.GetStoreOrGroupNameFromTableName( table ),
						IsGroup: table.StartsWith( "StoreGroup" ),
						SingleTable: false ) );
				}
			}

			return scopes;
		}

		private async Task UpdateOldMarginRuleTextAsync()
		{
			if ( applicationSettingsService.GetValue<bool>(ApplicationSettingKey.RatelineMigrationComplete ) )
			{
				return;
			}

			// Track whether we've migrated any rules
			var migrated = 0;

			// Correct logic error in RateLine Manager logic from ACTIONSETMARGIN to ACTIONLEVEL~MARGIN
			if ( await databaseService.QueryFirstOrDefaultAsync<int>(
				"SELECT COUNT(*) FROM GlobalFileConfig WHERE Section = 'STRATEGIES' AND Value LIKE '%ACTIONSETMARGIN%'" ) > 0 )
			{
				// The match pattern has no tilde but the replace text does, so a value holding
				// ACTIONSETMARGIN without a following tilde still matches and is left unchanged.
				// All three tables use the same pair of strings.
				await databaseService.ExecuteAsync( "UPDATE GlobalFileConfig SET Value = REPLACE(Value, 'ACTIONSETMARGIN~', 'ACTIONLEVEL~MARGIN') WHERE Section = 'STRATEGIES' AND Value Like '%ACTIONSETMARGIN%';", null, commandTimeout: 300 );
				await databaseService.ExecuteAsync( "UPDATE SkuExceptions SET RuleText = REPLACE(RuleText, 'ACTIONSETMARGIN~', 'ACTIONLEVEL~MARGIN') WHERE RuleText Like '%ACTIONSETMARGIN%';", null, commandTimeout: 300 );
				await databaseService.ExecuteAsync( "UPDATE CustomGroups SET RuleText = REPLACE(RuleText, 'ACTIONSETMARGIN~', 'ACTIONLEVEL~MARGIN') WHERE RuleText Like '%ACTIONSETMARGIN%';", null, commandTimeout: 300 );
				// migrated counts rule sets rewritten, not rows; it ends at 0, 1 or 2 and is only
				// used for the log line.
				migrated++;
			}

			// Removes CustomGroupSkus rows whose GroupID no longer exists in CustomGroups. It runs
			// on every pass until the migration flag is set, whether or not any rule text was
			// rewritten.
			await databaseService.ExecuteAsync( "DELETE FROM CustomGroupSkus FROM CustomGroupSkus LEFT OUTER JOIN CustomGroups ON CustomGroupSkus.GroupID = CustomGroups.GroupID WHERE(CustomGroups.GroupID IS NULL)", null, commandTimeout: 300 );

			if ( applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SoftLines )
			{
				if ( await databaseService.QueryFirstOrDefaultAsync<int>(
					"SELECT COUNT(*) FROM GlobalFileConfig WHERE Section = 'STRATEGIES' AND Value LIKE '%ACTIONLEVEL~LEVEL5ZONE%'" ) > 0 )
				{
					// Only SoftLines vendors get this rewrite; for other vendor types LEVEL5ZONE
					// rule text is left as it is.
					await databaseService.ExecuteAsync( "UPDATE GlobalFileConfig SET Value = REPLACE(Value, 'ACTIONLEVEL~LEVEL5ZONE', 'ACTIONLEVEL~LEVEL3') WHERE Section = 'STRATEGIES' AND Value LIKE '%ACTIONLEVEL~LEVEL5ZONE%';", null, commandTimeout: 300 );
					await databaseService.ExecuteAsync( "UPDATE SkuExceptions SET RuleText = REPLACE(RuleText, 'ACTIONLEVEL~LEVEL5ZONE', 'ACTIONLEVEL~LEVEL3') WHERE RuleText LIKE '%ACTIONLEVEL~LEVEL5ZONE%';", null, commandTimeout: 300 );
					await databaseService.ExecuteAsync( "UPDATE CustomGroups SET RuleText = REPLACE(RuleText, 'ACTIONLEVEL~LEVEL5ZONE', 'ACTIONLEVEL~LEVEL3') WHERE RuleText LIKE '%ACTIONLEVEL~LEVEL5ZONE%';", null, commandTimeout: 300 );
					migrated++;
				}
			}

			// The flag is set even when no rule matched, so on later starts every step above is
			// skipped, including the orphan CustomGroupSkus delete; clearing the setting makes
			// them all run again.
			await applicationSettingsService.SetValueAsync( ApplicationSettingKey.RatelineMigrationComplete, true );

			if ( migrated > 0 )
			{
				logger.LogInformation("Legacy strategy rule migration completed ({Count} rule sets migrated)", migrated);
			}
		}

		private async Task UpdateStoreGrouping()
		{
			if ( databaseService.UseMySqlImportManager )
				return;

			// Point-of-sale systems that don't carry an Epicor store-group column
			// have nothing to join against. Their store-grouping concept is handled by their own
			// vendor-logic UPDATEs in the pre/post sync lifecycle hooks
			if ( applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.AURORA )
				return;

			// The tall table is populated by EpicorFtpSync.InjectGrainScopesAsync during
			// sync (join to StoreMaster only when UseStoreGrouping, so the tall StoreGroup
			// column is already correct). Like this method's own existing `return` guards,
			// skip here too — reaching the wide-table site loop right after the tall inject
			// would crash it (those source tables are absent, and the create step
			// recreates the drained pack tables).

			// Branch, don't inject — in SMT mode the injector already ran for
			// the enabled state. Merely SHOWING the section must stay non-destructive: the user
			// may cancel out, and re-enable re-injects. EpicorFtpSync.InjectGrainScopesAsync
			// stays for any other caller (on-demand patch/sync) that reaches here disabled.
			if ( databaseService.UseSingleMainTable )
				return;

			
			try
			{
				var useStoreGroup = UseStoreGrouping || databaseService.UseStoreManagerInfo;

				if ( !useStoreGroup ) return;
			
				await databaseService.ExecuteAsync(MeltaNex.CreateStoreGroupsTableScript());
				await databaseService.ExecuteAsync(MeltaNex.CreateStoreGroupDetailsTable());

				var storeGroups = (await databaseService.FindAsync<StoreGroup>()).ToList();
				var storeGroupDetails = (await databaseService.FindAsync<StoreGroupDetail>()).ToList();

				// This check can never return: useStoreGroup is already known true after the guard
				// above, so the group and detail tables are always read and every store is
				// rewritten.
				if ( !useStoreGroup && storeGroups.Count == 0 && storeGroupDetails.Count == 0 )
					return;
			
				var none = new StoreGroup()
				{
					CreateDate = DateTime.Now,
					GroupName = "NONE",
					ID = 0
				};
				var stores = applicationSettingsService.StoreNumberList;
				foreach ( var store in stores )
				{
					try
					{
						ShowSplashScreen();
						LogSplashScreenToLogType = LogFileType.None;
						if ( !useStoreGroup )
						{
							SetSplashScreenState( $"Removing Store Grouping from Store {store}.  [{stores.IndexOf( store )+1} of {stores.Count}]" );
						}
						else
						{
							SetSplashScreenState( $"Setting Store Grouping for Store {store}.  [{stores.IndexOf( store )+1} of {stores.Count}]" );
						}
						SetSplashScreenProgress(stores.IndexOf( store )+1, stores.Count);
						var targetTableName = "mainTable";

						// Pack-spanning settings tables — one
						// UPDATE per pack variant of the selected base name. Both the
						// unified-mainTable update and the POS-table update iterate
						var targetSkuMasterTableNames = await GetMainTableNamesAsync( store, true );
						foreach ( var targetSkuMasterTableName in targetSkuMasterTableNames )
						{
						var sqlUpdate = string.Empty;
						var sqlPosTable = string.Empty;
						// Stores with no detail row, or whose detail points to a missing group,
						// fall through to "NONE", so a store taken out of a group is reset.
						var groupName = none.GroupName;

						if ( useStoreGroup )
						{
							var storeGroupDetail = storeGroupDetails.Where( x => x.StoreNumber == store ).FirstOrDefault();
							if ( storeGroupDetail != null )
							{
								var storeGroup = storeGroups.Where( x => x.ID == storeGroupDetail.StoreGroups_ID ).FirstOrDefault();
								if ( storeGroup != null )
								{
									groupName = storeGroup.GroupName;
									sqlUpdate = $"UPDATE {targetTableName} SET StoreGroup = @GroupName WHERE StoreNumber=@StoreNumber";

									// This UPDATE has no WHERE clause, so the whole pack table
									// gets the group of the store being processed.
									sqlPosTable = $"UPDATE {targetSkuMasterTableName} SET StoreGroup = @GroupName";
								}
							}
						}

						if ( string.IsNullOrEmpty( sqlUpdate ) )
						{
							sqlUpdate = $"UPDATE {targetTableName} SET StoreGroup = @GroupName WHERE StoreNumber=@StoreNumber";
						}

						if ( string.IsNullOrEmpty( sqlPosTable ) )
						{
							sqlPosTable = $"UPDATE {targetSkuMasterTableName} SET StoreGroup = @GroupName";
						}
						var sqlParameters = new { GroupName = groupName, StoreNumber = store };
						// The choice between the two update paths uses the current StoreNumber
						// setting, not the store in this loop, so every store takes the same path.
						if ( applicationSettingsService.PointOfSaleSystem.UsePOSMainTable( applicationSettingsService.StoreNumber ) )
						{
							// In POS-main-table mode only the per-pack table is updated; mainTable
							// keeps its old StoreGroup.
							await databaseService.ExecuteAsync( sqlPosTable, sqlParameters );
						}
						else
						{
							await databaseService.ExecuteAsync( sqlUpdate, sqlParameters );
							await databaseService.ExecuteAsync( sqlPosTable, sqlParameters );
						}
						} // foreach targetSkuMasterTableName
					}
					catch ( Exception ex )
					{
						// A failure for one store is logged and the loop moves on to the next
						// store.
						logger.LogError(ex, ex.Message);
					}
				}
			}
			catch ( Exception ex )
			{
				logger.LogError(ex, ex.Message);
			}

			// The post-update step is added even when the work above failed and was only logged.
			PostUpdateProcessingStep( new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.SettingStoreGrouping, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add ) );
			LogSplashScreenToLogType = LogFileType.None;
		}

		private async Task ValidateSkuExceptionDescriptionsAsync()
		{
			try
			{
				var lastDateChanged = (await applicationSettingsService.GetValueAsync<DateTime>( ApplicationSettingKey.DescriptionUpdateCheckOvernight )).Date;

				// Runs at most once per calendar day, using local time.
				if ( lastDateChanged == DateTime.Now.Date )
				{
					return;
				}

				// The date is stored before the work runs, so a run that fails or is cut short is
				// not tried again until the next day.
				await applicationSettingsService.SetValueAsync(ApplicationSettingKey.DescriptionUpdateCheckOvernight, DateTime.Now.Date.ToString() );
				
				// Adds the Description column only when SkuExceptions exists and lacks it, so the
				// step can be repeated safely.
				await databaseService.ExecuteAsync("IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SkuExceptions]') AND type = N'U') AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[SkuExceptions]') AND name = 'Description') ALTER TABLE SkuExceptions ADD Description NVARCHAR(100) NULL");

				string skuZeroDescriptionSQL = "SELECT COUNT(*) FROM [SkuExceptions] WHERE Description IS NULL OR Description = ''";
				var skusNeedingUpdate = ( databaseService.Query<int>(skuZeroDescriptionSQL) ?? new List<int>() ).FirstOrDefault();

				var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

				if ( skusNeedingUpdate > 0 )
				{
					SetSplashScreenState("Updating Sku Exception Descriptions");
					var numberOfTablesTried = 0;

					// skusNeedingUpdate is never read again inside the loop, so every table is
					// tried; after the first pass the sweep below has filled every NULL, and later
					// tables can only reach rows whose Description is empty.
					while ( skusNeedingUpdate > 0 && numberOfTablesTried < mainTableNamesToSearch.Count )
					{
						try
						{
							SetSplashScreenProgress(numberOfTablesTried + 1, mainTableNamesToSearch.Count);
							var sql = MeltaNex.UpdateSkuExceptionsDescriptions( mainTableNamesToSearch[numberOfTablesTried] );
							await databaseService.ExecuteAsync( sql );
							// Mark remaining NULL rows as "Not in Database". Mirrors
							// the same sweep applied to CustomGroupSkus below. Stops the per-table loop
							// from spinning forever on orphan SKUs (originals deleted from POS, or built
							// before the Description persistence fix). User can clean these up via
							// the SKU Manager's Bulk Delete
							await databaseService.ExecuteAsync( "UPDATE SkuExceptions SET Description = N'Not in Database' WHERE Description IS NULL" );
						}
						catch ( Exception ex )
						{
							// ignore - one of the SKU records is causing some sort of SQL error
						}

						numberOfTablesTried++;
					}
				}

				string groupSkuZeroDescriptionSQL = "SELECT COUNT(*) FROM [CustomGroupSkus] WHERE Description IS NULL OR Description = ''";
				var groupSkusNeedingUpdate = ( databaseService.Query<int>( groupSkuZeroDescriptionSQL ) ?? new List<int>() ).FirstOrDefault();

				if ( groupSkusNeedingUpdate > 0 )
				{
					SetSplashScreenState("Updating Custom Group Sku Descriptions");
					var numberOfTablesTried = 0;

					while ( groupSkusNeedingUpdate > 0 && numberOfTablesTried < mainTableNamesToSearch.Count )
					{
						try
						{
							SetSplashScreenProgress(numberOfTablesTried + 1, mainTableNamesToSearch.Count);
							var sql = MeltaNex.UpdateCustomGroupSkuDescriptions( mainTableNamesToSearch[numberOfTablesTried] );
							await databaseService.ExecuteAsync( sql );
							// Rows still NULL after a table is tried become "Not in Database", in
							// the same way as for SkuExceptions.
							await databaseService.ExecuteAsync( "UPDATE CustomGroupSkus SET Description = N'Not in Database' WHERE Description IS NULL" );
						}
						catch ( Exception ex )
						{
							// ignore - one of the SKU records is causing some sort of SQL error
						}

						numberOfTablesTried++;
					}
				}
			}
			catch ( Exception ex )
			{
				// ignore any errors - not critical
			}
		}

		private async Task VendorResetExecute( bool promptToSyncNow = true )
		{
			// Use the selected vendor's name instead of hardcoding
			// "Epicor" so Jewelry Suite users see "Reset Jewelry Suite Data?"
			string vendorName = applicationSettingsService.PrimaryVendorName;
			string deleteWarning = $"This will delete all {vendorName} vendor data, cloud sync data, and clear the main table.\n\n" +
				$"You will need to re-sync your vendor data after this reset.\n\n" +
				$"For more information, visit:\nhttps://www.support-site.example/documents/database/resetting-data\n\n" +
				$"Are you sure you want to continue?";
			var question = MessageBoxService.ShowMessage( deleteWarning, $"Reset {vendorName} Data?", MessageButton.YesNo, MessageIcon.Warning );

			// Anything but Yes cancels before any setting or data is changed.
			if ( question != MessageResult.Yes )
			{
				return;
			}

			var datareset = false;

			ShowSplashScreen();
			try
			{
				SetSplashScreenState( $"Resetting {vendorName} Data" );

				// The reset date is written before the reset runs, so it is recorded even when the
				// reset then fails.
				applicationSettingsService.SetValue(ApplicationSettingKey.VendorDataResetDateKey, DateTime.Now.ToShortDateString());

				// Eligible-pack guard + tall-store marker preservation
				// now live inside the reset procedure (dbo.UDP_ResetVendorData) — an
				// out-of-sync app could otherwise reset a table it was never built for.
				await databaseService.ExecuteAsync( MeltaNex.ResetVendorDataSql());

				SetSplashScreenState( $"{vendorName} Data Reset!" );
				// Blocks the UI thread for one second so the success message can be seen before
				// the splash screen closes.
				System.Threading.Thread.Sleep( 1000 );
				HideSplashScreen();

				datareset = true;
			}
			catch ( Exception ex )
			{
				logger.LogError(ex, "Error resetting vendor data for {Vendor}", vendorName);
				HideSplashScreen();
			}

			// Only offered after a successful reset, and only when the caller asked for the
			// prompt.
			if ( datareset && promptToSyncNow )
			{
				string syncPrompt = $"{vendorName} data has been reset successfully.\n\n" +
					$"The main table is now empty and no data will be displayed until " +
					$"vendor data is synced from the cloud.\n\n" +
					$"Would you like to sync {vendorName} data now?";
				var syncQuestion = MessageBoxService.ShowMessage( syncPrompt,
					$"Sync {vendorName} Data Now?", MessageButton.YesNo, MessageIcon.Question );

				if ( syncQuestion == MessageResult.Yes )
				{
					await UpdateVendorDataButton();
				}
			}
		}
	}
}
