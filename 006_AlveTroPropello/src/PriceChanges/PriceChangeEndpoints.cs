/*
 * Builds HTTP requests and parses JSON responses for a price-change workflow against a REST API,
 * but never sends anything itself. The branch listing maps store numbers to branch ids, and that
 * id then scopes item-master pages or SKU searches, the pending-queue listing, staging posts and
 * single adds. Paged readers return a HasNext flag taken from the response's "next" field, so a
 * caller can loop page by page. Pending rows come back raw and are later echoed into the batch
 * save, after which the task-log request and FindTask look for the user's own task started around
 * the save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DD=AlveTro.Propello.Export.PropelloEndpoints;

namespace AlveTro.Propello.PriceChanges;

/// <summary>
/// The filter in ReadItemPage ensures that every item it yields has a non-empty Sku and a positive
/// ItemId and ProductVariant. PrimarySupplier stays null when the row has no integer
/// primary_supplier.
/// </summary>
internal sealed record PropelloItem(string Sku,int ItemId,int ProductVariant,decimal? CurrentRetail,int? PrimarySupplier=null);

// Branch with its store-number key (branch_number).
internal sealed record PropelloBranch(int Id,string StoreNumber,string Name);

internal class PriceChangeEndpoints {
    /// <summary>
    /// FindTask compares task_name with this string exactly, so the match is case-sensitive.
    /// </summary>
    public const string TaskName="Price Change Operation"; // client-side sign of a task we spawned

    public virtual HttpRequestMessage BuildBranchesRequest()=>
        new(HttpMethod.Get,"/api/organization/branch/?limit=9999&page=1");

    /// <summary>
    /// Keys are store numbers compared without regard to case, so two branches numbered "A1" and
    /// "a1" make ToDictionary throw ArgumentException.
    /// </summary>
    public virtual IReadOnlyDictionary<string,int> ReadBranches(JsonNode body)=>
        ReadBranchList(body).ToDictionary(b=>b.StoreNumber,b=>b.Id,StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts a bare array or a paged object with "results", and anything else yields an empty
    /// list. Rows without an id or with an empty branch_number are dropped, and a missing name
    /// becomes "". branch_number is read with ToString, so a numeric 12 becomes "12".
    /// </summary>
    public virtual IReadOnlyList<PropelloBranch> ReadBranchList(JsonNode body)=>
        (body as JsonArray??body?["results"] as JsonArray??[]).OfType<JsonObject>()
        .Where(b=>b["id"]!=null&&!string.IsNullOrEmpty(b["branch_number"]?.ToString()))
        .Select(b=>new PropelloBranch(b["id"]!.GetValue<int>(),b["branch_number"]!.ToString(),b["name"]?.GetValue<string>()??"")).ToList();

    public static string RowSource(JsonObject row)=>row["change_source_name"]?.GetValue<string>()??"Unknown";
    /// <summary>
    /// Goes through ParseDecimal, so the price may arrive as a JSON number or a numeric string.
    /// </summary>
    public static decimal? RowCurrentPrice(JsonObject row)=>ParseDecimal(row["default_price_value"]);

    // ---- F1: item master -------------------------------------------------------------
    //
    // Unfiltered page of the branch's items (no "search" param).
    public virtual HttpRequestMessage BuildItemPageRequest(int branchId,int page)=>
        new(HttpMethod.Get,$"/api/sales/price_change/?aspect=multi_add&branch={branchId}&limit=1000&page={page}");

    /// <summary>
    /// The SKU is URL-escaped, and only the first 50 matches are requested. The response has the
    /// same shape as an item page, so ReadItemPage parses it.
    /// </summary>
    public virtual HttpRequestMessage BuildItemSearchRequest(int branchId,string sku)=>
        new(HttpMethod.Get,$"/api/sales/price_change/?aspect=multi_add&branch={branchId}&limit=50&page=1&search={Uri.EscapeDataString(sku)}");

    // Returns the page's items + whether another page follows (body["next"] non-null).
    public virtual (IReadOnlyList<PropelloItem> Items,bool HasNext) ReadItemPage(JsonNode body)
    {
        // A missing or non-array "results" is treated as an empty page.
        var results=(body?["results"] as JsonArray??[]);
        // A missing sku, item or product_variant defaults to "" or 0 and is filtered out below, so
        // a partial row is skipped rather than stopping the page.
        var items=results.OfType<JsonObject>().Select(r=>new PropelloItem(
            r["sku"]?.GetValue<string>()??"",r["item"]?.GetValue<int>()??0,r["product_variant"]?.GetValue<int>()??0,
            ParseDecimal(r["default_price"]),r["primary_supplier"] is JsonValue v&&v.TryGetValue<int>(out var ps)?ps:null))
            .Where(i=>i.Sku.Length>0&&i.ItemId>0&&i.ProductVariant>0).ToList();
        // A JSON null "next" parses to a C# null rather than a JsonValue, so both a null and an
        // absent "next" give HasNext false.
        return (items,body?["next"] is JsonValue);
    }

    // ---- F2/F3/F5: existing price-change queue ---------------------------------------
    //
    // POST body: page_length=250, page number, branch filter.
    public virtual HttpRequestMessage BuildPendingPageRequest(int branchId,int page)
    {
        var req=new HttpRequestMessage(HttpMethod.Post,"/api/sales/price_change/listing/");
        // The branch is sent as a one-element array, and page_length matches the 250 named above.
        req.Content=JsonContent.Create(new{page_length=250,page=page,branch=new[]{branchId}});
        return req;
    }

    /// <summary>
    /// Rows are returned unchanged because BuildBatchSaveRequest later copies their fields back to
    /// the server.
    /// </summary>
    public virtual (IReadOnlyList<JsonObject> Rows,bool HasNext) ReadPendingPage(JsonNode body)
    {
        var results=(body?["results"] as JsonArray??[]);
        return (results.OfType<JsonObject>().ToList(), body?["next"] is JsonValue);
    }

    // Exact-match dedup key components — "product_variant" (PropelloItem.ProductVariant, not ItemId).
    public static int? RowVariant(JsonObject row)=>row["product_variant"]?.GetValue<int>();
    /// <summary>
    /// The header id identifies the queued change when a row is echoed into a batch save.
    /// </summary>
    public static long? RowHeaderId(JsonObject row)=>row["price_change_header_id"]?.GetValue<long>();
    /// <summary>
    /// The date is kept as the server's string, so comparisons on it are textual.
    /// </summary>
    public static string? RowApplyDate(JsonObject row)=>row["apply_date"]?.GetValue<string>();
    public static decimal? RowNewPrice(JsonObject row)=>ParseDecimal(row["default_new_price"]);

    // ---- F4: staging -----------------------------------------------------------------
    //
    // One POST for the whole batch. Body:
    //   { query_params:{id__in:[ids],branch:N} }   (application/json StringContent)
    public virtual HttpRequestMessage BuildMultiAddRequest(int branchId,IReadOnlyList<int> itemIds)=>
        new(HttpMethod.Post,"/api/sales/price_change/multi_cart_add/")
        {Content=new StringContent(new JsonObject{
            ["query_params"]=new JsonObject{["id__in"]=new JsonArray(itemIds.Select(v=>(JsonNode)v).ToArray()),["branch"]=branchId}
        }.ToJsonString(),Encoding.UTF8,"application/json")};

    // Adds one item's price change: method 0 = set retail, cost unchanged, source 0.
    public virtual HttpRequestMessage BuildSingleAddRequest(int branchId,PropelloItem item,decimal newRetail,string applyDate)=>
        new(HttpMethod.Post,"/api/sales/price_change/")
        {Content=new StringContent(new JsonObject{
            ["branch"]=branchId,["product_variant"]=item.ProductVariant,
            ["price_update_method"]=0,["price_update_value"]=newRetail.ToString("0.00",CultureInfo.InvariantCulture),
            ["cost_update_method"]=null,["cost_update_value"]=null,
            ["supplier"]=item.PrimarySupplier,["apply_date"]=applyDate,
            ["new_desired_gp_percent"]=null,["update_desired_gp_percent"]=false,
            ["price_change_source"]=0
        }.ToJsonString(),Encoding.UTF8,"application/json")};

    // Joins the server's rejection messages ("Validation" list, plain value or key/value pairs);
    // falls back to the trimmed raw body.
    public static string ReadRejection(string body)
    {
        try
        {
            // Any exception while parsing is swallowed, and the raw body is returned below.
            var node=DD.ParseJson(body);
            if(node?["Validation"] is JsonArray validation)
                return string.Join("; ",validation.Select(x=>x?.ToString()).Where(s=>!string.IsNullOrWhiteSpace(s)));
            // A bare JSON string or number is returned as its text.
            if(node is JsonValue value)return value.ToString();
            // Each top-level key/value pair is rendered as "key: value" and joined with
            // semicolons; an empty Validation array above yields "".
            if(node is JsonObject obj)return string.Join("; ",obj.Select(kv=>$"{kv.Key}: {kv.Value}"));
        }
        catch{}
        // Also reached for a JSON array, a JSON null, or a body that failed to parse.
        return body.Trim();
    }

    #pragma warning disable CA1861 // shared readonly param array, not a per-call constant literal
    /// <summary>
    /// Columns copied from each pending row into its save object. Fields the row lacks are sent as
    /// explicit nulls.
    /// </summary>
    private static readonly string[] SaveFields=["apply_date","new_desired_gp_percent",
        "primary_replacement_cost","primary_new_replacement_cost","mfg_new_replacement_cost","alt_new_replacement_cost",
        "default_price","default_new_price","sybefen_msu_new_price","draveza_msu_new_price","alt1_new_price","alt2_new_price","alt3_new_price",
        "matrix1_new_price","matrix2_new_price","matrix3_new_price","matrix4_new_price","matrix5_new_price"];
    #pragma warning restore CA1861

    // Echo the row's save fields BACK, setting apply_date (user's date), default_price (from
    // default_price_value when present) and default_new_price. Other columns ECHOED VERBATIM.
    public virtual HttpRequestMessage BuildBatchSaveRequest(IEnumerable<(JsonObject Row,decimal NewRetail,string ApplyDate)> rows)
    {
        var arr = new JsonArray();
        foreach (var (row,newRetail,applyDate) in rows)
        {
            // DeepClone is required because a JsonNode can belong to only one parent, and
            // attaching the row's own node would throw InvalidOperationException.
            var dto = new JsonObject { ["price_change_header_id"] = row["price_change_header_id"]?.DeepClone() };
            foreach (var f in SaveFields) dto[f] = row[f]?.DeepClone();
            // These assignments come after the copy loop, so the user's date and prices override
            // the echoed values.
            dto["apply_date"] = applyDate;
            // Prefers default_price_value, so a row with default_price_value 4.99 and
            // default_price 5.49 sends 4.99.
            dto["default_price"] = row["default_price_value"]?.DeepClone() ?? row["default_price"]?.DeepClone();
            // Invariant two-decimal text, so 3.5m is sent as "3.50" regardless of the machine's
            // culture.
            dto["default_new_price"] = newRetail.ToString("0.00",CultureInfo.InvariantCulture);
            arr.Add(dto);
        }
        return new HttpRequestMessage(HttpMethod.Post,"/api/sales/price_change/?aspect=batch_save")
        {Content=new StringContent(arr.ToJsonString(),Encoding.UTF8,"application/json")};
    }

    // "Staged: N added" — best-effort parse of an "Adding N items ..." notice.
    // Returns null when the text doesn't match.
    public virtual int? ReadAcceptedCount(string responseText)
    {
        // Matches case-insensitively, so "Adding 12 items to cart" yields 12.
        var m=Regex.Match(responseText,@"adding\s+(\d+)\s+item",RegexOptions.IgnoreCase);
        return m.Success?int.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture):null;
    }

    // First page of the task log, used as an independent success signal for a save.
    public virtual HttpRequestMessage BuildTaskLogRequest()=>
        new(HttpMethod.Post,"/api/organization/task_log/listing/")
        {Content=JsonContent.Create(new{page=1,page_length=50,sort_order=1})};

    // The user's own most recent Price Change Operation task, if any. Client-side fields:
    // task_name=="Price Change Operation", user==our uid, start not before this save (5 s slack).
    public virtual PropelloTask? FindTask(JsonNode body,int userId,DateTimeOffset notBeforeUtc)
    {
        // Holds the latest-starting match seen so far.
        PropelloTask? best=null;
        foreach(var t in body?["results"] as JsonArray??[])
        {
            // Skips non-objects, other task names and other users' tasks.
            if(t is not JsonObject o || (o["task_name"]?.GetValue<string>()!=TaskName) || o["user"]?.GetValue<int>()!=userId)continue;
            // A timestamp without an offset is taken as UTC, and an unparseable or missing one
            // skips the task.
            if(!DateTime.TryParse(o["start_datetime"]?.GetValue<string>(),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var startUtc))continue;
            // Allows 5 seconds of slack, so a save at 12:00:10 UTC still accepts a task that
            // started at 12:00:05.
            if(startUtc<notBeforeUtc.UtcDateTime.AddSeconds(-5))continue;
            // A missing id becomes 0, and a missing status becomes 0 before the cast to TaskState.
            var cand=new PropelloTask(o["id"]?.GetValue<long>()??0,(TaskState)(o["status"]?.GetValue<int>()??0),o["status_description"]?.GetValue<string>()??"",startUtc);
            // The strict comparison means that on equal start times the first task in the list is
            // kept.
            if(best==null||cand.StartedUtc>best.StartedUtc)best=cand;
        }
        return best;
    }

    /// <summary>
    /// NumberStyles.Number accepts a sign and thousands separators, so "1,234.50" gives 1234.50.
    /// Null and non-numeric text give null.
    /// </summary>
    internal static decimal? ParseDecimal(JsonNode? n)=>n!=null && decimal.TryParse(n.ToString(),System.Globalization.NumberStyles.Number,CultureInfo.InvariantCulture,out var v)?v:null;
}
