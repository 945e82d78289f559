using System;
using System.Windows;

namespace ElveLix
{
    // 예약을 끌 때 표시.
    public partial class AutoSendOffWarningWindow : Window
    {
        public AutoSendOffWarningWindow(DateTime scheduledAt, string chatRoom)
        {
            InitializeComponent();
            ReservationInfoText.Text = $"{scheduledAt:yyyy년 MM월 dd일 HH:mm} · 채팅방: {chatRoom}";
        }

        public bool SuppressForToday { get; private set; }

        /// <summary>
        /// Both buttons close the dialog with DialogResult true, so a caller can only tell them
        /// apart by reading SuppressForToday afterwards.
        /// </summary>
        private void SuppressToday_Click(object sender, RoutedEventArgs e)
        {
            SuppressForToday = true;
            DialogResult = true;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
