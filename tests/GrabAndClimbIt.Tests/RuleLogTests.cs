/*
 * Checks RuleLog's static rules with its Sink swapped for a list and DebugOn for fixed lambdas,
 * both restored in finally since every test shares them.
 */
using System.Collections.Generic;
using GrabAndClimbIt.Core;
using Xunit;

namespace GrabAndClimbIt.Tests
{
    /// <summary>The debug log's rules (J7): rate limits per key, and one short line per value.</summary>
    public class RuleLogTests
    {
        [Fact]
        public void Every_WritesAKeyOncePerInterval_AndDueOnlyReads()
        {
            var lines = new List<string>();
            var (sink, debugOn) = (RuleLog.Sink, RuleLog.DebugOn);
            try
            {
                RuleLog.Sink = lines.Add;
                RuleLog.DebugOn = () => true;
                // Every writes a key's first line and drops the next within 60 s; Due only asks,
                // so it says yes twice until Every marks the key.
                Assert.True(RuleLog.Every("test.a", 60d, "one"));
                Assert.False(RuleLog.Every("test.a", 60d, "two"));
                Assert.True(RuleLog.Due("test.b", 60d));
                Assert.True(RuleLog.Due("test.b", 60d));
                Assert.True(RuleLog.Every("test.b", 60d, "three"));
                Assert.False(RuleLog.Due("test.b", 60d));
                // With debug off, Every returns false and writes nothing, and Verbose writes
                // nothing either.
                RuleLog.DebugOn = () => false;
                Assert.False(RuleLog.Every("test.c", 60d, "four"));
                RuleLog.Verbose("five");
                Assert.Equal(new[] { "one", "three" }, lines);
            }
            finally
            {
                (RuleLog.Sink, RuleLog.DebugOn) = (sink, debugOn);
            }
        }

        [Fact]
        public void Shown_KeepsAValueOnOneShortLine_AndNeverSaysCheckOff()
        {
            Assert.Equal("null", RuleLog.Shown(null));
            // Line breaks become " | ", CHECK OFF becomes CHECK_OFF, and past 160 characters the
            // text is cut and the full length added.
            Assert.Equal("a | b | CHECK_OFF", RuleLog.Shown("a\r\nb\nCHECK OFF"));
            Assert.Equal(new string('x', 160) + "... (200 chars)", RuleLog.Shown(new string('x', 200)));
        }
    }
}
