/*
 * Immutable records for planned chat-room sends and their outcomes. ScheduleItem describes one
 * planned send and adds display helpers, while SendHistoryItem records a result and builds a
 * normalized signature from schedule time, folder and room. Both are set only through their
 * constructors, and the two types share no state.
 */
using System;
namespace ElveLix
{
    public sealed class ScheduleItem
    {
        public ScheduleItem(
            DateTime when,
            string folder,
            string title,
            string chatRoom,
            string sequenceGroup,
            string coverState,
            int imageCount,
            string descriptionState,
            string status,
            bool isHistory,
            DateTime? resultAt,
            int sequenceOrder = 0)
        {
            When = when;
            Folder = folder;
            Title = title;
            ChatRoom = chatRoom;
            SequenceGroup = sequenceGroup;
            SequenceOrder = sequenceOrder;
            CoverState = coverState;
            ImageCount = imageCount;
            DescriptionState = descriptionState;
            Status = status;
            IsHistory = isHistory;
            // A missing result time falls back to the scheduled time, so ResultAt is never null.
            ResultAt = resultAt ?? when;
        }
        public DateTime When { get; }
        public string Folder { get; }
        public string Title { get; }
        public string ChatRoom { get; }
        public string SequenceGroup { get; }
        public int SequenceOrder { get; }
        public string CoverState { get; }
        public int ImageCount { get; }
        public string DescriptionState { get; }
        public string Status { get; }
        public bool IsHistory { get; }
        public DateTime ResultAt { get; }

        public string DisplayTime => When.ToString("MM-dd HH:mm");
        /// <summary>
        /// Any group name that is not blank makes the item sequential.
        /// </summary>
        public bool IsSequential => !string.IsNullOrWhiteSpace(SequenceGroup);
        public string SequenceLabel => IsSequential ? "연속" : "";
        /// <summary>
        /// A numeric DescriptionState is used as the text count, "없음" counts as 0, and any other
        /// value, including null, counts as 1. For example, 3 images with DescriptionState "2"
        /// yields 3 images and 2 texts.
        /// </summary>
        public string ContentSummary => $"이미지 {ImageCount}장 · 텍스트 {(int.TryParse(DescriptionState, out int textCount) ? textCount : DescriptionState == "없음" ? 0 : 1)}개";
    }
    public sealed class SendHistoryItem
    {
        private string result;
        public SendHistoryItem(DateTime resultAt, string result, DateTime scheduledAt, string folder, string chatRoom, string detail)
        {
            this.result = result;
            ResultAt = resultAt;
            ScheduledAt = scheduledAt;
            Folder = folder;
            ChatRoom = chatRoom;
            Detail = detail;
        }
        public DateTime ResultAt { get; }
        public DateTime ScheduledAt { get; }
        public string Folder { get; }
        public string ChatRoom { get; }
        public string Detail { get; }
        /// <summary>
        /// The time is taken to the second, trailing slashes and backslashes are stripped, and the
        /// room is trimmed, with both lowercased. So "C:\Posts\" and "c:\posts" give the same key
        /// for the same time and room.
        /// </summary>
        public string Signature => $"{ScheduledAt:yyyyMMddHHmmss}|{Folder.TrimEnd('\\', '/').ToLowerInvariant()}|{ChatRoom.Trim().ToLowerInvariant()}";
        /// <summary>
        /// The private result text is shown only here, followed by the result time.
        /// </summary>
        public string DisplayStatus => $"{result} ({ResultAt:MM-dd HH:mm})";
    }
}
