/*
 * Tests CircularReferenceDetector through direct adds and removes and through disposable
 * UseReference handles. A value is refused when it would repeat an earlier run of values,
 * including the same value twice in a row. The repeated run stays as pending entries and is
 * printed in brackets. While those entries are pending, any add is refused.
 */
using System;
using Valsalor.Library.Tools;
using Xunit;

namespace Valsalor.Library.Tools.Tests
{
    public class CircularReferenceDetectorTests
    {
        /// <summary>
        /// Every value must be accepted, so a test fails at once if its own setup sets off
        /// detection.
        /// </summary>
        private static CircularReferenceDetector<string> Chain(params string[] values)
        {
            var detector = new CircularReferenceDetector<string>();
            foreach (string value in values)
            {
                Assert.True(detector.TryAddReference(value));
            }
            return detector;
        }

        [Fact]
        public void RepeatedBlockIsRefusedAndUnwoundOneStepAtATime()
        {
            // The trailing a and b repeat the start of the chain. Adding c would complete the
            // repeat, so it is refused, and a, b become the bracketed pending run.
            CircularReferenceDetector<string> detector = Chain("a", "b", "c", "a", "b");

            Assert.False(detector.TryAddReference("c"));
            // Pending values are listed newest first.
            Assert.Equal(new[] { "b", "a" }, detector.RemainingCircularReferenceValues);
            Assert.Equal("a -> b -> c[-> a -> b]", detector.ToString());
            // While a repeat is pending, even an unrelated value is refused.
            Assert.False(detector.TryAddReference("x"));

            // Removal pops from the end. The two pending values report true, then c, which belongs
            // to the plain chain, reports false.
            detector.RemoveLastReference(out string value, out bool wasCircularReferenced);
            Assert.Equal(("b", true), (value, wasCircularReferenced));
            detector.RemoveLastReference(out wasCircularReferenced);
            Assert.True(wasCircularReferenced);
            detector.RemoveLastReference(out value, out wasCircularReferenced);
            Assert.Equal(("c", false), (value, wasCircularReferenced));
            // With the pending run and c popped, only a and b remain, and c is accepted again.
            Assert.Equal(new[] { "a", "b" }, detector.Values);
            Assert.True(detector.TryAddReference("c"));
        }

        [Fact]
        public void ImmediateRepeatIsRefusedWithoutPendingNodes()
        {
            CircularReferenceDetector<string> detector = Chain("a", "b");

            // The same value twice in a row is refused at once, but nothing becomes pending and
            // the chain text is unchanged, so a different value is still accepted.
            Assert.False(detector.TryAddReference("b"));
            Assert.Empty(detector.RemainingCircularReferenceValues);
            Assert.Equal("a -> b", detector.ToString());
            Assert.True(detector.TryAddReference("a"));
        }

        [Fact]
        public void UseReferenceKeepsTheChainInStepWithTheUsingBlocks()
        {
            // The formatter supplies each value's display text, which is where #1 and #2 in the
            // expected string come from.
            var detector = new CircularReferenceDetector<int>(i => $"#{i}");
            using (detector.UseReference(1))
            using (detector.UseReference(2))
            {
                using (CircularReferenceDetector<int>.CircularReferenceUsingHandler last = detector.UseReference(1))
                {
                    // This fourth handle repeats the run 1,2, so it reports that it set off
                    // detection and prints the bracketed repeat.
                    using (CircularReferenceDetector<int>.CircularReferenceUsingHandler repeat = detector.UseReference(2))
                    {
                        Assert.True(repeat.ValueTriggeredCircularReferenceDetection);
                        Assert.Equal("ValueTriggeredCRef=True // WasMemberOfCRef=True // #1 -> #2[-> #1]", repeat.ToString());
                    }
                    // The third handle, value 1, did not set off detection but is reported as a
                    // member of the repeated run.
                    Assert.False(last.ValueTriggeredCircularReferenceDetection);
                    Assert.True(last.WasMemberOfCircularReference);
                }
                Assert.Empty(detector.RemainingCircularReferenceValues);
                Assert.Equal(new[] { 1, 2 }, detector.Values);
            }
            // Once every handle is disposed the chain is empty, and removing from an empty chain
            // throws InvalidOperationException.
            Assert.Empty(detector.Values);
            Assert.Throws<InvalidOperationException>(() => detector.RemoveLastReference());
        }

        [Fact]
        public void DetectorsWithoutFormatterDescribeTheirChain()
        {
            // Both constructors supply case-insensitive equality, one as a delegate and one as an
            // IEqualityComparer.
            var withCheck = new CircularReferenceDetector<string>((x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase));
            var withComparer = new CircularReferenceDetector<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CircularReferenceDetector<string> detector in new[] { withCheck, withComparer })
            {
                // A is accepted even though it equals a, because one equal value does not yet
                // repeat a run. B then repeats a,b.
                foreach (string value in new[] { "a", "b", "A" })
                {
                    Assert.True(detector.TryAddReference(value));
                }
                CircularReferenceDetector<string>.CircularReferenceUsingHandler handler = detector.UseReference("B");
                Assert.True(handler.ValueTriggeredCircularReferenceDetection);
                // With no formatter, values print in their original case.
                Assert.EndsWith("// a -> b[-> A]", handler.ToString());
            }
        }
    }
}
