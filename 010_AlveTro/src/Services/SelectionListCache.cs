using AlveTro.Common.Models.EntitiesOld;
using AlveTro.DataImport.Helpers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// The cached values of the selection boxes, one list per field, kept in [dbo].[SelectionLists].
    /// </summary>
    public class SelectionListCache : ISelectionListCache
    {
        /// <summary>The placeholder row that marks a field as built with no values.</summary>
        private const string DummyItemText = "DUMMYITEMDONOTUSE";

        private const string SelectSql =
            "SELECT [SelectionListName], ISNULL([ItemText], '') as [ItemText], ISNULL([ItemValue], '') as [ItemValue], [StoreItem], [VendorItem] " +
            "FROM [dbo].[SelectionLists] WHERE [SelectionListName] = @SelectionListName;";

        private const string DeleteListSql = "DELETE FROM [dbo].[SelectionLists] WHERE [SelectionListName] = @SelectionListName;";

        private const string InsertSql =
            "INSERT INTO [dbo].[SelectionLists] ([SelectionListName], [ItemText], [ItemValue], [StoreItem], [VendorItem]) " +
            "VALUES (@SelectionListName, @ItemText, @ItemValue, @StoreItem, @VendorItem);";

        private const string DeleteDummySql =
            "DELETE FROM [dbo].[SelectionLists] WHERE [SelectionListName] = @SelectionListName AND ([ItemText] = 'DUMMYITEMDONOTUSE' or LEN(ISNULL([ItemText],'')) = 0);";

        private readonly DatabaseService databaseService;
        private readonly ILogger<SelectionListCache> logger;

        public SelectionListCache(DatabaseService databaseService, ILogger<SelectionListCache> logger)
        {
            this.databaseService = databaseService;
            this.logger = logger;
        }

        public async Task EnsureTableExistsAsync()
        {
            await databaseService.ExecuteAsync(MeltaNex.CreateSelectionListTableIfNotExist());
        }

        public async Task<List<SelectionList>> GetAsync(string fieldName)
        {
            return await databaseService.QueryAsync<SelectionList>(SelectSql, new { SelectionListName = fieldName })
                   ?? new List<SelectionList>();
        }

        /// <summary>Replaces the field's cached list with the given items in one transaction.</summary>
        public async Task<bool> SetAsync(string fieldName, List<SelectionList> items)
        {
            try
            {
                await using var connection = new SqlConnection(databaseService.ConnectionString);
                await connection.OpenAsync();
                await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

                await using (var delete = new SqlCommand(DeleteListSql, connection, transaction))
                {
                    delete.Parameters.AddWithValue("@SelectionListName", fieldName);
                    await delete.ExecuteNonQueryAsync();
                }

                foreach (var item in items)
                {
                    await using var insert = new SqlCommand(InsertSql, connection, transaction);
                    insert.Parameters.AddWithValue("@SelectionListName", fieldName);
                    insert.Parameters.AddWithValue("@ItemText", (object?)item.ItemText ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@ItemValue", (object?)item.ItemValue ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@StoreItem", item.StoreItem);
                    insert.Parameters.AddWithValue("@VendorItem", item.VendorItem);
                    await insert.ExecuteNonQueryAsync();
                }

                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not cache the selection list of {Field}", fieldName);
                return false;
            }
        }

        /// <summary>Removes the field's empty-marker and blank rows.</summary>
        public async Task<bool> DeleteDummyItemsAsync(string fieldName)
        {
            try
            {
                await databaseService.ExecuteAsync(DeleteDummySql, new { SelectionListName = fieldName });
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not remove the {Marker} rows of {Field}", DummyItemText, fieldName);
                return false;
            }
        }
    }
}
