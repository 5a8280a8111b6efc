using System.Text.Json.Serialization;

namespace AlveTro.Training.Lessons;

// Where and how large the training window's library face was last left, in DIPs. A value never
// saved is null, and the window then takes its default.
public sealed class TrainingLayout
{
    public double? Left { get; set; }
    public double? Top { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }

    // A position counts only when both coordinates were saved.
    [JsonIgnore]
    public bool HasPosition => Left.HasValue && Top.HasValue;
}
