/*
 * Pins the rules of DateUtils against times built relative to now: remaining-time and
 * remaining-day text, expiry, the new-content mark and the within-N-days check.
 */
using System;
using Telsavex.Core.Utils;
using Xunit;

namespace Telsavex.Core.Tests
{
    public class DateUtilsTests
    {
        /// <summary>
        /// Formats now plus the offset to whole seconds, the timestamp shape the DateUtils methods
        /// are fed here.
        /// </summary>
        private static string At(TimeSpan offset) => DateTime.Now.Add(offset).ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public void Remaining_Time_And_Days()
        {
            // With more than a day left only whole days show (3.5 days gives 3), under a day the
            // text starts with zero-padded hours (5.5 hours gives 05:), and past or unparsable
            // input gives a dash.
            Assert.Equal("3일", DateUtils.GetRemainTime(At(TimeSpan.FromDays(3.5))));
            Assert.Equal("05:", DateUtils.GetRemainTime(At(TimeSpan.FromHours(5.5))).Substring(0, 3));
            Assert.Equal("-", DateUtils.GetRemainTime(At(TimeSpan.FromHours(-1))));
            Assert.Equal("-", DateUtils.GetRemainTime("not a date"));

            Assert.Equal("D-10", DateUtils.GetRemainDays(DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"), "D-"));
            Assert.Equal("0", DateUtils.GetRemainDays(DateTime.Today.ToString("yyyy-MM-dd")));
            Assert.Equal("-", DateUtils.GetRemainDays(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
        }

        [Fact]
        public void Expiry_New_Mark_And_Reach_Rules()
        {
            Assert.True(DateUtils.IsExpired(At(TimeSpan.FromMinutes(-1))));
            Assert.False(DateUtils.IsExpired(At(TimeSpan.FromDays(1))));
            // A date with no time part counts as expired, even when it lies ahead.
            Assert.True(DateUtils.IsExpired("2030-01-01"));

            Assert.True(DateUtils.IsNewContent(At(TimeSpan.FromDays(-2))));
            Assert.False(DateUtils.IsNewContent(At(TimeSpan.FromDays(-4))));

            Assert.True(DateUtils.IsReachedIncludingNDays(At(TimeSpan.FromDays(2)), 3));
            Assert.False(DateUtils.IsReachedIncludingNDays(At(TimeSpan.FromDays(5)), 3));
        }
    }
}
