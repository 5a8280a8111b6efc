using FileTransfer;

namespace nsoftware.RaldaRix.Tests;

/// <summary>The async half's multi-word integer arithmetic.</summary>
public class LargeIntegerTests
{
    [Fact]
    public void ModPow_FermatOnP256Prime_GivesOne()
    {
        // 2^(p-1) mod p = 1 for the NIST P-256 prime, whose words carry out of the top in the
        // Montgomery steps.
        const string p = "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF";
        LargeInteger modulus = new(), exponent = new(), two = new(2), result = new();
        LargeInteger.FromBytes(Convert.FromHexString(p), modulus);
        LargeInteger.FromBytes(Convert.FromHexString(p[..^1] + "E"), exponent);

        LargeInteger.ModPow(two, exponent, modulus, ref result);

        Assert.Equal(1, result.DigitCount);
        Assert.Equal(1u, result.Digits[0]);
    }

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
