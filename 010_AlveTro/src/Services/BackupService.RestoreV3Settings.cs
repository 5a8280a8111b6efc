/*
 * Restores a version-3 backup into the database: pricing strategies, rounding schemes, cost
 * breaks, min/max strategies, minimum margins, views, field names, sort orders, store match-ups,
 * store groups and any remaining GlobalFileConfig rows. RestoreBackupDataModelV3Settings runs
 * these steps in a fixed order. Each step runs only when its collection in the backup is non-empty
 * and its flag in BackupRestoreOptions is set. Most steps delete the existing GlobalFileConfig,
 * ApplicationSettings or table rows at their scope before inserting. The static Extract helpers
 * read GlobalFileConfig rows back into typed lists, using the Section/Name/Key shapes that the
 * matching restore methods delete and write.
 */
using System.Data;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.DataImport.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services
{
	public partial class BackupService : IBackupService
	{
		/// <summary>
		/// Groups VIEWMANAGER/SELECTIONBOXVIEW rows by Key, ignoring case, so each group becomes
		/// one view. Groups keep the order in which their keys first appear, and ViewName takes the
		/// casing of the first row seen. For example, keys "Main", "MAIN" and "Alt" yield two
		/// views: "Main" with two entries and "Alt" with one.
		/// </summary>
		private static List<BackupSelectionBoxView> ExtractSelectionBoxViews(List<BackupGlobalFileConfigModel> configs) =>
			configs
				.Where(x => x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) &&
				            x.Name.Equals("SELECTIONBOXVIEW", StringComparison.OrdinalIgnoreCase))
				.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
				.Select(g => new BackupSelectionBoxView { ViewName = g.Key, Entries = g.ToList() })
				.ToList();

		/// <summary>
		/// Uses the same grouping as ExtractSelectionBoxViews, applied to VIEWMANAGER/COLUMNVIEW
		/// rows.
		/// </summary>
		private static List<BackupColumnView> ExtractColumnViews(List<BackupGlobalFileConfigModel> configs) =>
			configs
				.Where(x => x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) &&
				            x.Name.Equals("COLUMNVIEW", StringComparison.OrdinalIgnoreCase))
				.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
				.Select(g => new BackupColumnView { ViewName = g.Key, Entries = g.ToList() })
				.ToList();

		private static List<BackupCustomFieldName> ExtractCustomFieldNames(List<BackupGlobalFileConfigModel> configs)
		{
			// Only the first VIEWMANAGER/NAMEMAPPINGS row with Key USER is read, and its Value
			// holds the whole list as JSON. RestoreCustomFieldNamesAsync writes that same row.
			var nameMappings = configs
				.FirstOrDefault(x => x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) &&
				                     x.Name.Equals("NAMEMAPPINGS", StringComparison.OrdinalIgnoreCase) &&
				                     x.Key.Equals("USER", StringComparison.OrdinalIgnoreCase));
			if (nameMappings != null && !string.IsNullOrEmpty(nameMappings.Value))
			{
				try
				{
					// JSON text of "null" deserializes to null and becomes an empty list. Any
					// exception falls through to the empty list below, so this method never throws
					// on bad JSON.
					return JsonConvert.DeserializeObject<List<BackupCustomFieldName>>(nameMappings.Value) ?? [];
				}
				catch { }
			}
			return [];
		}

		/// <summary>
		/// Produces one match-up per SETTINGS/STOREMATCHUP row, with Key as the vendor store
		/// number. A null Value becomes an empty POS store number.
		/// </summary>
		private static List<BackupStoreMatchUp> ExtractStoreMatchUps(List<BackupGlobalFileConfigModel> configs) =>
			configs
				.Where(x => x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) &&
				            x.Name.Equals("STOREMATCHUP", StringComparison.OrdinalIgnoreCase))
				.Select(x => new BackupStoreMatchUp
				{
					VendorStoreNumber = x.Key,
					PosStoreNumber = x.Value ?? string.Empty
				})
				.ToList();

		private static bool IsSystemFieldView(string name) =>
			false;

		private static bool IsSystemColumnView(string name) =>
			false;

		public async Task<BackupRestoreResult> RestoreBackupDataModelV3Settings(
			BackupDataModelV3 backupModel, BackupRestoreOptions options)
		{
			var result = new BackupRestoreResult();

			try
			{
				logger.LogInformation("Starting V3 backup restore");

				// A null PricingStrategies makes the lifted comparison false, so execution goes to
				// the warning branch. At least one of the four strategy-related flags must be set.
				if (backupModel.PricingStrategies?.Count > 0 &&
				    (options.ProcessPricingStrategy ||
				     options.ProcessStrategySteps ||
				     options.ProcessCustomGroups ||
				     options.ProcessSkuLevelExceptions))
				{
					// A null name list means every strategy in the file. Names are matched
					// ignoring case, so "retail" selects a strategy named "Retail". An empty list
					// selects nothing: the three sync calls below are then skipped, but
					// RestorePricingStrategiesAsync still receives the empty list.
					var strategiesToRestore = options.SelectedStrategyNames != null
						? backupModel.PricingStrategies
							.Where(s => options.SelectedStrategyNames
								.Contains(s.Name, StringComparer.OrdinalIgnoreCase))
							.ToList()
						: backupModel.PricingStrategies;

					await RestorePricingStrategiesAsync(strategiesToRestore, options);

					if (options.ProcessStrategySteps && strategiesToRestore.Count > 0)
					{
						// Only the three sync calls receive result, so they are the only steps
						// here that can set the counts logged on success.
						await SyncStrategiesToGlobalFileConfigAsync(strategiesToRestore, result);
					}

					if (options.ProcessCustomGroups && strategiesToRestore.Count > 0)
					{
						await SyncCustomGroupsToLiveTableAsync(strategiesToRestore, result);
					}

					if (options.ProcessSkuLevelExceptions && strategiesToRestore.Count > 0)
					{
						await SyncSkuExceptionsToLiveTableAsync(strategiesToRestore, result);
					}
				}
				else
				{
					logger.LogWarning(
						"V3 restore skipped the pricing-strategy step — {StrategyCount} strategy/strategies in the file, options: strategy={Strategy} steps={Steps} groups={Groups} exceptions={Exceptions}",
						backupModel.PricingStrategies?.Count ?? 0,
						options.ProcessPricingStrategy, options.ProcessStrategySteps,
						options.ProcessCustomGroups, options.ProcessSkuLevelExceptions);
				}

				if (options.ProcessRoundingSchemes)
				{
					var roundingEntries = backupModel.GlobalFileConfigs?
						.Where(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase))
						.ToList();
					if (roundingEntries?.Count > 0)
					{
						// Every existing ROUNDING row is deleted before the backup's rounding rows
						// are written and the headers are seeded from them. When
						// ProcessRoundingSchemes is off, the ROUNDING rows are not restored by any
						// step, because the general restore below excludes them.
						await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = 'ROUNDING'", commandTimeout: 300);
						await RestoreGlobalFileConfigs(roundingEntries);
						await SeedRoundingSchemeHeadersAsync(roundingEntries);
						logger.LogInformation("Restored {Count} rounding scheme entries from GlobalFileConfig backup", roundingEntries.Count);
					}
				}

				if (backupModel.CostBreaks?.Count > 0 && options.ProcessCostBreaks)
				{
					await RestoreCostBreaksAsync(backupModel.CostBreaks);
				}

				if (backupModel.MinMaxStrategies?.Count > 0 && options.ProcessMinMaxStrategies)
				{
					await RestoreMinMaxStrategiesAsync(backupModel.MinMaxStrategies);
				}

				if (backupModel.MinimumMargins?.Count > 0 && options.ProcessMinimumMargins)
				{
					await RestoreMinimumMarginsAsync(backupModel.MinimumMargins);
				}

				if (backupModel.ApplicationSettings?.Count > 0 && options.ProcessApplicationSettings)
				{
					await RestoreApplicationSettingsAsync(backupModel.ApplicationSettings);
				}

				if (backupModel.SelectionBoxViews?.Count > 0 && options.ProcessSelectionBoxViews)
				{
					await RestoreSelectionBoxViewsAsync(backupModel.SelectionBoxViews);
				}

				if (backupModel.ColumnViews?.Count > 0 && options.ProcessColumnViews)
				{
					await RestoreColumnViewsAsync(backupModel.ColumnViews);
				}

				if (backupModel.CustomFieldNames?.Count > 0 && options.ProcessCustomFieldNames)
				{
					await RestoreCustomFieldNamesAsync(backupModel.CustomFieldNames);
				}

				if (backupModel.CustomSortOrders?.Count > 0 && options.ProcessCustomSortOrders)
				{
					await RestoreCustomSortOrdersAsync(backupModel.CustomSortOrders);
				}

				if (backupModel.StoreMatchUps?.Count > 0 && options.ProcessStoreMatchUps)
				{
					await RestoreStoreMatchUpsAsync(backupModel.StoreMatchUps);
				}

				if (backupModel.StoreGroups?.Count > 0 && options.ProcessStoreGroups)
				{
					// Both tables are emptied before rebuilding, so groups and details are
					// replaced as a whole.
					await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("StoreGroups"), commandTimeout: 300);
					await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("StoreGroupDetails"), commandTimeout: 300);
					foreach (var sg in backupModel.StoreGroups)
					{
						var storeGroup = new StoreGroup { CreateDate = sg.CreateDate, GroupName = sg.GroupName };
						// Each detail below reads storeGroup.ID after this insert, so a group must
						// be inserted before its details. A null StoreNumber on a detail is stored
						// as "0".
						await databaseService.InsertAsync(storeGroup);
						foreach (var sd in sg.BackupStoreGroupDetails)
						{
							await databaseService.InsertAsync(new StoreGroupDetail
							{
								StoreGroups_ID = storeGroup.ID,
								StoreNumber = sd.StoreNumber ?? "0"
							});
						}
					}
				}

				// Restore all remaining GlobalFileConfigs that aren't handled by specific restore methods above.
				// ROUNDING entries are handled by the rounding scheme restore above — exclude them here.
				if (backupModel.GlobalFileConfigs?.Count > 0 && options.ProcessGlobalFileConfigs)
				{
					// This runs last, after the specific steps, and writes every non-ROUNDING row
					// in the backup, including VIEWMANAGER and SETTINGS rows that earlier steps
					// may also have written.
					var remaining = backupModel.GlobalFileConfigs
						.Where(x => !x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase))
						.ToList();
					await RestoreGlobalFileConfigs(remaining);
				}

				// Success is set only after every enabled step has completed without throwing.
				result.Success = true;
				logger.LogInformation(
					"V3 backup restore completed successfully — restored {Strategies} strategy/strategies, {Steps} rule step(s), {Groups} custom group(s), {Exceptions} SKU exception(s)",
					result.StrategiesRestored, result.StepsRestored, result.CustomGroupsRestored,
					result.SkuExceptionsRestored);
				return result;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Error restoring V3 backup");
				// Any exception in any step ends the restore here and discards the counts gathered
				// so far. Steps that already finished are not undone by this method.
				return BackupRestoreResult.Failed();
			}
		}

		private async Task RestoreCostBreaksAsync(List<BackupCostBreak> costBreaks)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} cost breaks", costBreaks.Count);
			}

			// Entries with a null or empty RawGfcValue are skipped. Only the key being restored is
			// replaced, and other COSTBREAKVIEW/MODELS keys are left untouched.
			foreach (var cb in costBreaks)
			{
				if (!string.IsNullOrEmpty(cb.RawGfcValue))
				{
					// Delete + insert to avoid duplicate (Section, Name, Key) rows.
					await databaseService.ExecuteAsync(
						"DELETE FROM GlobalFileConfig WHERE Section = 'COSTBREAKVIEW' AND Name = 'MODELS' AND [Key] = @Key",
						new { Key = cb.Name },
						commandTimeout: 300);
					await databaseService.ExecuteAsync(
						"INSERT INTO GlobalFileConfig (Section, Name, [Key], Value) VALUES ('COSTBREAKVIEW', 'MODELS', @Key, @Value)",
						new { Key = cb.Name, Value = cb.RawGfcValue },
						commandTimeout: 300);
				}
			}
		}

		private async Task RestoreMinMaxStrategiesAsync(List<BackupMinMaxStrategy> strategies)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} min/max strategies", strategies.Count);
			}

			// All min/max models are cleared first, so the restored list fully replaces them.
			await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = 'MINMAXSTRATEGIES' AND Name = 'MODELS'", commandTimeout: 300);
			foreach (var s in strategies)
			{
				// The whole backup object is stored as JSON. A strategy without a Name uses its
				// Sequence as the key, so Sequence 3 gives Key "3".
				var value = JsonConvert.SerializeObject(s);
				await databaseService.InsertAsync(new GlobalFileConfig
				{
					Section = "MINMAXSTRATEGIES",
					Name = "MODELS",
					Key = s.Name ?? s.Sequence.ToString(),
					Value = value,
				});
			}
		}

		private async Task RestoreMinimumMarginsAsync(List<BackupMinimumMargin> margins)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} minimum margins", margins.Count);
			}

			// The table is emptied first, and one row is inserted per margin.
			await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("MinimumMargins"), commandTimeout: 300);
			foreach (var m in margins)
			{
				await databaseService.ExecuteAsync(
					"INSERT INTO MinimumMargins (Sku, StoreNumber, SkuMinMargin) VALUES (@Sku, @StoreNumber, @SkuMinMargin)",
					new { Sku = m.Sku, StoreNumber = m.StoreNumber, SkuMinMargin = m.SkuMinMargin },
					commandTimeout: 300);
			}
		}

		private async Task RestoreSelectionBoxViewsAsync(List<BackupSelectionBoxView> views)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} selection box views", views.Count);
			}

			foreach (var view in views)
			{
				// Only rows with this view's key are cleared before the view's entries are written
				// back. Views not present in the backup stay as they are.
				await databaseService.ExecuteAsync(
					"DELETE FROM GlobalFileConfig WHERE Section = 'VIEWMANAGER' AND Name = 'SELECTIONBOXVIEW' AND [Key] = @Key",
					new { Key = view.ViewName },
					commandTimeout: 300);
				await RestoreGlobalFileConfigs(view.Entries);
			}
		}

		private async Task RestoreColumnViewsAsync(List<BackupColumnView> views)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} column views", views.Count);
			}

			foreach (var view in views)
			{
				foreach (var entry in view.Entries)
				{
					// Each entry's exact Section/Name/Key row is deleted before the batch insert
					// below. A null Name is matched as an empty string.
					await databaseService.ExecuteAsync(
						"DELETE FROM GlobalFileConfig WHERE Section = @Section AND Name = @Name AND [Key] = @Key",
						new { Section = entry.Section, Name = entry.Name ?? string.Empty, entry.Key },
						commandTimeout: 300);
				}
				await RestoreGlobalFileConfigs(view.Entries);
			}
		}

		private async Task RestoreCustomFieldNamesAsync(List<BackupCustomFieldName> fieldNames)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} custom field names", fieldNames.Count);
			}

			// Deletes the single USER mapping row and writes a new one holding the entire list
			// serialized as one JSON value, the shape that ExtractCustomFieldNames reads.
			await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = 'VIEWMANAGER' AND Name = 'NAMEMAPPINGS' AND [Key] = 'USER'", commandTimeout: 300);
			var json = JsonConvert.SerializeObject(fieldNames);
			await databaseService.InsertAsync(new GlobalFileConfig
			{
				Section = "VIEWMANAGER",
				Name = "NAMEMAPPINGS",
				Key = "USER",
				Value = json,
			});
		}

		private async Task RestoreCustomSortOrdersAsync(List<BackupCustomSortOrder> sortOrders)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} custom sort orders", sortOrders.Count);
			}

			foreach (var so in sortOrders)
			{
				// Preset index 0 is stored under the "ActiveSortSequence" setting.
				var setting = so.PresetIndex == 0
					? "ActiveSortSequence"
					: $"PresetSortSequence{so.PresetIndex}";
				// Each preset replaces only its own setting row. PresetIndex 2, for example,
				// writes "PresetSortSequence2", and other presets are untouched.
				await databaseService.ExecuteAsync(
					"DELETE FROM ApplicationSettings WHERE Setting = @Setting",
					new { Setting = setting },
					commandTimeout: 300);
				// CreateDate and LastUpdate both receive the same local-time DateTime.Now value,
				// and the value is always typed as 'String'.
				await databaseService.ExecuteAsync(
					@"INSERT INTO ApplicationSettings (Setting, Value, ValueType, CreateDate, LastUpdate)
                  VALUES (@Setting, @Value, 'String', @Now, @Now)",
					new { Setting = setting, Value = so.JsonValue, Now = DateTime.Now },
					commandTimeout: 300);
			}
		}

		private async Task RestoreStoreMatchUpsAsync(List<BackupStoreMatchUp> matchUps)
		{
			if (logger.IsEnabled(LogLevel.Information))
			{
				logger.LogInformation("Restoring {Count} store match-ups", matchUps.Count);
			}

			// All existing match-up rows are cleared, then one row is written per match-up: the
			// vendor number goes to Key and the POS number to Value. This mirrors
			// ExtractStoreMatchUps.
			await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = 'SETTINGS' AND Name = 'STOREMATCHUP'", commandTimeout: 300);
			foreach (var mu in matchUps)
			{
				await databaseService.InsertAsync(new GlobalFileConfig
				{
					Section = "SETTINGS",
					Name = "STOREMATCHUP",
					Key = mu.VendorStoreNumber,
					Value = mu.PosStoreNumber,
				});
			}
		}
	}
}
