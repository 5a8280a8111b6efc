/*
 * Menu item that can nest child items of the same type, forming a tree of support-issue entries.
 * Each item carries an optional command.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace AlveTro.Models.Menu
{
    public class SupportIssueMenuItem
    {
        public ICommand? Command { get; set; }
        public string DisplayName { get; set; } = "";
        public string Caption { get; set; } = "";
        public string PublicId { get; set; } = "";
        public string Description { get; set; } = "";
        public string ActionKey { get; set; } = "";
        public List<SupportIssueMenuItem> SupportIssueMenuItems { get; set; } = new List<SupportIssueMenuItem>();
    }
}
