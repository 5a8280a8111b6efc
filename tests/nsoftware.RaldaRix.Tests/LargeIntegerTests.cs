using FileTransfer;

namespace nsoftware.RaldaRix.Tests;

/// <summary>The async half's multi-word integer arithmetic.</summary>
public class LargeIntegerTests
{
    [Fact]
    public void AddWord_CarryStoppingBelowTop_KeepsHigherDigits()
    {
        // 7:5:FFFFFFFF + 1 = 7:6:0 into a separate result.
        var number = new LargeInteger();
        number.Digits[0] = 0xFFFFFFFF;
        number.Digits[1] = 5;
        number.Digits[2] = 7;
        number.DigitCount = 3;
        var result = new LargeInteger();

        LargeInteger.AddWord(number, 1, result);

        Assert.Equal(3, result.DigitCount);
        Assert.Equal(new uint[] { 0, 6, 7 }, result.Digits[..3]);
    }
}
