/*
 * A named tab of selection fields. The working list is SelectionBoxTabFields, which JSON ignores.
 * Fields is the serialized form: a list of names read from that list, turned back into
 * MainTableField objects on load.
 */
using Newtonsoft.Json;


namespace AlveTro.Helper.Views
{
    public class SelectionBoxTab
    {
        private string tabName = string.Empty;

        public SelectionBoxTab()
        {
        }

        /// <summary>
        /// The getter builds a new list on each read, so Newtonsoft's default reuse would fill that
        /// throwaway copy and lose the loaded names. Replace makes it call the setter instead.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> Fields
        {
            get { return SelectionBoxTabFields.Select(x => x.FieldName).ToList(); }
            set
            {
                SelectionBoxTabFields = new List<MainTableField>();
                // A null list leaves the tab with no fields.
                value?.ForEach(x => SelectionBoxTabFields.Add(new(x)));
            }
        }

        public string TabName
        {
            get { return tabName; }
            set { tabName = value ?? string.Empty; }
        }

        public int VisibleIndex { get; set; }

        public void AddSelectionBoxTabField(MainTableField mainTableField)
        {
            SelectionBoxTabFields.Add(mainTableField);
        }

        public void RemoveSelectionBoxTabField(MainTableField mainTableField)
        {
            // Matches on the enum, not the name, and removes only the first hit. Fields with
            // unknown names all carry NONE, so removing any one of them takes out the first NONE
            // entry.
            var test = SelectionBoxTabFields.Where(x => x.MainTableFieldEnum == mainTableField.MainTableFieldEnum).FirstOrDefault();
            if (test != null)
            {
                SelectionBoxTabFields.Remove(test);
            }
        }

        [JsonIgnore]
        public List<MainTableField> SelectionBoxTabFields { get; set; } = [];
    }
}
