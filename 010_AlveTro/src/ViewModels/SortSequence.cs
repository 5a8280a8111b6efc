namespace AlveTro.ViewModels;

using Newtonsoft.Json;

/// <summary>
/// Used to define a sequence of sort fields where the order of the sort matters.
/// </summary>
public class SortSequence
{
    /// <summary>
    /// Gets or sets the name of this sort sequence.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the first field sorting instructions.
    /// </summary>
    public SortField SortField1 { get; set; } = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending };

    /// <summary>
    /// Gets or sets the second field sorting instructions.
    /// </summary>
    public SortField SortField2 { get; set; } = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending };

    /// <summary>
    /// Gets or sets the third field sorting instructions.
    /// </summary>
    public SortField SortField3 { get; set; } = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending };

    /// <summary>
    /// Gets the JSON-formatted string of the <see cref="SortSequence"/> object for comparison.
    /// </summary>
    [JsonIgnore]
    public string CompareJson => JsonConvert.SerializeObject(SortSequence.CopyForComparison(this));

    /// <summary>
    /// Gets or sets the selected index of the fields to show.
    /// </summary>
    public int FieldsToShowSelectedIndex { get; set; } = 0;

    /// <summary>
    /// Gets a value indicating whether or not this object is valid.
    /// </summary>
    /// <returns>True if this object is valid, otherwise false.</returns>
    [JsonIgnore]
    public bool IsValid
    {
        // Both checks return false when every slot is unset, so a sequence must name at least one
        // real field to be valid.
        get
        {
            if (this.SortField1 == null && this.SortField2 == null && this.SortField3 == null)
            {
                return false;
            }

            // A single null slot passes the first check and counts here as "<none>".
            if ((this.SortField1?.FieldName ?? "<none>").Equals("<none>") && (this.SortField2?.FieldName ?? "<none>").Equals("<none>") && (this.SortField3?.FieldName ?? "<none>").Equals("<none>"))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Creates a copy of the original <see cref="SortSequence"/>, replacing all null values with <see langword="string.Empty"/>.
    /// </summary>
    /// <param name="original">The original <see cref="SortSequence"/>.</param>
    /// <returns>The copied <see cref="SortSequence"/> with replaced null values.</returns>
    public static SortSequence CopyForComparison(SortSequence original)
    {
        var empty = new SortSequence
        {
            FieldsToShowSelectedIndex = 0,
        };

        if (original.SortField1 != null)
        {
            // The SortField object is shared with the original rather than copied, so later edits
            // to either affect both.
            empty.SortField1 = original.SortField1;
        }

        if (original.SortField2 != null)
        {
            empty.SortField2 = original.SortField2;
        }

        if (original.SortField3 != null)
        {
            empty.SortField3 = original.SortField3;
        }

        if (string.IsNullOrEmpty(empty.SortField1.FieldName))
        {
            empty.SortField1.FieldName = "<none>";
        }

        if (string.IsNullOrEmpty(empty.SortField2.FieldName))
        {
            empty.SortField2.FieldName = "<none>";
        }

        if (string.IsNullOrEmpty(empty.SortField3.FieldName))
        {
            empty.SortField3.FieldName = "<none>";
        }

        return empty;
    }

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
        if (obj is SortSequence other)
        {
            var xEquals = SortSequence.CopyForComparison(other);

            if (xEquals.CompareJson.Equals(this.CompareJson, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        return base.Equals(obj);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The hash stays reference-based, so two sequences that are Equals can hash differently in
        // hashed collections.
        return base.GetHashCode();
    }
}
