/*
 * Checks how send-history signatures and schedule content summaries are built from constructor
 * values.
 */
using System;
using Xunit;

namespace ElveLix.Tests
{
    public sealed class ScheduleRulesTests
    {
        [Fact]
        public void HistoryMatchesABookingByItsSecondFolderAndRoomWhateverTheCaseOrTrailingSlash()
        {
            var scheduledAt = new DateTime(2026, 12, 14, 9, 30, 0);
            // This item's sent time and status differ from the next one's, so matching signatures
            // show neither feeds the signature.
            var sent = new SendHistoryItem(scheduledAt.AddSeconds(40), "발송됨", scheduledAt, @"C:\Jobs\A\", " Team ", "");
            var same = new SendHistoryItem(scheduledAt.AddMinutes(5), "미발송", scheduledAt, @"c:\jobs\a", "team", "");
            // Only the scheduled time moves here, by one second, and that alone must break the
            // match.
            var otherSecond = new SendHistoryItem(scheduledAt, "발송됨", scheduledAt.AddSeconds(1), @"c:\jobs\a", "team", "");

            // The signature is the scheduled time to the second, then the folder lowercased
            // without its trailing backslash, then the room trimmed and lowercased.
            Assert.Equal("20261214093000|c:\\jobs\\a|team", sent.Signature);
            Assert.Equal(sent.Signature, same.Signature);
            Assert.NotEqual(sent.Signature, otherSecond.Signature);
            // The list filter reads the status from the start of this text.
            Assert.Equal("발송됨 (12-14 09:30)", sent.DisplayStatus);
        }

        [Theory]
        [InlineData("3", "텍스트 3개")]
        [InlineData("없음", "텍스트 0개")]
        [InlineData("설명 있음", "텍스트 1개")]
        public void ContentSummaryReadsTheTextCountFromTheDescriptionState(string descriptionState, string expectedText)
        {
            // The image count of 2 fixes the first half of the summary, so only the description
            // state changes between cases.
            var item = new ScheduleItem(DateTime.Now, "folder", "제목", "방", "", "없음", 2, descriptionState, "예약됨", false, null);

            Assert.Equal("이미지 2장 · " + expectedText, item.ContentSummary);
        }
    }
}
