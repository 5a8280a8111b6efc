/*
 * Finds every store row for one SKU across all COMPASS_IN tables and can export those rows to an
 * Excel workbook. SearchAsync records the searched SKU in ssku, runs SkuLookupSql through
 * DatabaseService and fills GroupSkuDetailList, enabling CanExcel when rows come back. Setting Sku
 * to anything other than the last searched value, compared ignoring case, clears the list and
 * disables export. ExcelAsync writes the current list to SKU_<sku>.xlsx in a folder from the
 * settings service and offers to open it. Busy is set around both operations.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Spreadsheet;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class GroupSkuDetailViewModel : ViewModelBase, IDocumentContent
    {
        bool busy;

		private readonly DatabaseService databaseService;
		private readonly IApplicationSettingsService applicationSettingsService;

		private string sku = string.Empty;

		private readonly string SkuLookupSql = @"DECLARE @TableName VARCHAR(50)
	DECLARE @SKU NVARCHAR(20) = @SkuValue;
	DECLARE @SQL NVARCHAR(MAX) = '';
	DECLARE db_cursor CURSOR FOR 
	SELECT name 
	FROM sys.tables  
	WHERE name LIKE 'COMPASS_IN%'

	OPEN db_cursor  
	FETCH NEXT FROM db_cursor INTO @TableName  

	WHILE @@FETCH_STATUS = 0  
	BEGIN  
		  SELECT @SQL = @SQL + CASE WHEN LEN(@SQL) > 0 THEN ' UNION ALL ' ELSE '' END + 
		  ' SELECT ''' + @TableName + ''' as TableName, g.[Group], s.stext_ext_2 as StoreNumber, c.* FROM [' 
		  + @TableName + 
		  '] c INNER JOIN [Compass_STRGRP_ST] g on UNICODE(g.[store]) = UNICODE(c.[in_store]) INNER JOIN [Compass_ST_EXT] s on UNICODE(s.[st_store_number]) = UNICODE(c.[in_store])  WHERE [in_item_number] = @ItemNumber'
		  FETCH NEXT FROM db_cursor INTO @TableName 
	END 

	CLOSE db_cursor  
	DEALLOCATE db_cursor 

	SELECT @SQL = 'SELECT t.* FROM (' +  @SQL + ') t ORDER BY t.[Group], t.StoreNumber'

	EXEC sp_executesql @SQL, N'@ItemNumber NVARCHAR(20)', @ItemNumber = @SKU ";

		/// <summary>
		/// SKU of the most recent search; the Sku setter compares against it.
		/// </summary>
		private string ssku = string.Empty;

        public GroupSkuDetailViewModel(
			ILogger<GroupSkuDetailViewModel> logger,
			DatabaseService databaseService,
			IApplicationSettingsService applicationSettingsService)
        {
			this.databaseService = databaseService;
			this.applicationSettingsService = applicationSettingsService;
        }

        public virtual bool Busy 
		{
			get => busy;
            set
            {
				busy = value;
				RaisePropertyChanged(nameof(Busy));
				Task.Delay(100);
            }
        }

        public virtual bool CanExcel { get; set; }

        public IDocumentOwner DocumentOwner { get; set; }

        public virtual List<IN_Model_Sql_GroupDetail> GroupSkuDetailList { get; set; }

        public virtual string Sku 
		{
			get => sku;
			set
			{
				sku = value;	
				// After searching "abc", setting Sku to "ABC" keeps the rows, while "abd" or an
				// empty value clears them.
				if(string.IsNullOrEmpty(sku) || !sku.Equals(ssku, StringComparison.OrdinalIgnoreCase))
				{
					GroupSkuDetailList = null;	
					CanExcel = false;
				}

				// Both notifications go out even when nothing was cleared.
				RaisePropertiesChanged(nameof(Sku), nameof(GroupSkuDetailList));
			}
		}
		
		public object Title { get => "Group Sku Detail View"; }

        public async Task ExcelAsync()
        {
            Busy = true;
			RaisePropertyChanged("Busy");

            await Task.Delay(100);

			// The file name comes from Sku, so searching 12345 exports to SKU_12345.xlsx in the
			// folder returned for "GroupSkuStoreDetails".
			string folder = applicationSettingsService.GetFenteBexubPath("GroupSkuStoreDetails");
			string fileName = Path.Combine(folder, $"SKU_{Sku}.xlsx");
            
			using (Workbook workbook = new Workbook())
			{
				Worksheet worksheet = workbook.Worksheets[0];
				worksheet.Name = Sku;
				ExternalDataSourceOptions dataSourceOptions = new ExternalDataSourceOptions() { ImportHeaders = true };

				// With ImportHeaders the list is bound from cell A1 with a header row on top,
				// which is why row 0 is then made bold.
				worksheet.DataBindings.BindToDataSource(GroupSkuDetailList, 0, 0, dataSourceOptions).Range.AutoFitColumns();

				worksheet.Rows[0].Font.Bold = true;

				try
				{
					await workbook.SaveDocumentAsync(fileName, DocumentFormat.OpenXml);
				}
				catch
				{
					// Busy is cleared before rethrowing because the code after the using block
					// does not run on failure.
					Busy = false;
					throw;
				}
			}

            string message = $"Group Sku Store Details \nfor SKU: {Sku} were exported to file:\n{fileName}\n\nWould you like to open this file in Excel?";
            // Busy clears before the modal question, so the view is not left busy while it waits
            // for an answer.
            Busy = false;

            if (MessageBox.Show(message, "Group Sku Store Details Export",
																		MessageBoxButton.YesNo,
																		MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                ProcessHelper.StartProcess(fileName);
            }
        }

        public void OnClose(CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {

        }

        public async Task SearchAsync()
        {
            try
            {
                Busy = true;
				ssku = Sku;
				string sql = SkuLookupSql;

				// The anonymous object's SkuValue fills @SkuValue in the batch, with a 600-second
				// command timeout.
				var result = await databaseService.QueryAsync<IN_Model_Sql_GroupDetail>(sql, new { SkuValue = Sku }, commandTimeout: 600);

				// A null result becomes an empty list, so the list is never left null here and
				// CanExcel comes out false.
				GroupSkuDetailList = (result ?? []).ToList();

				CanExcel = GroupSkuDetailList is not null && GroupSkuDetailList.Count > 0;
            }
            catch (Exception ex)
            {
                // Errors are reported here and not rethrown, and GroupSkuDetailList keeps whatever
                // it held before the search.
                MessageBox.Show($"The search for SKU {Sku} failed:\n{ex.Message}", "Group Sku Detail Search",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Reached after both success and a reported exception, so the busy state always
            // clears.
            Busy = false;
        }
    }
}
