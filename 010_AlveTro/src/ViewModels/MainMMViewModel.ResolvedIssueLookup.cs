/*
 * Finds an open issue by public ID among those returned for the configured store and primary
 * vendor, then opens the resolve dialog for it or reports that it was not found. Any exception
 * along the way is logged and shown in an error box rather than propagated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using AlveTro.Common.Models.DTO;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
	public partial class MainMMViewModel
	{
		public async Task LookupResolvedIssueByPublicId(string publicId)
		{
			try
			{
				string storeNumber = applicationSettingsService.StoreNumber;
				int primaryVendorId = applicationSettingsService.PrimaryVendorId;
				OpenIssuesResponse? openIssuesResponse = await apiClientService.GetOpenIssuesForStoreAsync(storeNumber, primaryVendorId);
				// A null response or null issue list ends up in the not-found message, not an
				// exception.
				List<OpenIssueOption> issues = ((openIssuesResponse != null) ? openIssuesResponse.Issues : null);
				// Matching uses exact, case-sensitive string equality, and the first match wins if
				// there are duplicates.
				OpenIssueOption? openIssueOption = ((issues != null) ? issues.FirstOrDefault((OpenIssueOption issue) => issue.PublicId == publicId) : null);
				if (openIssueOption == null)
				{
					MessageBoxService.Show($"Issue {publicId} was not found or is already resolved.", "Issue Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else
				{
					ShowUserResolveDialog(openIssueOption.IssueId, openIssueOption.PublicId, openIssueOption.Title);
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to submit issue resolved for {PublicId}", publicId);
				MessageBoxService.Show("An error occurred: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
