using System.Windows;
using System.Windows.Threading;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Editors;
using TextEdit = DevExpress.Xpf.Editors.TextEdit;

namespace AlveTro.Xaml.Controls;

// Caret-position-aware increment for the masked DXSE spinners (Enhancements.md Tier B).
//
// DXSE's click handlers read TextEdit.MaskedSpinStep (dead - no editable value carries a mask
// instance) and call GetNextValue() with no magnitude, so every click moves by the house default
// (0.01 / 1 integer / .5 currency). This behavior hooks the editor's Spin event, reads the digit
// position under the caret, and rescales Increment to that power of ten for the single spin.
//
// One WPF subtlety makes the caret read reliable: DXSE commits the spun value inside Text.set
// (TextEditBase.OnTextEditCommited) - BEFORE its own SelectionStart = Text.IndexOf(EditText)
// logic runs, which deliberately restores the caret to its last-kept position - and before our
// event. Text.set also applies the format runtime to Text and re-selects the whole field. By
// the time Spin fires, the formatted display text is already in place and the caret sits at its
// preserved index. We read it ONCE and freeze the result; after result.Value is set Text.set
// re-runs, resets SelectionStart to 0 and re-selects everything - the sign is to never re-read
// the caret on return. The caret only ends up on the affected digit anyway: the new text grows
// one digit into the spun position, and the caret stays at index spun+1; a deferred restore
// pins it there regardless.
public static class NumericEdit
{
    // -6 .. +9 = the whole AdminParameter.DecPlaces domain (000000 .. 999999999).
    private const int MinExponent = -6;
    private const int MaxExponent = 9;

    // Format runtimes (ControlHelper) substituted in for none-user masks. UseAsDisplayFormat
    // mirrors the runtime's own UseAsDisplayFormat, so display and edit text stay in step.
    internal const string PercentMask   = @"#,##0.00\%";
    internal const string CurrencyMask  = "C2";
    internal const string NumberMask    = "#,##0.00";

    public static readonly DependencyProperty CaretAwareProperty =
        DependencyProperty.RegisterAttached("CaretAware", typeof(bool), typeof(NumericEdit),
            new PropertyMetadata(false, OnCaretAwareChanged));

    /// <summary>
    /// Inherit maps to no mask, so choosing it leaves the editor's existing mask settings in place.
    /// </summary>
    public static readonly DependencyProperty FormatModeProperty =
        DependencyProperty.RegisterAttached("FormatMode", typeof(MMNumericFormat), typeof(NumericEdit),
            new PropertyMetadata(MMNumericFormat.Inherit, OnFormatModeChanged));

    /// <summary>
    /// Step used when the text has no digit to resolve a place from, such as an empty or sign-only
    /// field.
    /// </summary>
    public static readonly DependencyProperty DefaultIncrementProperty =
        DependencyProperty.RegisterAttached("DefaultIncrement", typeof(decimal), typeof(NumericEdit),
            new PropertyMetadata(0.01m));

    public static void SetCaretAware(DependencyObject element, bool value) => element.SetValue(CaretAwareProperty, value);
    public static bool GetCaretAware(DependencyObject element) => (bool)element.GetValue(CaretAwareProperty);

    public static void SetFormatMode(DependencyObject element, MMNumericFormat value) => element.SetValue(FormatModeProperty, value);
    public static MMNumericFormat GetFormatMode(DependencyObject element) => (MMNumericFormat)element.GetValue(FormatModeProperty);

