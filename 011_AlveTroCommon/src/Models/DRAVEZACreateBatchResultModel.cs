/*
 * Collects the outcome of one batch-creation run: a text log, item counts keyed by member number,
 * the created batch numbers, the success count and any exception.
 */
using System.Text;

namespace AlveTro.Common.Models;

public class DRAVEZACreateBatchResultModel {
    public StringBuilder ProcessingLog { get; set; } = new();
    public Dictionary<string, int> MemberNumberItemCountDictionary { get; set; } = [];
    public List<int> BatchesCreated { get; set; } = [];
    public int SuccessfullItemCount { get; set; }
    public Exception? Exception { get; set; }
}
