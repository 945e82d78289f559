/*
 * Shows one booking in a dialog. It fills the title, chat room, date, hour and minute controls
 * from a ScheduleItem and copies the given elements into ContentElements, which the element
 * buttons add to, replace, reorder and remove. ReservationTitle, ChatRoom and ScheduledAt read the
 * values back, trimming the text and rebuilding the time from the date and the two-digit hour and
 * minute boxes. Saving is handed to the SaveRequested callback that the caller sets, and the
 * dialog closes with DialogResult true only when that callback returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ElveLix.Services;

namespace ElveLix
{
    // 목록에서 두 번 누른 예약을 보여 주고, 아직 예약됨 상태이면 수정해 저장합니다.
    public partial class ScheduleDetailWindow : Window
    {
        public ScheduleDetailWindow(ScheduleItem item, IReadOnlyList<SendContentElement> elements, bool canEdit)
        {
            InitializeComponent();
            CanEdit = canEdit;
            foreach (var element in elements) ContentElements.Add(element);
            // The window is its own binding source, so bindings to CanEdit and ContentElements
            // resolve against these properties.
            DataContext = this;
            DatePickerUi.UseIconlessCalendar(SendDate);
            // The items are the strings "00" to "23" and "00" to "59", so the selection below must
            // use the same D2 format or nothing is selected; 9:05 selects "09" and "05".
            for (int hour = 0; hour < 24; hour++) HourBox.Items.Add(hour.ToString("D2"));
            for (int minute = 0; minute < 60; minute++) MinuteBox.Items.Add(minute.ToString("D2"));

            TitleBox.Text = item.Title;
            ChatRoomBox.Text = item.ChatRoom;
            // Seconds of When are not carried over; ScheduledAt rebuilds only the day, hour and
            // minute.
            SendDate.SelectedDate = item.When.Date;
            HourBox.SelectedItem = item.When.Hour.ToString("D2");
            MinuteBox.SelectedItem = item.When.Minute.ToString("D2");
            StatusLabel.Text = $"{item.Status} · {item.ContentSummary}";

            if (canEdit)
                return;

            // A booking that can no longer change is shown read-only, and only 닫기 remains.
            Title = "예약 상세 (보기 전용)";
            ReadOnlyNotice.Visibility = Visibility.Visible;
            TitleBox.IsReadOnly = true;
            ChatRoomBox.IsReadOnly = true;
            // The element list is not locked here; EditElement_Click checks CanEdit on its own.
            SendDate.IsEnabled = HourBox.IsEnabled = MinuteBox.IsEnabled = false;
        }

        public bool CanEdit { get; }
        public ObservableCollection<SendContentElement> ContentElements { get; } = new();
        /// <summary>
        /// When no callback is set, Invoke yields null, which is not true, so Save never closes the
        /// window.
        /// </summary>
        public Func<ScheduleDetailWindow, bool>? SaveRequested { get; set; }
        public string ReservationTitle => TitleBox.Text.Trim();
        public string ChatRoom => ChatRoomBox.Text.Trim();

        public DateTime? ScheduledAt
        {
            get
            {
                // Gives null when no day is picked or either box lacks a number; with "09" and
                // "30" selected the result is the picked day at 09:30.
                if (SendDate.SelectedDate is not { } date || !int.TryParse(HourBox.SelectedItem?.ToString(), out int hour) || !int.TryParse(MinuteBox.SelectedItem?.ToString(), out int minute)) return null;
                return date.Date.AddHours(hour).AddMinutes(minute);
            }
        }

        private void AddElement_Click(object sender, RoutedEventArgs e)
        {
            var window = new ContentElementWindow { Owner = this };
            if (window.ShowDialog() != true || window.Result == null) return;
            ContentElements.Add(window.Result);
        }

        private void EditElement_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit || ElementsList.SelectedItem is not SendContentElement selected) return;
            // The position is taken before the dialog opens so the edited copy replaces the same
            // slot; the new object is then reselected by index.
            int index = ContentElements.IndexOf(selected);
            var window = new ContentElementWindow(selected) { Owner = this };
            if (window.ShowDialog() != true || window.Result == null) return;
            ContentElements[index] = window.Result;
            ElementsList.SelectedIndex = index;
        }

        private void MoveElementUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SendContentElement element) return;
            int index = ContentElements.IndexOf(element);
            // Index 0 stays in place, and an element not in the list (index -1) also fails the
            // test.
            if (index > 0) ContentElements.Move(index, index - 1);
        }

        private void MoveElementDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SendContentElement element) return;
            int index = ContentElements.IndexOf(element);
            // The index >= 0 check covers an element not found; the last element stays in place.
            if (index >= 0 && index < ContentElements.Count - 1) ContentElements.Move(index, index + 1);
        }

        private void RemoveElement_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SendContentElement element) ContentElements.Remove(element);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Without a full date and time, the callback is never asked.
            if (ScheduledAt is null)
            {
                MessageBox.Show("발송 날짜와 시간을 선택하세요.", "입력 확인");
                return;
            }

            // MainWindow shows its own message when it refuses, so the window only closes on success.
            if (SaveRequested?.Invoke(this) == true)
                DialogResult = true;
        }
    }
}