    /// <summary>
    /// Turning the property off only detaches the handler; the last Increment written by a spin
    /// stays on the editor.
    /// </summary>
    private static void OnCaretAwareChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SpinEdit edit) return;

        if ((bool)e.NewValue) Hook(edit);
        else edit.Spin -= OnSpin;
    }

    private static void OnFormatModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextEdit edit) return;

        var mask = MaskFor((MMNumericFormat)e.NewValue);
        if (mask != null)
        {
            edit.MaskType = MaskType.Numeric;
            edit.Mask = mask;
            edit.MaskUseAsDisplayFormat = true;
        }

        // The runtime swap changes Text.get's feed (view DisplayText instead of EditText), so the
        // Spin handler may already be attached from a caret-aware pass - re-hook explicitly.
        if (edit is SpinEdit spin && mask != null && GetCaretAware(spin)) Hook(spin);
    }

    internal static string MaskFor(MMNumericFormat mode) => mode switch
        {
            MMNumericFormat.Currency => CurrencyMask,
            MMNumericFormat.Percent  => PercentMask,
            MMNumericFormat.Number   => NumberMask,
            _ => null
        };

    public static void SetDefaultIncrement(DependencyObject element, decimal value) => element.SetValue(DefaultIncrementProperty, value);
    public static decimal GetDefaultIncrement(DependencyObject element) => (decimal)element.GetValue(DefaultIncrementProperty);

    private static void Hook(SpinEdit edit)
    {
        edit.Spin -= OnSpin;            // never double-attach across reconfigure passes
        edit.Spin += OnSpin;
    }

    private static void OnSpin(object sender, SpinEventArgs e)
    {
        if (sender is not SpinEdit edit) return;

        // The one and only caret-position read: DXSE restores the caret inside Text.set, before
        // the Spin event fires, so it is trustworthy exactly here and nowhere else.
        int? exponent = ResolveExponent(CaretText(edit), edit.CaretIndex);

        // Caret just after the "2" in "1,234.56" gives exponent 2 and a step of 100. With no digit
        // in the text the DefaultIncrement applies, 0.01 unless set.
        decimal magnitude = exponent.HasValue ? Pow10(exponent.Value) : GetDefaultIncrement(edit);

        // Display-to-raw normalization: the runtime multiplies a displayed delta by 100 (%)
        // on the way in, so scale down here to keep the step economical.
        magnitude /= DisplayScale(edit);

        // Belt-and-suspenders floor: no mask steps below the integer unit, exactly like the
        // DXSE default behavior these replaced. IsFloatValue waives it, restoring true
        // fractional steps for the rare scale-beyond-7 edit they are reserved for.
        if (!edit.IsFloatValue && magnitude < 1m) magnitude = 1m;

        edit.Increment = magnitude;

        // Freeze the caret for the synthetic value commit that follows this handler - set after
        // DXSE's own pending re-focus runs, unless the user typed past the masked positions.
        if (exponent.HasValue)
        {
            int place = exponent.Value;
            // Input priority queues the restore behind this handler, so it runs after the value
            // commit that follows.
            edit.Dispatcher.BeginInvoke(() => RestoreCaret(edit, place), DispatcherPriority.Input);
        }
    }

    // Display text runs 100 times the raw magnitude for the percent runtimes; displayed
    // increments must be scaled down by the same factor to land on a comfortable raw step.
    // 1 for every non-mask and non-percent edit.
    private static decimal DisplayScale(TextEdit edit)
    {
        if (edit.MaskType != MaskType.Numeric) return 1m;
        return DisplayScale(edit.Mask);
    }

    internal static decimal DisplayScale(string mask)
    {
        if (string.IsNullOrEmpty(mask)) return 1m;

        // Examples: "p2" gives 100, while "C2" and "n0" give 1. IsPredefinedMask needs a non-empty
        // mask, which the check above guarantees.
        if (IsPredefinedMask(mask))
        {
            // Single-char predefined characters: 'c' (culture currency symbol), 'n', 'p'.
            return char.ToLowerInvariant(mask[0]) == 'p' ? 100m : 1m;
        }

        // Numeric trailing '%' is the percent multiplier; escaped and doubled ones are literal.
        for (int i = 0; i < mask.Length; i++)
        {
            // Skipping the character after a backslash makes "\%" a literal, which is why
            // PercentMask scales by 1.
            if (mask[i] == '\\') { i++; continue; }
            // Only the first unescaped '%' decides: "0%" gives 100, "0%%" gives 1.
            if (mask[i] == '%') return (i + 1 < mask.Length && mask[i + 1] == '%') ? 1m : 100m;
        }
        return 1m;
    }

    /// <summary>
    /// A single letter followed only by digits, such as "C2" or "p". Caller must pass a non-empty
    /// string.
    /// </summary>
    private static bool IsPredefinedMask(string mask)
    {
        if (!char.IsLetter(mask[0])) return false;
        for (int i = 1; i < mask.Length; i++)
        {
            if (!char.IsDigit(mask[i])) return false;
        }
        return true;
    }

    private static void RestoreCaret(SpinEdit edit, int exponent)
    {
        // EditText is read again here because the commit has already replaced the text the spin
        // began with.
        string text = CaretText(edit);
        if (string.IsNullOrEmpty(text)) return;

        edit.CaretIndex = CaretIndexForExponent(text, exponent);
    }

    // Text index placing the caret just after the digit at `exponent`, counted left from
    // (exponent >= 0) or right from (exponent < 0) the first decimal separator - the same index
    // the caret uses when typing that digit.
    internal static int CaretIndexForExponent(string text, int exponent)
    {
        string sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        int dot = text.IndexOf(sep, StringComparison.Ordinal);
        // With no decimal separator the whole text counts as integer part.
        if (dot < 0) dot = text.Length;

        if (exponent >= 0)
        {
            int depth = 0;
            for (int i = dot - 1; i >= 0; i--)
            {
                if (!char.IsDigit(text[i])) continue;
                if (depth == exponent) return i + 1;
                depth++;
            }
            return dot;   // fewer integer digits than the exponent
        }
        else
        {
            int target = -exponent;
            int depth = 0;
            for (int i = dot + sep.Length; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i])) continue;
                depth++;
                if (depth == target) return i + 1;
            }
            // Fewer fraction digits than requested puts the caret at the end of the text.
            return text.Length;
        }
    }

    private static string CaretText(TextEdit edit)
    {
        // Prefer the full edit field string (never view-substituted while editing); DisplayText
        // (== Text) is the right string whenever the field is unfocused.
        return !string.IsNullOrEmpty(edit.EditText) ? edit.EditText : edit.Text;
    }

    // Entry for the unit-testable core (exponent of the digit under/left of caret).
    internal static decimal ResolveIncrement(string text, int caret, decimal fallback)
    {
        int? exponent = ResolveExponent(text, caret);
        return exponent.HasValue ? Pow10(exponent.Value) : fallback;
    }

    // Exponent (power of ten) of the digit under - or just left of - `caret` in text like
    // "1,234.56": integer-part digits are exponent >= 0, fraction digits < 0.
    internal static int? ResolveExponent(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Clamping lets an out-of-range caret still resolve instead of indexing past the string.
        caret = Math.Clamp(caret, 0, text.Length);

        int digit = LastDigitIndex(text, caret);   // Windows caret-left convention
        if (digit < 0) digit = FirstDigitIndex(text, caret);
        if (digit < 0) return null;

        // The separator can be more than one character, so fraction counting starts at dot +
        // sep.Length.
        string sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        int dot = text.IndexOf(sep, StringComparison.Ordinal);
        if (dot < 0) dot = text.Length;

        int raw = digit < dot
            ? CountDigits(text, digit + 1, dot)            // integer part: distance above the dot
            : -CountDigits(text, dot + sep.Length, digit + 1);   // fraction: distance below the dot
        // Clamping keeps the result within the -6 .. 9 range, so Pow10 never leaves 0.000001 ..
        // 1000000000.
        return Math.Clamp(raw, MinExponent, MaxExponent);
    }

    private static int LastDigitIndex(string text, int caret)
    {
        for (int i = caret - 1; i >= 0; i--)
        {
            if (char.IsDigit(text[i])) return i;
        }
        return -1;
    }

    private static int FirstDigitIndex(string text, int caret)
    {
        for (int i = caret; i < text.Length; i++)
        {
            if (char.IsDigit(text[i])) return i;
        }
        return -1;
    }

    // Digits in the range, ignoring the culture thousands separator and anything else.
    private static int CountDigits(string text, int startInclusive, int endExclusive)
    {
        int count = 0;
        for (int i = Math.Max(startInclusive, 0); i < Math.Min(endExclusive, text.Length); i++)
        {
            if (char.IsDigit(text[i])) count++;
        }
        return count;
    }

    private static decimal Pow10(int exponent)
    {
        // Exponent 0 leaves 1. Repeated multiplication in decimal keeps each power of ten exact.
        decimal result = 1m;
        for (int i = 0; i < Math.Abs(exponent); i++) result *= 10m;
        return exponent >= 0 ? result : 1m / result;   // ^-6 = 0.000001, exact in decimal
    }
}
