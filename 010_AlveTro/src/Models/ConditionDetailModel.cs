/*
 * Holds one selectable option of a strategy condition, with a copy method and a static factory.
 */
namespace AlveTro.Models;

public class ConditionDetailModel
{
    public string ConditionName { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public bool IsSelected { get; set; }

    /// <summary>
    /// Returns an independent copy. All three members are strings or a bool, so toggling the copy's
    /// selection leaves the original untouched.
    /// </summary>
    public ConditionDetailModel Clone()
    {
        return new ConditionDetailModel
        {
            ConditionName = ConditionName,
            Text = Text,
            IsSelected = IsSelected
        };
    }

    public static ConditionDetailModel Create(string conditionName, string text, bool isSelected)
    {
        return new ConditionDetailModel
        {
            ConditionName = conditionName,
            Text = text,
            IsSelected = isSelected
        };
    }
}
