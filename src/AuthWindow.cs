/*
 * Sign-in dialog that either logs in with a login id and password or starts a trial for this PC,
 * both through AuthService, and exposes the resulting session. The login and trial handlers pass
 * their service call to RunAsync, which stores the session and closes the dialog with true, or
 * shows the returned message. Enter in the password box reuses the login handler, and cancel
 * closes the dialog with false.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ElveLix.Services;

namespace ElveLix
{
    public partial class AuthWindow : Window
    {
        private readonly AuthService _authService;

        /// <summary>
        /// Stays null unless an attempt succeeded, so callers should read it only after the dialog
        /// returns true.
        /// </summary>
        public AuthSession? Session { get; private set; }

        public AuthWindow(AuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            Loaded += (_, _) => LoginIdBox.Focus();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Blank input stops here before any service call; the login id is trimmed when sent,
            // the password is not.
            if (string.IsNullOrWhiteSpace(LoginIdBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                ShowMessage("주문비서 이메일과 비밀번호를 입력하세요.");
                return;
            }

            await RunAsync(() => _authService.LoginAsync(
                LoginIdBox.Text.Trim(),
                PasswordBox.Password,
                Environment.MachineName));
            // Runs once the attempt returns, whether it succeeded or failed; if the action throws,
            // the exception skips this line.
            PasswordBox.Clear();
        }

        private async void Trial_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("이 PC에서 7일 체험을 시작할까요?", "7일 체험 시작",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The machine name is what ties the trial to this PC.
            await RunAsync(() => _authService.StartTrialAsync(Environment.MachineName));
        }

        private async Task RunAsync(Func<Task<AuthAttempt>> action)
        {
            // Both buttons stay disabled until the attempt finishes, so a second click (or Enter
            // in the password box) cannot start another login or trial meanwhile; the finally
            // block re-enables them even if the action throws.
            LoginButton.IsEnabled = TrialButton.IsEnabled = false;
            MessageText.Visibility = Visibility.Collapsed;
            try
            {
                var result = await action();
                // A success flag without a session is treated as a failure and falls through to
                // the message.
                if (result.Success && result.Session is not null)
                {
                    Session = result.Session;
                    // Setting DialogResult closes the dialog; Session is set first so the caller
                    // can read it afterwards. A dialog already closed with 취소 stays closed.
                    if (IsVisible) DialogResult = true;
                    return;
                }

                // A null message falls back to a generic one.
                ShowMessage(result.Message ?? "이용 권한을 확인하지 못했습니다.");
            }
            finally
            {
                LoginButton.IsEnabled = TrialButton.IsEnabled = true;
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The IsEnabled check keeps Enter from starting a second attempt while one is running.
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
            {
                // Login_Click is async void, so this call returns without waiting for the attempt.
                Login_Click(sender, new RoutedEventArgs());
            }
        }

        private void SignUp_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://service.example/signup?mode=automation")
                { UseShellExecute = true });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowMessage(string message)
        {
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }
    }
}
