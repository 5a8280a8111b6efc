/*
 * Pairs a name with a currency string; C2 follows the current culture, while a null value always
 * shows the fixed text "$0.00".
 */
namespace AlveTro.ViewModels;

public class NameValue
{
    public string DisplayText { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public static NameValue NameCurrencyValue(string name, decimal? value)
    {
        var result = new NameValue { Name = name };

        result.DisplayText = value.HasValue ? value.Value.ToString("C2") : "$0.00";

        return result;
    }
}
