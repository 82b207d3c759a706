/*
 * Fixes the behaviour of MyMath's period folding, 15-bit log packing and 32-bit phase helpers with
 * worked values.
 */
using norlania.lib.math;
using Xunit;

public class MyMathTests
{
    [Fact]
    public void RFractionFoldsByPeriod()
    {
        Assert.Equal(0, MyMath.RFraction(720, 360), 9);
        Assert.Equal(10, MyMath.RFraction(10, 360), 9);
        // 350 folds to -10, the value nearest zero, not to 350.
        Assert.Equal(-10, MyMath.RFraction(350, 360), 9);
        Assert.Equal(1085, MyMath.RFraction(5, 1000, 360), 9);
    }

    [Fact]
    public void FPack15bitXIsMonotoneWith1024CodesPerOctave()
    {
        // 4 is four octaves above 0.25, so the codes differ by 4 × 1024 = 4096.
        Assert.Equal(4096, MyMath.FPack15bitX(4) - MyMath.FPack15bitX(0.25));
        Assert.Equal(1024, MyMath.FPack15bitX(2) - MyMath.FPack15bitX(1));
        int prev = 0;
        for (double x = 0.2; x < 5; x *= 1.001)
        {
            int c = MyMath.FPack15bitX(x);
            Assert.True(c >= prev);
            prev = c;
        }
    }

    [Fact]
    public void PhaseInTurnsWrapsThrough32Bits()
    {
        Assert.Equal(0.25, MyMath.GetPhase(1, 0), 9);
        // The phase of (0, -1) is half a turn, and scaled by 2^32 it lands on int.MinValue, which
        // Cos32 maps to -1.
        Assert.Equal(int.MinValue, MyMath.IRound(MyMath.GetPhase(0, -1) * 4294967296.0));
        Assert.Equal(-1, MyMath.Cos32(int.MinValue), 9);
    }
}
