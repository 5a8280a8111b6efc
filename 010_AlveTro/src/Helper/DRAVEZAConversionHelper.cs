/*
 * Reads a supplier conversion spreadsheet into DRAVEZAConversion objects and writes them to SQL
 * Server, with every column kept as the text read from the sheet and nothing parsed or converted
 * on the way. DropAndCreateTableSql only returns SQL text, and running it is left to the caller.
 * UploadToDatabaseAsync needs the table that SQL creates, because the procedure it builds inserts
 * into DRAVEZAConversions. LoadExcel supplies the list that UploadToDatabaseAsync sends in
 * batches.
 */
using DevExpress.Spreadsheet;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text;
using AlveTro.DataImport.Helpers;

namespace AlveTro.Helper
{
    /// <summary>
    /// Loads a supplier unit-conversion sheet into DRAVEZAConversions; the table is rebuilt from
    /// scratch on each import rather than merged.
    /// </summary>
    public class DRAVEZAConversionHelper
    {

        public static string DropAndCreateTableSql()
        {
            // Builds one batch in which the existence test on sysobjects with xtype 'U' limits the
            // drop to a user table of that name, so a first import with no table runs only the
            // CREATE.
            var query = new StringBuilder();

            query.AppendLine("IF EXISTS(SELECT * FROM sysobjects WHERE name = 'DRAVEZAConversions' and xtype = 'U') ");
			query.AppendLine("	DROP TABLE [dbo].[DRAVEZAConversions]; ");
            query.AppendLine("CREATE TABLE [dbo].[DRAVEZAConversions]( ");
            // ID is an identity column and the clustered primary key, so rows get new IDs on every
            // rebuild; all data columns are nullable nvarchar(100), matching the parameter sizes
            // of DRAVEZAConversions_Insert.
            query.AppendLine("	[ID] [int] IDENTITY NOT NULL, ");
            query.AppendLine("	[CompSKU] [nvarchar](100) NULL, ");
            query.AppendLine("	[DIBSKU] [nvarchar](100) NULL, ");
            query.AppendLine("	[MatchCode] [nvarchar](100) NULL, ");
            query.AppendLine("	[DRAVEZAMult3qty] [nvarchar](100) NULL, ");
            query.AppendLine("	[DRAVEZAMult3cost] [nvarchar](100) NULL, ");
            query.AppendLine("	[DRAVEZAMult2qty] [nvarchar](100) NULL, ");
            query.AppendLine("	[DRAVEZAMult2cost] [nvarchar](100) NULL, ");
            query.AppendLine("	[DRAVEZAMult1qty] [nvarchar](100) NULL, ");
            query.AppendLine("	[DRAVEZAMult1cost] [nvarchar](100) NULL, ");

            query.AppendLine("	CONSTRAINT [PK_DRAVEZAConversions] PRIMARY KEY CLUSTERED  ");
            query.AppendLine("( ");
            query.AppendLine("	[ID] ASC ");
            query.AppendLine(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, FILLFACTOR = 90) ON [PRIMARY] ");
            query.AppendLine(") ON [PRIMARY] ");
            return query.ToString();
        }
        public static List<DRAVEZAConversion> LoadExcel(string fileName)
        {
            List<DRAVEZAConversion> list = new List<DRAVEZAConversion>();
            using (Workbook workbook = new Workbook())
            {
                workbook.LoadDocument(fileName);
                // Only the first worksheet is read; any other sheets in the workbook are ignored.
                Worksheet worksheet = workbook.Worksheets.First();
                // DevExpress cell indexes are zero-based, so the header comes from the sheet's
                // second row and columns B to J; the same nine columns map to the same properties
                // for the data rows below.
                var header = new DRAVEZAConversion()
                {
                    CompSKU = worksheet.Cells[1, 1].Value.ToString(),
                    DIBSKU = worksheet.Cells[1, 2].Value.ToString(),
                    MatchCode = worksheet.Cells[1, 3].Value.ToString(),
                    DRAVEZAMult3qty = worksheet.Cells[1, 4].Value.ToString(),
                    DRAVEZAMult3cost = worksheet.Cells[1, 5].Value.ToString(),
                    DRAVEZAMult2qty = worksheet.Cells[1, 6].Value.ToString(),
                    DRAVEZAMult2cost = worksheet.Cells[1, 7].Value.ToString(),
                    DRAVEZAMult1qty = worksheet.Cells[1, 8].Value.ToString(),
                    DRAVEZAMult1cost = worksheet.Cells[1, 9].Value.ToString(),
                };

                // What makes a header valid is decided by DRAVEZAConversion, so a renamed column in
                // the sheet silently produces an empty import.
                if (header.IsValidHeader)
                {
                    // Data starts at index 2, the row after the header, and runs through
                    // LastUsedIndex inclusive, so the last used row is read too.
                    for(int row = 2; row <= worksheet.Rows.LastUsedIndex; row++)
                    {
                        var dbm = new DRAVEZAConversion()
                        {
                            CompSKU = worksheet.Cells[row, 1].Value.ToString(),
                            DIBSKU = worksheet.Cells[row, 2].Value.ToString(),
                            MatchCode = worksheet.Cells[row, 3].Value.ToString(),
                            DRAVEZAMult3qty = worksheet.Cells[row, 4].Value.ToString(),
                            DRAVEZAMult3cost = worksheet.Cells[row, 5].Value.ToString(),
                            DRAVEZAMult2qty = worksheet.Cells[row, 6].Value.ToString(),
                            DRAVEZAMult2cost = worksheet.Cells[row, 7].Value.ToString(),
                            DRAVEZAMult1qty = worksheet.Cells[row, 8].Value.ToString(),
                            DRAVEZAMult1cost = worksheet.Cells[row, 9].Value.ToString(),
                        };

                        // A row is kept only when both CompSKU and DIBSKU are non-empty; MatchCode
                        // and the six quantity and cost fields may be blank.
                        if(!string.IsNullOrEmpty(dbm.CompSKU) && !string.IsNullOrEmpty(dbm.DIBSKU))
                            list.Add(dbm);
                    }
                }
            }

            return list;
        }

