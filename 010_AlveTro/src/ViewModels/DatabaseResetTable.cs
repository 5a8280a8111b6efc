/*
 * Describes one table in a database reset: its name, whether to drop or truncate it, its category,
 * its sequence number and a record count that defaults to zero.
 */
namespace AlveTro.ViewModels
{
    public class DatabaseResetTable
    {
        public DatabaseResetTable(string tableName, DropTruncateEnum dropTruncate, TableCategory tableCategory, int sequence, int records = 0)
        {
            TableName = tableName;
            DropTruncate = dropTruncate;
            this.TableCategory = tableCategory;
            Sequence = sequence;
            Records = records;
        }

        public DropTruncateEnum DropTruncate { get; set; }

        public int Records { get; set; }

        public int Sequence { get; set; }

        public TableCategory TableCategory { get; set; }

        public string TableName { get; set; }
    }
}
