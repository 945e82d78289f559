using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ElveLix.Services;

namespace ElveLix;

public partial class MainWindow : Window
{
    public ScheduleItem? SelectedSchedule { get; set; }
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    private string JobsRoot => Path.Combine(_dataRoot, "작업 보관함");
    private string ScheduleFile => Path.Combine(_dataRoot, "발송예약.txt");
    private string ExpiredScheduleLog => Path.Combine(_dataRoot, "지난예약.log");
    private string SendHistoryFile => Path.Combine(_dataRoot, "발송이력.txt");
    private string SettingsFile => Path.Combine(_dataRoot, "설정.ini");
    private string AgentPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "elvelix-helper.exe"));
    private const int MaxRecentHistoryRows = 500;
    private const long DoubleClickThresholdMilliseconds = 500;
    private readonly string _dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OB AutoSend");
    private readonly string _legacyDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "카카오톡 파일 발송 스케줄러");
    private readonly List<ScheduleItem> _allSchedules = new();
    private string? _editingFolder;
    private string? _pendingSequenceLeaderFolder;
    private string _chatRoom = "";
    private int _editingSequenceOrder;
    private bool _enableSend;
    private bool _autoOpenChatRoom = true;
    private DateOnly? _skipAutoSendOffWarningDate;
    private readonly DispatcherTimer _agentStatusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _authHeartbeatTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly DispatcherTimer _supportElapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly RemoteSupportService _remoteSupport = new();
    private readonly AuthService _authService = new();
    private AuthSession? _authSession;
    private bool _authorizationReady;
    private bool _restartAgentAfterAuthorization;
    private long _lastScheduleClickTick;
    private ScheduleItem? _lastScheduleClickItem;
    public ObservableCollection<ScheduleItem> Schedules { get; } = new();
    public ObservableCollection<SendContentElement> ContentElements { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        DatePickerUi.UseIconlessCalendar(SendDate);
        ScheduleGrid.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(ScheduleGrid_MouseDoubleClick),
            true);
        DataContext = this;
        MigrateLegacyData();
        Directory.CreateDirectory(JobsRoot);
        ReadSettings();
        AutoOpenChatRoomCheckBox.IsChecked = _autoOpenChatRoom;
        // If a helper is already running at startup, it is stopped until authorization is
        // confirmed. The flag then makes ApplyAuthorization start the helper again once auto-send
        // is allowed.
        _restartAgentAfterAuthorization = IsAgentRunning();
        if (_restartAgentAfterAuthorization)
        {
            StopAgent();
        }
        // Expired rows are pruned before LoadSchedules runs, so old bookings never show in the
        // list as in progress.
        int expiredCount = RemoveExpiredSchedulesOnStartup();
        for (int hour = 0; hour < 24; hour++) HourBox.Items.Add(hour.ToString("D2"));
        for (int minute = 0; minute < 60; minute++) MinuteBox.Items.Add(minute.ToString("D2"));
        ClearEditor();
        LoadSchedules();
        _agentStatusTimer.Tick += (_, _) => UpdateAgentStatus();
        _agentStatusTimer.Start();
        UpdateAgentStatus();
        _authHeartbeatTimer.Tick += async (_, _) => await RefreshAuthorizationAsync(silent: true);
        _supportElapsedTimer.Tick += (_, _) => UpdateSupportElapsed();
        // The stop callback is moved onto the UI thread before any overlay is changed.
        _remoteSupport.Stopped += (_, _) => Dispatcher.Invoke(() => HideSupportUi("원격지원 연결이 종료되었습니다."));
        Loaded += async (_, _) => await InitializeAuthorizationAsync();
        if (expiredCount > 0)
        {
            StatusText.Text = $"지난 예약 {expiredCount}건은 재실행 발송 대상에서 제외했습니다.";
        }
        Closed += (_, _) =>
        {
            _agentStatusTimer.Stop();
            _authHeartbeatTimer.Stop();
            _supportElapsedTimer.Stop();
            _remoteSupport.Dispose();
        };
    }
    private async Task InitializeAuthorizationAsync()
    {
        var restored = await _authService.TryRestoreAsync();
        if (restored.Success && restored.Session != null)
        {
            ApplyAuthorization(restored.Session, restored.Message);
            return;
        }
        // A stored session is cleared only when the server rejected it. A network failure keeps
        // the session so a later attempt can restore it.
        if (!string.IsNullOrWhiteSpace(restored.Message) && !restored.IsNetworkIssue)
        {
            _authService.ClearSession();
        }
        StopAgent();
        StatusText.Text = restored.IsNetworkIssue
            ? "인터넷에 연결한 뒤 주문비서 로그인 또는 7일 체험을 시작해 주세요."
            : "주문비서 로그인 또는 7일 체험이 필요합니다.";
        ShowAuthorizationDialog();
    }

    private void ShowAuthorizationDialog()
    {
        var dialog = new AuthWindow(_authService) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Session != null)
        {
            ApplyAuthorization(dialog.Session);
            return;
        }
        _authorizationReady = false;
        _authSession = null;
        UpdateAuthorizationUi();
        StopAgent();
        StatusText.Text = "로그인 또는 7일 체험을 시작하면 예약과 자동발송을 사용할 수 있습니다.";
    }

    private void ApplyAuthorization(AuthSession session, string? status = null)
    {
        _authSession = session;
        // Only a license whose status is "active" counts as authorized. Any other status, such as
        // "expired", leaves the window unauthorized while the session object is still kept for the
        // messages shown to the user.
        _authorizationReady = session.License.Status.Equals("active", StringComparison.OrdinalIgnoreCase);
        UpdateAuthorizationUi();
        if (!_authorizationReady || session.License.CanAutoSend != true)
        {
            StopAgent();
        }
        if (_authorizationReady)
        {
            _authHeartbeatTimer.Start();
        }
        if (_restartAgentAfterAuthorization && CanAutoSend())
        {
            _restartAgentAfterAuthorization = false;
            StartAgent(showDialog: false);
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusText.Text = status;
        }
        else if (_authorizationReady)
        {
            StatusText.Text = AuthorizationSummary();
        }
    }

    private async Task RefreshAuthorizationAsync(bool silent)
    {
        if (_authSession == null)
        {
            return;
        }
        // The heartbeat tells the server whether this PC is actually sending right now, meaning
        // the helper is running and the toggle is on.
        var result = await _authService.HeartbeatAsync(_authSession, IsAgentRunning() && _enableSend);
        if (result.Success && result.Session != null)
        {
            ApplyAuthorization(result.Session, silent ? null : "이용 권한을 새로 확인했습니다.");
            if (IsAgentRunning())
            {
                WriteMacroConfig();
            }
            return;
        }
        // A network failure keeps the current authorization as it is. Only an answer from the
        // server that rejects the session revokes it and stops the helper.
        if (!result.IsNetworkIssue)
        {
            _authorizationReady = false;
            UpdateAuthorizationUi();
            StopAgent();
            if (!silent)
            {
                MessageBox.Show(result.Message ?? "이용 권한이 종료되었습니다.", "이용 권한 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else if (!silent)
        {
            MessageBox.Show(result.Message ?? "서버에 연결하지 못했습니다.", "이용 권한 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool CanCreateSchedule() => _authorizationReady
        && _authSession?.License is { } license
        && license.Status.Equals("active", StringComparison.OrdinalIgnoreCase)
        && (license.CanCreateSchedule ?? license.CanAutoSend == true);

    private bool CanAutoSend() => _authorizationReady
        && _authSession?.License is { } license
        && license.Status.Equals("active", StringComparison.OrdinalIgnoreCase)
        && license.CanAutoSend == true;

    private bool RequirePermission(bool automaticSending)
    {
        if (automaticSending ? CanAutoSend() : CanCreateSchedule())
        {
            return true;
        }
        MessageBox.Show(
            _authSession?.License.Status.Equals("expired", StringComparison.OrdinalIgnoreCase) == true
                ? "체험 기간이 종료되었습니다. 주문비서 로그인 또는 이용 권한이 필요합니다."
                : automaticSending
                    ? "현재 계정에는 자동발송 권한이 없습니다. 주문비서 관리자에게 권한을 요청하세요."
                    : "현재 계정에는 예약 생성 권한이 없습니다. 주문비서 관리자에게 권한을 요청하세요.",
            "이용 권한 필요", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void UpdateAuthorizationUi()
    {
        if (!_authorizationReady || _authSession == null)
        {
            LogoutButton.Visibility = Visibility.Collapsed;
            AccountButton.Content = "로그인 필요";
            AccountButton.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B45309"));
            AccountButton.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FBBF24"));
            AccountButton.ToolTip = "누르면 주문비서 로그인 또는 7일 체험을 시작합니다.";
            UpdateAgentStatus();
            return;
        }

        if (_authSession.License.Plan.Equals("trial", StringComparison.OrdinalIgnoreCase))
        {
            // The days left are rounded up and never go below zero. For example, 1.2 days left
            // shows D-2, and a trial end that has already passed shows D-0.
            int days = _authSession.License.TrialEndsAt is DateTimeOffset endsAt
                ? Math.Max(0, (int)Math.Ceiling((endsAt - DateTimeOffset.Now).TotalDays))
                : 0;
            AccountButton.Content = $"체험판 사용 중 (D-{days})";
            AccountButton.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0066D6"));
            AccountButton.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0066D6"));
            AccountButton.ToolTip = "7일 체험 이용 권한입니다. 누르면 권한을 다시 확인합니다.";
        }
        else
        {
            AccountButton.Content = "주문비서 회원";
            AccountButton.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#15803D"));
            AccountButton.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4ADE80"));
            AccountButton.ToolTip = "주문비서 회원 권한입니다. 누르면 권한을 다시 확인합니다.";
        }
        LogoutButton.Visibility = Visibility.Visible;
        UpdateAgentStatus();
    }

    private string AuthorizationSummary()
    {
        if (_authSession?.License.Plan.Equals("trial", StringComparison.OrdinalIgnoreCase) == true
            && _authSession.License.TrialEndsAt is DateTimeOffset endsAt)
        {
            return $"7일 체험 사용 중 · {endsAt.LocalDateTime:MM월 dd일 HH:mm}까지";
        }
        var user = _authSession?.User;
        if (user != null)
        {
            string name = user.Name;
            if (!string.IsNullOrWhiteSpace(user.CompanyName))
            {
                return $"{user.CompanyName} · {name}님으로 로그인했습니다.";
            }
            return $"{name}님으로 로그인했습니다.";
        }
        return "주문비서 이용 권한이 확인되었습니다.";
    }

    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        if (_authorizationReady)
        {
            await RefreshAuthorizationAsync(silent: false);
            return;
        }
        ShowAuthorizationDialog();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "로그아웃할까요?\n\n이 PC에 저장된 로그인 토큰만 삭제됩니다. 예약·작업 보관함·발송 이력은 그대로 유지됩니다.",
            "주문비서 로그아웃",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        StopAgent();
        _enableSend = false;
        SaveSettings();
        WriteMacroConfig();
        _authService.ClearSession();
        _authSession = null;
        _authorizationReady = false;
        _authHeartbeatTimer.Stop();
        UpdateAuthorizationUi();
        StatusText.Text = "로그아웃했습니다. 자동발송은 꺼졌으며 예약과 발송 이력은 보관됩니다.";
        ShowAuthorizationDialog();
    }

    private void MigrateLegacyData()
    {
        // Data is copied from the old folder only the first time, when the new data root does not
        // exist yet. Nothing is deleted from the old location.
        if (Directory.Exists(_dataRoot) || !Directory.Exists(_legacyDataRoot))
        {
            return;
        }
        try
        {
            CopyDirectory(_legacyDataRoot, _dataRoot);
        }
        catch (Exception ex)
        {
            MessageBox.Show("기존 예약 자료를 새 저장 위치로 복사하지 못했습니다.\n" + ex.Message + "\n\n기존 자료는 삭제되지 않았습니다.", "자료 이전 안내", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            // Copying never overwrites an existing file. A file that already exists at the
            // destination makes the copy throw, and the caller reports this as a failed migration.
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false);
        }
        foreach (string directory in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }

    private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    private static string SafeName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new(value.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        clean = clean.Trim().Trim('.');
        // Characters that are not allowed in file names become spaces. Leading and trailing dots
        // are trimmed, the name is cut to 50 characters, and a name left empty falls back to a
        // default.
        return string.IsNullOrWhiteSpace(clean) ? "파일발송" : (clean.Length <= 50 ? clean : clean[..50]);
    }

    private static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
    private static void WriteText(string path, string text) => File.WriteAllText(path, text, new UTF8Encoding(false));
    private static string? CoverIn(string folder) => Directory.Exists(folder) ? Directory.EnumerateFiles(folder).FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals("커버", StringComparison.OrdinalIgnoreCase) && IsImage(p)) : null;
    private static IEnumerable<string> ImagesIn(string folder) => Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Where(p => IsImage(p) && !Path.GetFileNameWithoutExtension(p).Equals("커버", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p) : Array.Empty<string>();

    private void ReadSettings()
    {
        if (!File.Exists(SettingsFile)) return;
        foreach (string line in File.ReadLines(SettingsFile, Encoding.UTF8))
        {
            var parts = line.Split('=', 2);
            if (parts.Length != 2) continue;
            if (parts[0] == "ChatRoom") _chatRoom = parts[1].Trim();
            if (parts[0] == "EnableSend") _enableSend = parts[1] == "1";
            if (parts[0] == "AutoOpenChatRoom") _autoOpenChatRoom = parts[1] != "0";
            if (parts[0] == "SkipAutoSendOffWarningDate"
                && DateOnly.TryParseExact(parts[1].Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly warningDate))
            {
                _skipAutoSendOffWarningDate = warningDate;
            }
        }
    }
    private void SaveSettings()
    {
        WriteText(SettingsFile, $"ChatRoom={_chatRoom}\nEnableSend={(_enableSend ? "1" : "0")}\nAutoOpenChatRoom={(_autoOpenChatRoom ? "1" : "0")}\nSkipAutoSendOffWarningDate={_skipAutoSendOffWarningDate:yyyy-MM-dd}\n");
    }
    private string WriteMacroConfig()
    {
        SaveSettings();
        string path = Path.Combine(_dataRoot, "발송기설정.ini");
        // Both flags written for the helper need the user toggle and the permission check
        // together. A permission that is lost turns sending off even when the toggle is still on.
        bool allow = _enableSend && CanAutoSend();
        DateTimeOffset permitExpiresAt = GetAutoSendPermitExpiry();
        // ChatRoom is always written as 1 here. The room the helper uses comes from each schedule
        // row, not from this file.
        WriteText(path, $"[General]\nEnableSend={(allow ? "1" : "0")}\nCanAutoSend={(allow ? "1" : "0")}\nPermitExpiresAt={permitExpiresAt:yyyyMMddHHmmss}\nScheduleFile={ScheduleFile}\nHistoryFile={SendHistoryFile}\nChatRoom=1\nAutoOpenChatRoom={(_autoOpenChatRoom ? "1" : "0")}\nPollSeconds=10\nGroupedDelaySeconds=2\nMaxLateMinutes=10\nInputBottomOffset=55\nAttachmentX=87\nAttachmentBottomOffset=25\nTextDelayMs=800\nImageDialogDelayMs=1800\nBetweenMessagesMs=1500\n");
        return path;
    }
    private DateTimeOffset GetAutoSendPermitExpiry()
    {
        if (_authSession == null || !CanAutoSend())
        {
            // Without a session or without the send permission, the expiry is set to now, so the
            // helper's permit has already run out.
            return DateTimeOffset.Now;
        }
        // The helper is allowed to send for at most 72 hours after the last successful server
        // check, and never past the end of the trial. For example, a check 10 hours before the
        // trial ends gives an expiry at the trial's end, not 72 hours later.
        var expires = _authSession.LastVerifiedAt.AddHours(72);
        if (_authSession.License.TrialEndsAt is DateTimeOffset trialEnds)
        {
            expires = expires < trialEnds ? expires : trialEnds;
        }
        return expires;
    }
    /// <summary>
    /// At startup, every row whose time is already before now is moved out of the schedule file
    /// into the expired log. This stops the helper from sending old bookings late when it starts.
    /// Rows whose time cannot be parsed stay in the schedule file.
    /// </summary>
    private int RemoveExpiredSchedulesOnStartup()
    {
        if (!File.Exists(ScheduleFile)) return 0;
        var startupTime = DateTime.Now;
        var activeLines = new List<string>();
        var expiredLines = new List<string>();
        foreach (string line in File.ReadLines(ScheduleFile, Encoding.UTF8))
        {
            string[] parts = line.Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length >= 2
                && DateTime.TryParseExact(parts[0], new[] { "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime scheduledAt)
                && scheduledAt < startupTime)
            {
                expiredLines.Add(line);
            }
            else
            {
                activeLines.Add(line);
            }
        }
        if (expiredLines.Count == 0) return 0;
        // The schedule file is rewritten only when at least one row expired. When nothing expired,
        // the file is left exactly as it was.
        WriteText(ScheduleFile, string.Join(Environment.NewLine, activeLines));
        IEnumerable<string> archive = expiredLines
            .Select(line => $"{startupTime:yyyy-MM-dd HH:mm:ss} | 앱 시작 시 만료 제외 | {line}");
        File.AppendAllLines(ExpiredScheduleLog, archive, new UTF8Encoding(false));
        return expiredLines.Count;
    }
    private void LoadSchedules()
    {
        Schedules.Clear(); _allSchedules.Clear();
        Dictionary<string, SendHistoryItem> histories = ReadSendHistory();
        int activeScheduleCount = 0;
        var groupSizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(ScheduleFile))
        {
            foreach (string line in File.ReadLines(ScheduleFile, Encoding.UTF8))
            {
                var parts = line.Split('|', StringSplitOptions.TrimEntries);
                if (parts.Length < 2) continue;
                if (!DateTime.TryParseExact(parts[0], new[] { "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) continue;
                string folder = parts[1];
                string room = parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2] : "1";
                string group = parts.Length >= 4 ? parts[3] : "";
                int order = parts.Length >= 5 && int.TryParse(parts[4], out int parsedOrder) ? parsedOrder : 0;
                // Older rows may carry a group but no order. These rows are numbered 1, 2, 3… in
                // file order within their group. The numbering reads only the counter and never
                // the explicit orders, so a group mixing numbered and unnumbered rows can end up
                // with duplicate orders.
                if (!string.IsNullOrWhiteSpace(group) && order <= 0)
                {
                    // If the group is not in the dictionary yet, TryGetValue leaves order at 0, so
                    // the increment on the next line makes the first unnumbered row 1.
                    groupSizes.TryGetValue(group, out order);
                    groupSizes[group] = ++order;
                }
                var (imageCount, textCount) = ContentElementStore.Count(ContentElementStore.Read(folder));
                string signature = ScheduleSignature(when, folder, room);
                bool hasResult = histories.TryGetValue(signature, out SendHistoryItem? result);
                // A row with no history entry whose time has already passed is treated as handed
                // to the helper and still waiting for a result, not as still scheduled.
                string status = hasResult ? result!.DisplayStatus : (when < DateTime.Now ? "발송 처리 중" : "예약됨");
                if (!string.IsNullOrWhiteSpace(group)) status += " · 연속 발송";
                _allSchedules.Add(new ScheduleItem(
                    when,
                    folder,
                    DisplayTitle(folder),
                    room,
                    group,
                    "없음",
                    imageCount,
                    textCount.ToString(CultureInfo.InvariantCulture),
                    status,
                    hasResult,
                    hasResult ? result!.ResultAt : null,
                    order));
                if (!hasResult)
                {
                    activeScheduleCount++;
                }
            }
        }
        // History entries that match no pending row still appear in the list. They have no
        // sequence group and always have IsHistory set.
        foreach (SendHistoryItem result in histories.Values.Where(result =>
            !_allSchedules.Any(item => ScheduleSignature(item.When, item.Folder, item.ChatRoom) == result.Signature)))
        {
            var (imageCount, textCount) = ContentElementStore.Count(ContentElementStore.Read(result.Folder));
            _allSchedules.Add(new ScheduleItem(
                result.ScheduledAt,
                result.Folder,
                DisplayTitle(result.Folder),
                result.ChatRoom,
                "",
                "없음",
                imageCount,
                textCount.ToString(CultureInfo.InvariantCulture),
                result.DisplayStatus,
                isHistory: true,
                result.ResultAt));
        }
        ScheduleCountText.Text = $"예약 {activeScheduleCount}건 · 최근 이력 {histories.Count}건";
        ApplyScheduleFilter();
    }

    private void ApplyScheduleFilter()
    {
        // This handler can fire while InitializeComponent is still building the controls, before
        // the named elements exist.
        if (EmptySchedulePanel == null)
        {
            return;
        }
        string filter = (HistoryFilterBox?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "전체";
        string[] searchTerms = (HistorySearchBox?.Text ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var visibleItems = _allSchedules.Where(item => filter switch
        {
            "예약됨" => item.Status.StartsWith("예약됨", StringComparison.Ordinal),
            "처리 중" => item.Status.StartsWith("발송 처리 중", StringComparison.Ordinal),
            "발송됨" => item.Status.StartsWith("발송됨", StringComparison.Ordinal),
            "발송 실패" => item.Status.StartsWith("발송 실패", StringComparison.Ordinal),
            "미발송" => item.Status.StartsWith("미발송", StringComparison.Ordinal),
            _ => true
        }).Where(item => MatchesSearch(item, searchTerms))
          .OrderBy(item => item.IsHistory)
          .ThenBy(item => item.IsHistory ? -item.ResultAt.Ticks : item.When.Ticks);
        Schedules.Clear();
        foreach (var item in visibleItems)
        {
            Schedules.Add(item);
        }
        EmptySchedulePanel.Visibility = Schedules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        bool hasSearch = searchTerms.Length > 0;
        EmptyScheduleTitle.Text = hasSearch ? "검색 결과가 없습니다" : "아직 예약·발송 이력이 없어요";
        EmptyScheduleDescription.Text = hasSearch
            ? "다른 검색어나 필터를 사용해 보세요."
            : "왼쪽에서 파일과 시간을 선택해 첫 예약을 만들어 보세요.";
    }
    private static bool MatchesSearch(ScheduleItem item, IReadOnlyCollection<string> searchTerms)
    {
        if (searchTerms.Count == 0)
        {
            return true;
        }
        string searchTarget = $"{item.DisplayTime} {item.Title} {item.ChatRoom} {item.ContentSummary} {item.Status}";
        // Every search word must appear somewhere in the row's text. Case is ignored using the
        // current culture.
        return searchTerms.All(term => searchTarget.Contains(term, StringComparison.CurrentCultureIgnoreCase));
    }
    /// <summary>
    /// Folder names of 14 characters or fewer are shown as they are, because they have no prefix to
    /// strip.
    /// </summary>
    private static string DisplayTitle(string folder) { string name = Path.GetFileName(folder); return name.Length > 14 ? name[14..] : name; }
    /// <summary>
    /// The same send is recognised in the schedule file and the history file by this key. The time
    /// is formatted to the second, and the folder and room are lower-cased, with trailing slashes
    /// dropped from the folder. For example, a send at 09:30:00 to folder "C:\Jobs\A\" and room "
    /// Team " gives "…093000|c:\jobs\a|team".
    /// </summary>
    private static string ScheduleSignature(DateTime when, string folder, string chatRoom) => $"{when:yyyyMMddHHmmss}|{folder.TrimEnd('\\', '/').ToLowerInvariant()}|{chatRoom.Trim().ToLowerInvariant()}";
    private Dictionary<string, SendHistoryItem> ReadSendHistory()
    {
        var results = new Dictionary<string, SendHistoryItem>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(SendHistoryFile)) return results;

        // Only the newest 500 history lines are kept. Each time the queue is full, the oldest line
        // is dropped before the new one is added, so a 1,200-line file leaves lines 701–1200.
        var recentLines = new Queue<string>(MaxRecentHistoryRows);
        foreach (string line in File.ReadLines(SendHistoryFile, Encoding.UTF8))
        {
            if (recentLines.Count == MaxRecentHistoryRows)
            {
                recentLines.Dequeue();
            }
            recentLines.Enqueue(line);
        }

        foreach (string line in recentLines)
        {
            string[] parts = line.Split('|', StringSplitOptions.TrimEntries);
            // A history line needs six fields: result time, status, the scheduled time as
            // yyyyMMddHHmmss, folder, room and one more field. Lines in any other shape are
            // skipped silently.
            if (parts.Length >= 6
                && DateTime.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime resultAt)
                && DateTime.TryParseExact(parts[2], "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime scheduledAt))
            {
                var result = new SendHistoryItem(resultAt, parts[1], scheduledAt, parts[3], parts[4], parts[5]);
                // The dictionary is indexed by signature and later lines overwrite earlier ones,
                // so the newest result for a given send is the one shown.
                results[result.Signature] = result;
            }
        }
        return results;
    }
    /// <summary>
    /// Pending rows are written sorted by time, then plain items before chained ones, then by group
    /// and order, so each group's rows stay together in send order. The group and order fields are
    /// appended only for chained items, which keeps plain rows at three fields. The method then
    /// reloads everything, so any ScheduleItem reference held before the call points to a replaced
    /// instance.
    /// </summary>
    private void SaveSchedules() { WriteText(ScheduleFile, string.Join(Environment.NewLine, _allSchedules.Where(x => !x.IsHistory).OrderBy(x => x.When).ThenBy(x => x.IsSequential ? 1 : 0).ThenBy(x => x.SequenceGroup, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.SequenceOrder).Select(x => $"{x.When:yyyy'-'MM'-'dd HH:mm:ss} | {x.Folder} | {x.ChatRoom}" + (string.IsNullOrWhiteSpace(x.SequenceGroup) ? "" : $" | {x.SequenceGroup} | {x.SequenceOrder}")))); LoadSchedules(); }
    private void ClearEditor() { _editingFolder = null; _pendingSequenceLeaderFolder = null; ContentElements.Clear(); TitleBox.Text = ""; ChatRoomBox.Text = _chatRoom; SequenceGroupBox.Text = ""; _editingSequenceOrder = 0; SetScheduledTime(DateTime.Now.AddMinutes(10)); SaveButton.Content = "예약 저장"; RefreshElements(); }
    private void RefreshElements()
    {
        ElementCountText.Text = $" · {ContentElements.Count}개";
        EmptyElementsText.Visibility = ContentElements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void LoadToEditor(ScheduleItem item)
    {
        _editingFolder = item.Folder; _pendingSequenceLeaderFolder = null; ContentElements.Clear();
        foreach (var element in ContentElementStore.Read(item.Folder)) ContentElements.Add(element);
        TitleBox.Text = item.Title;
        ChatRoomBox.Text = item.ChatRoom;
        SequenceGroupBox.Text = item.SequenceGroup;
        _editingSequenceOrder = item.SequenceOrder;
        SetScheduledTime(item.When);
        SaveButton.Content = "변경 저장";
        StatusText.Text = "선택한 예약을 수정하고 있습니다.";
        RefreshElements();
    }
    private DateTime? ReadScheduledTime()
    {
        if (SendDate.SelectedDate is not { } date || !int.TryParse(HourBox.SelectedItem?.ToString(), out int hour) || !int.TryParse(MinuteBox.SelectedItem?.ToString(), out int minute)) return null;
        return date.Date.AddHours(hour).AddMinutes(minute);
    }
    private void SetScheduledTime(DateTime value)
    {
        // The picker stores only whole minutes, so seconds and milliseconds are dropped. For
        // example, 10:07:45.300 becomes 10:07.
        value = value.AddSeconds(-value.Second).AddMilliseconds(-value.Millisecond);
        SendDate.SelectedDate = value.Date;
        HourBox.SelectedItem = value.Hour.ToString("D2");
        MinuteBox.SelectedItem = value.Minute.ToString("D2");
    }
    private string CreateJobFolder(string title, DateTime when)
    {
        // The folder name starts with a 14-character "yyyyMMdd_HHmm_" prefix. DisplayTitle strips
        // exactly this prefix.
        string baseName = $"{when:yyyyMMdd_HHmm}_{SafeName(title)}";
        string path = Path.Combine(JobsRoot, baseName);
        int number = 2;
        while (Directory.Exists(path)) path = Path.Combine(JobsRoot, $"{baseName}_{number++}");
        Directory.CreateDirectory(path);
        return path;
    }
    private void AddElement_Click(object sender, RoutedEventArgs e)
    {
        var window = new ContentElementWindow { Owner = this };
        if (window.ShowDialog() != true || window.Result == null) return;
        ContentElements.Add(window.Result);
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            // A title is filled in only while the title box is empty. It comes from the first
            // image's file name or the first non-blank line of text.
            TitleBox.Text = window.Result.Type == ContentElementType.Image
                ? Path.GetFileNameWithoutExtension(window.Result.ImagePaths[0])
                : window.Result.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "메시지 발송";
        }
        RefreshElements();
    }
    private void EditElement_Click(object sender, RoutedEventArgs e)
    {
        if (ElementsList.SelectedItem is not SendContentElement selected) return;
        int index = ContentElements.IndexOf(selected);
        var window = new ContentElementWindow(selected) { Owner = this };
        if (window.ShowDialog() != true || window.Result == null) return;
        ContentElements[index] = window.Result;
        ElementsList.SelectedIndex = index;
        RefreshElements();
    }
    private void MoveElementUp_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SendContentElement element) return;
        int index = ContentElements.IndexOf(element);
        if (index > 0) ContentElements.Move(index, index - 1);
    }
    private void MoveElementDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SendContentElement element) return;
        int index = ContentElements.IndexOf(element);
        if (index >= 0 && index < ContentElements.Count - 1) ContentElements.Move(index, index + 1);
    }
    private void RemoveElement_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SendContentElement element) return;
        ContentElements.Remove(element);
        RefreshElements();
    }
    private void ClearEditor_Click(object sender, RoutedEventArgs e) => ClearEditor();
    private void CreateSequentialReservation_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleItem anchor || anchor.IsHistory)
        {
            MessageBox.Show("먼저 오른쪽 목록에서 이어서 보낼 예약을 선택하세요.", "연속 메시지 예약");
            return;
        }
        // The one-minute margin here matches the margin SaveCurrentReservation applies when it
        // validates the time.
        if (anchor.When < DateTime.Now.AddMinutes(-1))
        {
            MessageBox.Show("이미 지난 예약에는 연속 메시지를 추가할 수 없습니다.", "연속 메시지 예약");
            return;
        }
        string group = string.IsNullOrWhiteSpace(anchor.SequenceGroup) ? $"seq-{Guid.NewGuid():N}" : anchor.SequenceGroup;
        _pendingSequenceLeaderFolder = string.IsNullOrWhiteSpace(anchor.SequenceGroup) ? anchor.Folder : null;
        // A new chain starts its follower at 2, because the anchor becomes 1. An existing group
        // gets one more than its highest order. History rows count toward this highest order.
        int nextOrder = _pendingSequenceLeaderFolder != null
            ? 2
            : _allSchedules.Where(item => item.SequenceGroup.Equals(group, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.SequenceOrder)
                .DefaultIfEmpty()
                .Max() + 1;
        _editingFolder = null;
        ContentElements.Clear();
        TitleBox.Text = "";
        ChatRoomBox.Text = anchor.ChatRoom;
        SequenceGroupBox.Text = group;
        _editingSequenceOrder = nextOrder;
        SetScheduledTime(anchor.When);
        SaveButton.Content = "연속 저장";
        StatusText.Text = $"‘{anchor.Title}’ 발송이 끝난 2초 뒤 이어 보낼 {nextOrder}번째 메시지를 작성합니다.";
        RefreshElements();
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) { LoadSchedules(); StatusText.Text = "예약 및 발송 이력을 새로 읽었습니다."; }
    private void HistoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyScheduleFilter();
    private void HistorySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (HistorySearchHint != null)
        {
            HistorySearchHint.Visibility = string.IsNullOrEmpty(HistorySearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        ApplyScheduleFilter();
    }
    private void ClearHistorySearch_Click(object sender, RoutedEventArgs e)
    {
        HistorySearchBox.Clear();
        HistorySearchBox.Focus();
    }
    private void QuickTime_Click(object sender, RoutedEventArgs e) { int minutes = int.Parse(((Button)sender).Tag.ToString()!); SetScheduledTime(DateTime.Now.AddMinutes(minutes)); }
    private void NextHour_Click(object sender, RoutedEventArgs e) { var now = DateTime.Now; SetScheduledTime(new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1)); }
    private void ScheduleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DuplicateSelectionButton.IsEnabled = ScheduleGrid.SelectedItems.Count == 1;
        if (ScheduleGrid.SelectedItem is not ScheduleItem item)
        {
            SequentialReservationButton.IsEnabled = false;
            return;
        }
        SequentialReservationButton.IsEnabled = !item.IsHistory && item.When >= DateTime.Now.AddMinutes(-1);
        if (item.IsHistory)
        {
            StatusText.Text = "발송 이력입니다. 결과만 확인할 수 있으며 수정·취소할 수 없습니다.";
            return;
        }
        LoadToEditor(item);
    }
    private void ScheduleGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DataGrid may handle the double-click itself, so use a tunneling preview event.
        DependencyObject? source = ScheduleGrid.InputHitTest(e.GetPosition(ScheduleGrid)) as DependencyObject;
        while (source != null && source is not DataGridRow)
        {
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        if (source is not DataGridRow { Item: ScheduleItem item })
        {
            return;
        }

        // The click time and row are tracked here because this handler receives single presses.
        // Two presses on the same row within 500 ms count as one double click, and the record is
        // then reset so a third press starts a new pair.
        long now = Environment.TickCount64;
        bool isDoubleClick = ReferenceEquals(_lastScheduleClickItem, item)
            && now - _lastScheduleClickTick <= DoubleClickThresholdMilliseconds;
        _lastScheduleClickItem = item;
        _lastScheduleClickTick = now;
        if (!isDoubleClick)
        {
            return;
        }
        _lastScheduleClickItem = null;
        _lastScheduleClickTick = 0;

        bool canEdit = IsEditableReservation(item);
        var detailWindow = new ScheduleDetailWindow(
            item,
            ContentElementStore.Read(item.Folder),
            canEdit)
        { Owner = this };
        detailWindow.SaveRequested = detail => SaveReservationFromDetail(item, detail);
        // The event is marked handled before the modal window opens, so the grid does not also
        // process the press.
        e.Handled = true;
        if (detailWindow.ShowDialog() != true)
        {
            return;
        }

        // SaveSchedules rebuilt the list, so the edited row is looked up again by folder instead
        // of reusing the old instance.
        var updatedItem = Schedules.FirstOrDefault(entry => !entry.IsHistory
            && entry.Folder.Equals(item.Folder, StringComparison.OrdinalIgnoreCase));
        if (updatedItem != null)
        {
            ScheduleGrid.SelectedItem = updatedItem;
            ScheduleGrid.ScrollIntoView(updatedItem);
            LoadToEditor(updatedItem);
        }
        StatusText.Text = $"‘{detailWindow.ReservationTitle}’ 예약 상세 내용을 저장했습니다.";
    }

    private void DuplicateSelected_Click(object sender, RoutedEventArgs e)
    {
        var items = ScheduleGrid.SelectedItems.Cast<ScheduleItem>().Distinct().ToList();
        if (items.Count != 1)
        {
            MessageBox.Show("복제할 항목을 하나만 선택하세요.", "선택 항목 복제",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ScheduleItem source = items[0];
        // Elements whose text is blank or whose image files are all gone are dropped before
        // copying. Clones are taken so that edits do not touch the source folder's list.
        var sourceElements = ContentElementStore.Read(source.Folder)
            .Where(element => element.Type == ContentElementType.Text
                ? !string.IsNullOrWhiteSpace(element.Text)
                : element.ImagePaths.Any(File.Exists))
            .Select(element => element.Clone())
            .ToList();
        if (sourceElements.Count == 0)
        {
            MessageBox.Show("복제할 발송 요소를 찾을 수 없습니다.\n작업 보관함에서 원본 파일이 삭제되었는지 확인하세요.",
                "항목을 복제할 수 없음", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _editingFolder = null;
        _pendingSequenceLeaderFolder = null;
        _editingSequenceOrder = 0;
        SequenceGroupBox.Text = "";
        ContentElements.Clear();
        foreach (SendContentElement element in sourceElements)
        {
            ContentElements.Add(element);
        }
        TitleBox.Text = string.IsNullOrWhiteSpace(source.Title) ? "복제 예약" : source.Title + " 복사본";
        ChatRoomBox.Text = source.ChatRoom;
        // A source time that is less than a minute away, or already past, is replaced with ten
        // minutes from now.
        SetScheduledTime(source.When > DateTime.Now.AddMinutes(1)
            ? source.When
            : DateTime.Now.AddMinutes(10));
        SaveButton.Content = "예약 저장";
        RefreshElements();
        TitleBox.Focus();
        TitleBox.CaretIndex = TitleBox.Text.Length;
        StatusText.Text = "선택한 항목을 새 예약으로 복제했습니다. 발송 일시를 확인한 뒤 예약 저장을 누르세요.";
    }

    private void ScheduleGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source != null && source is not DataGridRow)
        {
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        if (source is DataGridRow row)
        {
            ScheduleGrid.SelectedItem = row.Item;
            row.Focus();
        }
    }

    private bool SaveReservationFromDetail(ScheduleItem item, ScheduleDetailWindow detail)
    {
        if (!RequirePermission(false))
        {
            return false;
        }
        if (!IsEditableReservation(item)
            || ReadSendHistory().ContainsKey(ScheduleSignature(item.When, item.Folder, item.ChatRoom)))
        {
            LoadSchedules();
            MessageBox.Show("이미 발송이 시작되었거나 완료된 예약은 수정할 수 없습니다.",
                "수정할 수 없음");
            return false;
        }
        if (detail.ScheduledAt is not DateTime scheduledAt)
        {
            return false;
        }

        _editingFolder = item.Folder;
        _editingSequenceOrder = item.SequenceOrder;
        ContentElements.Clear();
        foreach (SendContentElement element in detail.ContentElements)
        {
            ContentElements.Add(element.Clone());
        }
        TitleBox.Text = detail.ReservationTitle;
        ChatRoomBox.Text = detail.ChatRoom;
        SequenceGroupBox.Text = item.SequenceGroup;
        SetScheduledTime(scheduledAt);
        RefreshElements();

        return SaveCurrentReservation(scheduledAt, createNew: false,
            out _, out _);
    }

    private static bool IsEditableReservation(ScheduleItem item)
    {
        // Only pending rows in the future whose status still starts with "예약됨" can be edited.
        // Items already handed to the helper are excluded.
        return !item.IsHistory
            && item.When > DateTime.Now
            && item.Status.StartsWith("예약됨", StringComparison.Ordinal);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission(false))
        {
            return;
        }
        if (ReadScheduledTime() is not DateTime when)
        {
            MessageBox.Show("발송 날짜와 시간을 선택하세요.", "입력 확인");
            return;
        }
        string? editingFolder = _editingFolder;
        if (SaveCurrentReservation(when, createNew: false, out string title, out string chatRoom))
        {
            // After a new item is saved it has no known folder, so it is found by time, title and
            // room. When several items match, the last one is taken.
            var savedItem = editingFolder != null
                ? Schedules.FirstOrDefault(item => item.Folder == editingFolder)
                : Schedules.LastOrDefault(item => item.When == when && item.Title == title && item.ChatRoom == chatRoom);
            if (savedItem != null)
            {
                ScheduleGrid.SelectedItem = savedItem;
                ScheduleGrid.ScrollIntoView(savedItem);
                LoadToEditor(savedItem);
            }
            StatusText.Text = $"‘{title}’ 예약을 저장했습니다.";
            ShowReservationSavedNotice(when, chatRoom);
        }
    }

    private void ShowReservationSavedNotice(DateTime scheduledAt, string chatRoom)
    {
        // When the warning has been turned off for today, or sending is already on, a plain
        // confirmation is shown instead.
        if (IsAutomaticSendingOn()
            || _skipAutoSendOffWarningDate.GetValueOrDefault() == DateOnly.FromDateTime(DateTime.Today))
        {
            MessageBox.Show($"예약을 저장했습니다.\n{scheduledAt:yyyy년 MM월 dd일 HH:mm}\n채팅방: {chatRoom}", "저장 완료");
            return;
        }

        var notice = new AutoSendOffWarningWindow(scheduledAt, chatRoom) { Owner = this };
        notice.ShowDialog();
        if (notice.SuppressForToday)
        {
            _skipAutoSendOffWarningDate = DateOnly.FromDateTime(DateTime.Today);
            SaveSettings();
            StatusText.Text = "자동발송 OFF 안내를 오늘은 다시 표시하지 않습니다.";
        }
    }
    private void SendInTenSeconds_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission(true))
        {
            return;
        }
        // Sending in ten seconds needs the toggle on as well as the permission. Otherwise the
        // booking would be saved but never sent.
        if (!_enableSend)
        {
            MessageBox.Show("우측 상단의 ‘자동발송 OFF’ 버튼을 눌러 자동발송을 먼저 켜세요.", "실제 발송이 꺼져 있습니다");
            return;
        }
        var when = DateTime.Now.AddSeconds(10);
        var confirm = MessageBox.Show($"현재 작성한 발송 요소를 목록 순서대로 10초 뒤 지정한 채팅방에 보냅니다.\n\n계속할까요?", "10초 뒤 전송", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        if (SaveCurrentReservation(when, createNew: true, out string title, out string room))
        {
            ClearEditor();
            StartAgent(showDialog: false);
            StatusText.Text = $"‘{title}’을(를) 10초 뒤 {room} 방으로 전송합니다.";
            MessageBox.Show($"전송을 준비했습니다.\n{when:HH:mm:ss}에 ‘{room}’ 방으로 발송합니다.\n카카오톡 채팅창을 별도 창으로 열어 두세요.", "10초 뒤 전송 예약됨");
        }
    }
    private bool SaveCurrentReservation(DateTime when, bool createNew, out string title, out string chatRoom)
    {
        title = ""; chatRoom = "";
        if (string.IsNullOrWhiteSpace(ChatRoomBox.Text) || ChatRoomBox.Text.Contains('|')) { MessageBox.Show("보낼 채팅방 이름을 입력하세요. | 문자는 사용할 수 없습니다.", "입력 확인"); return false; }
        if (SequenceGroupBox.Text.Contains('|')) { MessageBox.Show("연속 그룹 이름에는 | 문자를 사용할 수 없습니다.", "입력 확인"); return false; }
        var elements = ContentElements
            .Where(element => element.Type == ContentElementType.Text
                ? !string.IsNullOrWhiteSpace(element.Text)
                : element.ImagePaths.Any(File.Exists))
            .Select(element => element.Clone())
            .ToList();
        if (elements.Count == 0) { MessageBox.Show("이미지 또는 텍스트 요소를 하나 이상 추가하세요.", "입력 확인"); return false; }
        // The time check allows a one-minute margin. This lets a time picked in the current minute
        // still be saved.
        if (when < DateTime.Now.AddMinutes(-1)) { MessageBox.Show("현재 이후의 발송 날짜와 시간을 선택하세요.", "입력 확인"); return false; }
        var firstElement = elements[0];
        string defaultTitle = firstElement.Type == ContentElementType.Image
            ? Path.GetFileNameWithoutExtension(firstElement.ImagePaths.First(File.Exists))
            : firstElement.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "메시지 발송";
        title = string.IsNullOrWhiteSpace(TitleBox.Text) ? SafeName(defaultTitle) : TitleBox.Text.Trim();
        chatRoom = ChatRoomBox.Text.Trim();
        _chatRoom = chatRoom;
        SaveSettings();
        string sequenceGroup = SequenceGroupBox.Text.Trim();
        try
        {
            // Editing an item reuses its folder. A new item, or any call with createNew set,
            // always gets a fresh job folder.
            string folder = !createNew && _editingFolder != null ? _editingFolder : CreateJobFolder(title, when);
            int existingIndex = !createNew && _editingFolder != null
                ? _allSchedules.FindIndex(item => item.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) && !item.IsHistory)
                : -1;
            ScheduleItem? existingItem = existingIndex >= 0 ? _allSchedules[existingIndex] : null;
            // Only when the group's lowest-ordered item (the leader) is moved do the other items
            // in the group move by the same amount. Their spacing is kept: a follower 5 minutes
            // after the leader stays 5 minutes after it. They move with the save below and move
            // back if it fails.
            TimeSpan followerOffset = TimeSpan.Zero;
            if (existingItem != null && !string.IsNullOrWhiteSpace(sequenceGroup)
                && existingItem.SequenceOrder == _allSchedules
                    .Where(item => !item.IsHistory && item.SequenceGroup.Equals(sequenceGroup, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.SequenceOrder)
                    .DefaultIfEmpty(existingItem.SequenceOrder)
                    .Min()
                && existingItem.When != when)
            {
                followerOffset = when - existingItem.When;
            }
            ContentElementStore.Write(folder, elements);
            // A chained item is stored with order 1 or higher. An item with no group is stored
            // with order 0, which the file format leaves out.
            int order = string.IsNullOrWhiteSpace(sequenceGroup)
                ? 0
                : Math.Max(1, _editingSequenceOrder);
            var (imageCount, textCount) = ContentElementStore.Count(elements);
            var savedItem = new ScheduleItem(
                when, folder, title, chatRoom, sequenceGroup, "없음",
                imageCount, textCount.ToString(CultureInfo.InvariantCulture), "예약됨", false, null, order);
            // When a chain is started from a plain booking, that booking becomes the group's first
            // item with order 1. A snapshot of it is kept so the change can be undone if saving
            // fails.
            int pendingLeaderIndex = -1;
            ScheduleItem? pendingLeaderSnapshot = null;
            if (_pendingSequenceLeaderFolder != null && !string.IsNullOrWhiteSpace(sequenceGroup))
            {
                pendingLeaderIndex = _allSchedules.FindIndex(item => !item.IsHistory
                    && item.Folder.Equals(_pendingSequenceLeaderFolder, StringComparison.OrdinalIgnoreCase));
                if (pendingLeaderIndex < 0)
                {
                    // The leader can have been removed since the chain was started, for example by
                    // a reload or a delete. In that case the save is refused before anything in
                    // memory is changed.
                    throw new InvalidOperationException("연속 예약의 원본 예약을 찾을 수 없습니다. 목록을 새로고침한 뒤 다시 시도하세요.");
                }
                ScheduleItem leader = _allSchedules[pendingLeaderIndex];
                pendingLeaderSnapshot = leader;
                _allSchedules[pendingLeaderIndex] = new ScheduleItem(
                    leader.When, leader.Folder, leader.Title, leader.ChatRoom, sequenceGroup,
                    leader.CoverState, leader.ImageCount, leader.DescriptionState, leader.Status,
                    false, null, 1);
            }
            try
            {
                ShiftFollowingSequenceTimes(sequenceGroup, folder, followerOffset);
                if (existingIndex >= 0) _allSchedules[existingIndex] = savedItem;
                else _allSchedules.Add(savedItem);
                SaveSchedules();
                // The pending leader is cleared only after a successful write, so a failed save
                // can be tried again with the same chain.
                _pendingSequenceLeaderFolder = null;
            }
            catch
            {
                ShiftFollowingSequenceTimes(sequenceGroup, folder, -followerOffset);
                if (existingIndex >= 0 && existingItem != null)
                {
                    _allSchedules[existingIndex] = existingItem;
                }
                else
                {
                    _allSchedules.Remove(savedItem);
                }
                if (pendingLeaderIndex >= 0 && pendingLeaderSnapshot != null)
                {
                    _allSchedules[pendingLeaderIndex] = pendingLeaderSnapshot;
                }
                throw;
            }
            return true;
        }
        catch (Exception ex) { MessageBox.Show("예약을 저장하지 못했습니다.\n" + ex.Message, "저장 실패"); return false; }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleItem item) { MessageBox.Show("취소할 예약을 선택하세요.", "예약 취소"); return; }
        if (item.IsHistory)
        {
            MessageBox.Show("발송 이력은 취소할 수 없습니다.", "발송 이력");
            return;
        }
        var result = MessageBox.Show($"‘{item.Title}’ 예약을 취소할까요?\n파일 사본은 작업 보관함에 남아 있습니다.", "예약 취소", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _allSchedules.Remove(item); SaveSchedules(); ClearEditor(); StatusText.Text = "예약을 취소했습니다.";
    }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        var items = ScheduleGrid.SelectedItems.Cast<ScheduleItem>().Distinct().ToList();
        if (items.Count == 0)
        {
            MessageBox.Show("삭제할 예약 또는 발송 이력을 선택하세요.", "선택 항목 삭제");
            return;
        }

        int scheduleCount = items.Count(item => !item.IsHistory);
        int historyCount = items.Count - scheduleCount;
        string selectedTypes = string.Join(" · ", new[]
        {
            scheduleCount > 0 ? $"예약 {scheduleCount}건" : "",
            historyCount > 0 ? $"발송 이력 {historyCount}건" : ""
        }.Where(text => text.Length > 0));
        var confirm = MessageBox.Show(
            $"선택한 {selectedTypes}을 목록에서 삭제할까요?\n\n작업 보관함의 파일은 삭제되지 않습니다.",
            "선택 항목 일괄 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Schedules and history are both deleted by signature. Any pending row that has the same
        // time, folder and room as a selected history entry is removed with it.
        HashSet<string> signatures = items
            .Select(item => ScheduleSignature(item.When, item.Folder, item.ChatRoom))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        RemoveSendHistories(signatures);
        _allSchedules.RemoveAll(entry => signatures.Contains(
            ScheduleSignature(entry.When, entry.Folder, entry.ChatRoom)));
        SaveSchedules();
        ClearEditor();
        StatusText.Text = $"선택한 {items.Count}건을 삭제했습니다. 작업 파일은 보관됩니다.";
    }

    private void SelectAllSchedules_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.Items.Count == 0)
        {
            MessageBox.Show("선택할 예약 또는 발송 이력이 없습니다.", "전체 선택");
            return;
        }

        ScheduleGrid.Focus();
        ScheduleGrid.SelectAll();
        StatusText.Text = $"현재 목록의 {ScheduleGrid.SelectedItems.Count}건을 모두 선택했습니다.";
    }

    private void RemoveSendHistories(IReadOnlySet<string> signatures)
    {
        if (signatures.Count == 0 || !File.Exists(SendHistoryFile)) return;
        var lines = File.ReadLines(SendHistoryFile, Encoding.UTF8).Where(line =>
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            // When history is deleted, lines this filter cannot parse are kept, not removed. Only
            // lines whose signature was selected are dropped.
            return parts.Length < 5 || !DateTime.TryParseExact(parts[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime scheduledAt) || !signatures.Contains(ScheduleSignature(scheduledAt, parts[3], parts[4]));
        });
        WriteText(SendHistoryFile, string.Join(Environment.NewLine, lines));
    }
    private void OpenJobs_Click(object sender, RoutedEventArgs e) { Directory.CreateDirectory(JobsRoot); Process.Start(new ProcessStartInfo("explorer.exe", JobsRoot) { UseShellExecute = true }); }
    private void OpenScheduleFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleItem item) return;
        if (!Directory.Exists(item.Folder))
        {
            MessageBox.Show("이 항목의 저장 폴더를 찾을 수 없습니다.\n보관함 비우기로 삭제되었거나 다른 위치로 이동했을 수 있습니다.", "저장 폴더 없음", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Process.Start(new ProcessStartInfo("explorer.exe", item.Folder) { UseShellExecute = true });
        StatusText.Text = $"‘{item.Title}’ 작업 폴더를 열었습니다.";
    }

    private void EmptyJobs_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(JobsRoot);
        string rootPath = Path.GetFullPath(JobsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var protectedFolders = _allSchedules
            .Where(item => !item.IsHistory)
            .Select(item => Path.GetFullPath(item.Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only direct entries under the jobs folder are considered. Loose files are always
        // deleted. Only folders used by pending rows are kept, and folders used only by history
        // can be removed.
        var removableItems = Directory.EnumerateFileSystemEntries(rootPath, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFullPath)
            .Where(path => path.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var itemsToRemove = removableItems
            .Where(path => !Directory.Exists(path)
                || !protectedFolders.Contains(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
            .ToList();
        int protectedCount = removableItems.Count - itemsToRemove.Count;

        if (itemsToRemove.Count == 0)
        {
            string message = protectedCount > 0
                ? $"비울 수 있는 작업이 없습니다.\n\n발송 전 예약에서 사용하는 작업 {protectedCount}건은 안전하게 보존됩니다."
                : "작업 보관함이 이미 비어 있습니다.";
            MessageBox.Show(message, "작업 보관함 비우기", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string protectedText = protectedCount > 0
            ? $"\n\n발송 전 예약에서 사용하는 작업 {protectedCount}건은 삭제하지 않습니다."
            : "";
        var answer = MessageBox.Show(
            $"사용하지 않는 작업 {itemsToRemove.Count}건을 영구 삭제할까요?{protectedText}\n\n삭제한 파일은 복구할 수 없습니다.",
            "작업 보관함 비우기", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        int deletedCount = 0;
        var failedItems = new List<string>();
        foreach (string path in itemsToRemove)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
                deletedCount++;
            }
            catch (Exception ex)
            {
                failedItems.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        if (failedItems.Count == 0)
        {
            StatusText.Text = $"작업 보관함에서 사용하지 않는 작업 {deletedCount}건을 삭제했습니다.";
            MessageBox.Show($"사용하지 않는 작업 {deletedCount}건을 삭제했습니다.", "작업 보관함 비우기", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        StatusText.Text = $"작업 {deletedCount}건을 삭제했으며 {failedItems.Count}건은 삭제하지 못했습니다.";
        MessageBox.Show($"작업 {deletedCount}건을 삭제했습니다.\n{failedItems.Count}건은 사용 중이거나 접근할 수 없어 남겨 두었습니다.\n\n{string.Join(Environment.NewLine, failedItems.Take(5))}", "일부 작업을 삭제하지 못했습니다.", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    private void RemoteSupport_Click(object sender, RoutedEventArgs e)
    {
        if (_remoteSupport.State == SupportState.Running)
        {
            ShowSupportCode();
            return;
        }
        ConsentOverlay.Visibility = Visibility.Visible;
    }

    private void ConfirmSupport_Click(object sender, RoutedEventArgs e)
    {
        ConsentOverlay.Visibility = Visibility.Collapsed;
        try
        {
            string code = _remoteSupport.Start();
            SupportCodeText.Text = FormatSupportCode(code);
            SupportBannerCode.Text = "·  번호 " + FormatSupportCode(code);
            SupportBanner.Visibility = Visibility.Visible;
            SupportCodeOverlay.Visibility = Visibility.Visible;
            _supportElapsedTimer.Start();
            UpdateSupportElapsed();
            StatusText.Text = "원격지원이 시작되었습니다. 표시된 6자리 번호를 상담원에게 알려주세요.";
        }
        catch (Exception ex)
        {
            HideSupportUi(null);
            MessageBox.Show(
                "원격지원을 시작하지 못했습니다.\n\n" + ex.Message +
                "\n\n본사에서 받은 phone-agent.exe와 agent-config.json을 앱의 remote 폴더에 넣어 주세요.",
                "원격지원 실행 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }


    private void ShiftFollowingSequenceTimes(string sequenceGroup, string leaderFolder, TimeSpan offset)
    {
        if (offset == TimeSpan.Zero) return;

        for (int index = 0; index < _allSchedules.Count; index++)
        {
            ScheduleItem item = _allSchedules[index];
            if (item.IsHistory
                || item.Folder.Equals(leaderFolder, StringComparison.OrdinalIgnoreCase)
                || !item.SequenceGroup.Equals(sequenceGroup, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            _allSchedules[index] = new ScheduleItem(
                item.When.Add(offset),
                item.Folder,
                item.Title,
                item.ChatRoom,
                item.SequenceGroup,
                item.CoverState,
                item.ImageCount,
                item.DescriptionState,
                item.Status,
                false,
                null,
                item.SequenceOrder);
        }
    }

    private void EndSupport_Click(object sender, RoutedEventArgs e)
    {
        _remoteSupport.Stop();
        HideSupportUi("원격지원을 종료했습니다. 화면 공유와 원격 조작이 중단되었습니다.");
    }

    private void CopySupportCode_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_remoteSupport.Code)) return;
        Clipboard.SetText(_remoteSupport.Code);
        StatusText.Text = "원격지원 번호를 복사했습니다.";
    }

    private void CloseConsent_Click(object sender, RoutedEventArgs e) => ConsentOverlay.Visibility = Visibility.Collapsed;
    private void CloseCode_Click(object sender, RoutedEventArgs e) => SupportCodeOverlay.Visibility = Visibility.Collapsed;
    private void ConsentBackground_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ConsentOverlay.Visibility = Visibility.Collapsed;
    private void CodeBackground_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => SupportCodeOverlay.Visibility = Visibility.Collapsed;
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        if (SupportCodeOverlay.Visibility == Visibility.Visible)
        {
            SupportCodeOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
        else if (ConsentOverlay.Visibility == Visibility.Visible)
        {
            ConsentOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
    }

    private void ShowSupportCode()
    {
        if (string.IsNullOrWhiteSpace(_remoteSupport.Code)) return;
        SupportCodeText.Text = FormatSupportCode(_remoteSupport.Code);
        SupportCodeOverlay.Visibility = Visibility.Visible;
    }

    private void HideSupportUi(string? status)
    {
        ConsentOverlay.Visibility = Visibility.Collapsed;
        SupportCodeOverlay.Visibility = Visibility.Collapsed;
        SupportBanner.Visibility = Visibility.Collapsed;
        _supportElapsedTimer.Stop();
        SupportBannerCode.Text = "";
        SupportElapsedText.Text = "";
        SupportCodeText.Text = "000 000";
        if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
    }

    private void UpdateSupportElapsed()
    {
        if (_remoteSupport.State != SupportState.Running) return;
        TimeSpan elapsed = DateTime.Now - _remoteSupport.StartedAt;
        // A negative elapsed time, for example after the clock changes, is shown as zero.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Hours use TotalHours, so a session longer than a day shows 25:00:00, not 01:00:00.
        SupportElapsedText.Text = $"·  {(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2} 경과";
    }

    /// <summary>
    /// Only a 6-character code is split 3 plus 3. For example, "123456" becomes "123 456". Codes of
    /// any other length are shown as they are.
    /// </summary>
    private static string FormatSupportCode(string code) => code.Length == 6 ? code[..3] + " " + code[3..] : code;

    private async void ToggleAgent_Click(object sender, RoutedEventArgs e)
    {
        if (IsAgentRunning() && _enableSend)
        {
            _enableSend = false;
            SaveSettings();
            WriteMacroConfig();
            StopAgent();
            StatusText.Text = "자동발송을 껐습니다. 예약은 보관되며 발송하지 않습니다.";
            return;
        }

        if (!RequirePermission(true))
        {
            return;
        }
        // The permission is checked with the server again right before sending is enabled, so an
        // outdated local session cannot switch it on.
        await RefreshAuthorizationAsync(silent: true);
        if (!CanAutoSend())
        {
            MessageBox.Show("자동발송 권한을 확인하지 못했습니다. 로그인 상태와 인터넷 연결을 확인하세요.", "자동발송 권한", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            "자동발송을 켜면 발송 시각이 된 예약 작업이 즉시 전송될 수 있습니다.\n\n카카오톡 채팅창, 첨부 파일, 예약 시각을 확인한 뒤 활성화하세요.\n\n자동발송을 켤까요?",
            "자동발송 활성화 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            StatusText.Text = "자동발송을 켜지 않았습니다.";
            return;
        }

        // A running helper is stopped first, so the new instance starts with the freshly written
        // config.
        if (IsAgentRunning()) StopAgent();
        _enableSend = true;
        SaveSettings();
        StartAgent(showDialog: true);
    }

    private void AutoOpenChatRoomChanged(object sender, RoutedEventArgs e)
    {
        _autoOpenChatRoom = AutoOpenChatRoomCheckBox.IsChecked == true;
        // IsChecked is set in the constructor and raises this handler. Until the window has
        // loaded, only the field is updated and no settings are saved.
        if (!IsLoaded)
        {
            return;
        }
        SaveSettings();
        if (IsAgentRunning())
        {
            WriteMacroConfig();
        }
        StatusText.Text = _autoOpenChatRoom
            ? "채팅방 자동 열기를 켰습니다. 발송 전 이름을 검색하고 창 제목을 확인합니다."
            : "채팅방 자동 열기를 껐습니다. 발송 전에 대상 채팅방 창을 열어 두세요.";
    }

    private void StartAgent(bool showDialog)
    {
        if (!CanAutoSend())
        {
            StatusText.Text = "자동발송 권한이 없어 발송 도우미를 실행하지 않았습니다.";
            return;
        }
        string agent = AgentPath;
        if (!File.Exists(agent)) { MessageBox.Show("발송 도우미 파일을 찾지 못했습니다. 앱을 다시 설치해 주세요.", "실행 실패"); return; }
        string config = WriteMacroConfig();
        Process.Start(new ProcessStartInfo(agent, "--config=\"" + config + "\"") { UseShellExecute = true });
        // The status is refreshed at background priority, which gives the new process time to
        // appear before the check runs.
        Dispatcher.BeginInvoke(new Action(UpdateAgentStatus), DispatcherPriority.Background);
        StatusText.Text = _autoOpenChatRoom
            ? "발송기를 실행했습니다. 예약마다 지정한 카카오톡 채팅방을 자동으로 찾습니다."
            : "발송기를 실행했습니다. 예약마다 지정한 카카오톡 채팅방 창을 열어 두세요.";
        if (showDialog) MessageBox.Show(_autoOpenChatRoom
            ? "발송기를 실행했습니다.\n예약 시각에 카카오톡 메인 창에서 지정한 이름의 채팅방을 검색해 엽니다.\n\n검색 결과의 창 제목이 예약 이름과 정확히 같을 때만 전송합니다."
            : "발송기를 실행했습니다.\n각 예약에 지정한 카카오톡 채팅방을 별도 창으로 열어 두세요.", "발송기 실행");
    }
    private void StopAgent()
    {
        int stopped = 0;
        foreach (var process in Process.GetProcessesByName("elvelix-helper"))
        {
            try
            {
                // Only processes running from this app's helper path are matched. Another program
                // with the same process name is left alone.
                if (!string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), AgentPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                process.Kill();
                process.WaitForExit(1500);
                stopped++;
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        UpdateAgentStatus();
        StatusText.Text = stopped > 0 ? "발송 도우미를 종료했습니다. 예약 발송은 중단됩니다." : "실행 중인 발송 도우미가 없습니다.";
    }
    private void UpdateAgentStatus()
    {
        bool on = IsAutomaticSendingOn();
        AutoSendToggleButton.Content = on ? "ON" : "OFF";
        AutoSendToggleButton.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(on ? "#15803D" : "#CBD5E1"));
        AutoSendToggleButton.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(on ? "#166534" : "#94A3B8"));
        AutoSendToggleButton.Foreground = on
            ? System.Windows.Media.Brushes.White
            : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#334155"));
        AutoSendToggleButton.ToolTip = on ? "누르면 예약 자동발송을 끕니다." : "누르면 예약 자동발송을 켭니다.";
    }
    private bool IsAutomaticSendingOn() => IsAgentRunning() && _enableSend && CanAutoSend();
    private bool IsAgentRunning()
    {
        return Process.GetProcessesByName("elvelix-helper").Any(process =>
        {
            try
            {
                return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), AgentPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
            finally
            {
                process.Dispose();
            }
        });
    }
}