        public static async Task<int> UploadToDatabaseAsync(
    ILogger logger,
    DatabaseService databaseService,
    List<DRAVEZAConversion> conversions)
        {
            // 1. Drop the procedure if it exists
            await databaseService.ExecuteAsync(MeltaNex.DropProcedureIfExistsSQL("DRAVEZAConversions_Insert"));

            // 2. Create the procedure
            var createSQL = "CREATE PROCEDURE DRAVEZAConversions_Insert            @CompSKU nvarchar(100), @DIBSKU nvarchar(100), @MatchCode nvarchar(100), @DRAVEZAMult3qty nvarchar(100), @DRAVEZAMult3cost nvarchar(100), @DRAVEZAMult2qty nvarchar(100), @DRAVEZAMult2cost nvarchar(100), @DRAVEZAMult1qty nvarchar(100), @DRAVEZAMult1cost nvarchar(100) AS BEGIN     INSERT INTO[dbo].[DRAVEZAConversions]         ([CompSKU],[DIBSKU],[MatchCode],[DRAVEZAMult3qty],[DRAVEZAMult3cost],[DRAVEZAMult2qty],[DRAVEZAMult2cost],[DRAVEZAMult1qty],[DRAVEZAMult1cost])    VALUES           (@CompSKU, @DIBSKU, @MatchCode, @DRAVEZAMult3qty, @DRAVEZAMult3cost, @DRAVEZAMult2qty, @DRAVEZAMult2cost, @DRAVEZAMult1qty, @DRAVEZAMult1cost) END";

            // The procedure is dropped and recreated on every call, so the definition in createSQL
            // is the one that runs even if an older one existed.
            await databaseService.ExecuteAsync(createSQL); // Always runs

            // 3. Upload records in batches of 250
            var batch = new List<object>();
            int completedCount = 0;

            foreach (var conversion in conversions)
            {
                // This catch covers only the loop body. An exception in a full batch is logged and
                // the loop goes on, with that batch discarded.
                try
                {
                    // The anonymous object's property names are spelled the same as the
                    // procedure's parameters without the @, so renaming either side breaks that
                    // match.
                    batch.Add(new
                    {
                        CompSKU = conversion.CompSKU,
                        DIBSKU = conversion.DIBSKU,
                        MatchCode = conversion.MatchCode,
                        DRAVEZAMult3qty = conversion.DRAVEZAMult3qty,
                        DRAVEZAMult3cost = conversion.DRAVEZAMult3cost,
                        DRAVEZAMult2qty = conversion.DRAVEZAMult2qty,
                        DRAVEZAMult2cost = conversion.DRAVEZAMult2cost,
                        DRAVEZAMult1qty = conversion.DRAVEZAMult1qty,
                        DRAVEZAMult1cost = conversion.DRAVEZAMult1cost
                    });

                    // Worked example: 600 conversions send batches at the 250th and 500th items
                    // and the remaining 100 after the loop, returning 600; if the second batch
                    // throws, those 250 are lost and 350 is returned.
                    if (batch.Count >= 250)
                    {
                        await databaseService.ExecuteAsync(
                            "DRAVEZAConversions_Insert",
                            batch.ToArray(),
                            commandType: CommandType.StoredProcedure
                        );
                        // Counted only after ExecuteAsync returns, so a failed batch never adds to
                        // the total.
                        completedCount += batch.Count;
                        batch = new List<object>();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                    batch = new List<object>();
                }
            }

            // Insert remaining batch
            if (batch.Count > 0)
            {
                // This final call sits outside any try, so an exception here propagates to the
                // caller and the count of rows already sent is not returned.
                await databaseService.ExecuteAsync(
                    "DRAVEZAConversions_Insert",
                    batch.ToArray(),
                    commandType: CommandType.StoredProcedure
                );
                completedCount += batch.Count;
                batch = new List<object>();
            }

            return completedCount;
        }

    }
}
