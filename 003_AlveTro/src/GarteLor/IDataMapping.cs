/*
 * Mapping contract: duplicate checks, per-field precision, length, ignore and key rules, a file
 * search pattern and store field naming.
 */
namespace GarteLor
{
    public interface IDataMapping
    {
        bool CheckForDuplicates();
        string DuplicateCheckValue();
        string FieldDecimalPrecision(string fieldName);
        /// <summary>
        /// These are instance members; static methods of the same names do not satisfy this
        /// interface.
        /// </summary>
        decimal FieldMaxLength(string fieldName);
        bool IgnoreField(string fieldName);
        bool IsKeyField(string fieldName);
        string SearchPattern();
        string StoreFieldName(string fieldName);
    }
}
