/*
 * Builds the tools a support chat agent can call. One tool reads installation settings and the
 * list of main pricing tables into a JSON object. The other two record UI actions in the
 * SupportChatActionSink passed to GetTools. The action tools only add an IssueDraftAction or
 * HumanRequestAction to the sink and return a note telling the agent that a card is shown and
 * nothing has been sent yet.
 */
using System.Data;
using System.Text.Json.Nodes;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Ai;

/// <summary>
/// Gives the support chat agent its knowledge of the particular user: what version
/// they are on, which store, vendor, and point of sale they run, whether their data
/// has been synced, and which tables hold their prices. It also lets the agent draft
/// a support issue or ask for a person on the support team.
/// </summary>
public sealed class AiSupportToolset
{
    private readonly IApplicationSettingsService applicationSettingsService;
    private readonly DatabaseService databaseService;
    private readonly ILogger<AiSupportToolset> logger;

    public AiSupportToolset(
        IApplicationSettingsService applicationSettingsService,
        DatabaseService databaseService,
        ILogger<AiSupportToolset> logger)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
        this.logger = logger;
    }

    /// <summary>
    /// The draft_issue and request_human handlers capture the sink, so their actions go to
    /// whichever sink this call received. draft_issue declares title and description as required,
    /// while request_human takes an optional reason.
    /// </summary>
    public IReadOnlyList<AiTool> GetTools(SupportChatActionSink sink) => new[]
    {
        new AiTool(
            "get_store_context",
            "Read this AlveTro installation's setup: app version, store number and name, "
                + "vendor, point of sale system, store count, when vendor data was last synced and "
                + "POS data last imported, and the main pricing table names. Call this before "
                + "troubleshooting.",
            new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
            _ => this.GetStoreContextAsync()),
        new AiTool(
            "draft_issue",
            "Draft a support issue for something that looks like a bug or needs LorraBex to "
                + "investigate. Shows a 'Review & submit issue' card; the customer reviews and "
                + "submits it (logs and a database backup can be attached there). Write the "
                + "description as the customer would: what they did, what happened, what they "
                + "expected.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["title"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "A short, specific issue title.",
                    },
                    ["description"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Steps, what happened, what was expected, and any error text.",
                    },
                },
                ["required"] = new JsonArray("title", "description"),
            },
            input => Task.FromResult(DraftIssue(
                sink,
                input["title"]?.ToString(),
                input["description"]?.ToString()))),
        new AiTool(
            "request_human",
            "Offer to hand the conversation to a person on the support team. Use when the "
                + "customer asks for a person, or when you have not been able to help after two "
                + "attempts. Shows a card asking for their name and email; they then join a live "
                + "chat, or support replies by email if nobody is available.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["reason"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "One short sentence on why a person is needed.",
                    },
                },
            },
            input => Task.FromResult(RequestHuman(sink, input["reason"]?.ToString()))),
    };

    private async Task<string> GetStoreContextAsync()
    {
        // Fields are set one at a time, so if a settings read throws partway, the fields set
        // before it are still returned and the later ones are absent.
        var context = new JsonObject();

        try
        {
            context["appVersion"] = AlveTroVersionSettings.ProgramVersionSemVer;
            context["storeNumber"] = this.applicationSettingsService.StoreNumber;
            context["storeName"] = this.applicationSettingsService.StoreName;
            context["vendor"] = this.applicationSettingsService.PrimaryVendorName;
            context["pointOfSale"] = this.applicationSettingsService.PointOfSaleSystemTypeName;
            // A null store list is reported as zero stores.
            context["storeCount"] = this.applicationSettingsService.StoreNumberList?.Count ?? 0;
            // DateTime.MinValue is passed as the default, and FormatDate turns that value into
            // "never".
            context["lastVendorSync"] = FormatDate(
                this.applicationSettingsService.GetValue(ApplicationSettingKey.Ltdate, DateTime.MinValue));
            context["lastPosImport"] = FormatDate(
                this.applicationSettingsService.GetValue(ApplicationSettingKey.POSImportEnd, DateTime.MinValue));
            context["databaseName"] = this.databaseService.ActiveDatabaseName;
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "get_store_context: settings read failed");
        }

        // The table listing has its own try, so a settings failure does not suppress it. A query
        // reported as failed gives an empty mainTables array, while an exception leaves the key
        // out.
        try
        {
            var result = await this.databaseService.ExecuteQueryAsync(
                "SELECT name FROM sys.tables WHERE name LIKE '%mainTable%' AND name NOT LIKE 'temp%' ORDER BY name");
            var tables = new JsonArray();
            if (result.IsSuccess && result.Value is not null)
            {
                foreach (DataRow row in result.Value.Rows)
                {
                    tables.Add(row["name"]?.ToString());
                }
            }

            context["mainTables"] = tables;
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "get_store_context: main table query failed");
        }

        return context.ToJsonString();
    }

    /// <summary>
    /// Any value later than MinValue is formatted as year-month-day hour:minute; MinValue itself
    /// reads as "never".
    /// </summary>
    private static string FormatDate(DateTime value) =>
        value > DateTime.MinValue ? value.ToString("yyyy-MM-dd HH:mm") : "never";

    private static string DraftIssue(SupportChatActionSink sink, string? title, string? description)
    {
        // A missing or blank title or description returns an error object and adds nothing to the
        // sink.
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(description))
        {
            return new JsonObject { ["error"] = "title and description are both required." }.ToJsonString();
        }

        // Both inputs are trimmed, then cut to 200 and 4000 characters, so an overlong draft is
        // shortened rather than rejected.
        sink.Add(new IssueDraftAction(
            Truncate(title.Trim(), 200),
            Truncate(description.Trim(), 4000)));

        return new JsonObject
        {
            ["drafted"] = true,
            ["note"] = "A 'Review & submit issue' card is shown under your reply. Nothing has "
                + "been submitted yet.",
        }.ToJsonString();
    }

    private static string RequestHuman(SupportChatActionSink sink, string? reason)
    {
        // A blank reason is normalized to null; the request is still recorded without a reason.
        sink.Add(new HumanRequestAction(string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()));

        return new JsonObject
        {
            ["requested"] = true,
            ["note"] = "A card asking for the customer's name and email is shown. Nobody has "
                + "been contacted yet.",
        }.ToJsonString();
    }

    /// <summary>
    /// Keeps the first max characters, e.g. a 250-character title becomes its first 200.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
