/*
 * Tests each tube validator at the edges of its limits, pairing the last value that is accepted
 * with the first that is refused, for kV alone (VerifyKV), mA alone (VerifyMA) or a kV and mA pair
 * (Verify).
 */
using FENVOZO.XRaySource;
using Xunit;

namespace FENVOZO.XRaySource.Tests
{
    public class ValidatorTests
    {
        [Fact]
        public void CP120BAllowsMoreCurrentUpTo80KV()
        {
            // At 80 kV the limit is 1.5 mA, but from 81 kV it falls to 1.0 mA; kV alone is
            // accepted from 40 to 120 inclusive.
            CP_120B_Validator v = new CP_120B_Validator();
            Assert.True(v.Verify(80, 1.5f));
            Assert.False(v.Verify(80, 1.6f));
            Assert.True(v.Verify(81, 1.0f));
            Assert.False(v.Verify(81, 1.1f));
            Assert.True(v.VerifyKV(40));
            Assert.False(v.VerifyKV(39));
            Assert.True(v.VerifyKV(120));
            Assert.False(v.VerifyKV(121));
        }

        [Fact]
        public void CP160BAllowsHalfAMilliampFrom60To160KV()
        {
            // 0.5 mA passes at 160 kV and 0.51 mA fails at 60 kV, so the same cap holds at both
            // ends of the 60 to 160 kV range.
            CP_160B_Validator v = new CP_160B_Validator();
            Assert.True(v.Verify(160, 0.5f));
            Assert.False(v.Verify(60, 0.51f));
            Assert.True(v.VerifyKV(60));
            Assert.False(v.VerifyKV(59));
            Assert.True(v.VerifyKV(160));
            Assert.False(v.VerifyKV(161));
        }

        [Fact]
        public void GulmayAcceptsAnyNonNegativeKVAndItsCurrentRange()
        {
            // Zero kV and zero mA are both accepted, while any negative value fails; a very large
            // current of 100000 is refused even at 450 kV.
            GULMAY_Validator v = new GULMAY_Validator();
            Assert.True(v.VerifyKV(0));
            Assert.False(v.VerifyKV(-1));
            Assert.True(v.Verify(450, 0f));
            Assert.False(v.Verify(450, -0.1f));
            Assert.False(v.Verify(450, 100000f));
            Assert.False(v.Verify(-1, 1f));
        }

        [Fact]
        public void IcmAllows40To140KVAndUpTo1000MA()
        {
            // 1000 mA passes but 1000.5 fails, and a kV outside 40 to 140 makes Verify fail even
            // with only 1 mA.
            ICM_Validator v = new ICM_Validator();
            Assert.True(v.VerifyKV(40));
            Assert.False(v.VerifyKV(39));
            Assert.True(v.VerifyKV(140));
            Assert.False(v.VerifyKV(141));
            Assert.True(v.Verify(140, 1000f));
            Assert.False(v.Verify(140, 1000.5f));
            Assert.False(v.Verify(100, -1f));
            Assert.False(v.Verify(141, 1f));
        }

        [Fact]
        public void YxlonAllowsUpTo5MAAt60To160KV()
        {
            YXLONKVMAConstraintValidator v = new YXLONKVMAConstraintValidator();
            Assert.True(v.Verify(160, 5f));
            Assert.False(v.Verify(160, 5.1f));
            Assert.True(v.VerifyKV(60));
            Assert.False(v.VerifyKV(59));
            Assert.True(v.VerifyKV(160));
            Assert.False(v.VerifyKV(161));
        }

        [Fact]
        public void Ppx160BoundsAreInclusive()
        {
            // Both bounds are inclusive: kV from 0 to 999 and mA from 0 to 9999, so 1000 kV, 10000
            // mA and -0.01 mA are refused.
            PPX160KVMAConstraintValidator v = new PPX160KVMAConstraintValidator();
            Assert.True(v.Verify(0, 0f));
            Assert.True(v.Verify(999, 9999f));
            Assert.False(v.Verify(1000, 1f));
            Assert.False(v.Verify(160, 10000f));
            Assert.True(v.VerifyMA(9999f));
            Assert.False(v.VerifyMA(-0.01f));
            Assert.False(v.VerifyMA(10000f));
        }
    }
}
