// Stand-in for the sending helper (elvelix-helper.exe), which types into the chat program
// (KakaoTalk), a host program that can't be had here. It reads the config that the program
// writes (발송기설정.ini), takes the bookings whose time has come and, in place of the chat
// program, prints what it would type and attach to each room, then writes the send history.
// Usage: elvelix-helper --config=<path to 발송기설정.ini>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

string configPath = args.FirstOrDefault(arg => arg.StartsWith("--config=", StringComparison.Ordinal))?["--config=".Length..].Trim('"') ?? "";
Console.WriteLine($"sending helper stand-in, config {configPath}");
var formats = new[] { "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss" };

while (true)
{
    // The program rewrites the config while the helper runs, so it is read again at each poll.
    Dictionary<string, string> config = ReadConfig(configPath);
    string Get(string key) => config.TryGetValue(key, out string? value) ? value : "";
    int Number(string key, int fallback) => int.TryParse(Get(key), out int value) ? value : fallback;
    bool permitted = DateTime.TryParseExact(Get("PermitExpiresAt"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime permitExpiresAt)
        && DateTime.Now < permitExpiresAt;
    if (Get("EnableSend") == "1" && Get("CanAutoSend") == "1" && permitted)
    {
        SendDueRows(Get("ScheduleFile"), Get("HistoryFile"), Get("AutoOpenChatRoom") != "0",
            TimeSpan.FromMinutes(Number("MaxLateMinutes", 10)), TimeSpan.FromSeconds(Number("GroupedDelaySeconds", 2)));
    }
    Thread.Sleep(TimeSpan.FromSeconds(Math.Max(1, Number("PollSeconds", 10))));
}

void SendDueRows(string scheduleFile, string historyFile, bool openChatRoom, TimeSpan maxLate, TimeSpan groupedDelay)
{
    if (!File.Exists(scheduleFile)) return;
    var done = File.Exists(historyFile)
        ? File.ReadLines(historyFile, Encoding.UTF8)
            .Select(line => line.Split('|', StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length >= 6)
            .Select(parts => Signature(parts[2], parts[3], parts[4]))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var due = new List<(DateTime When, string Folder, string Room, string Group, int Order)>();
    foreach (string line in File.ReadLines(scheduleFile, Encoding.UTF8))
    {
        string[] parts = line.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2 || !DateTime.TryParseExact(parts[0], formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when)) continue;
        string room = parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2] : "1";
        if (when > DateTime.Now || done.Contains(Signature($"{when:yyyyMMddHHmmss}", parts[1], room))) continue;
        due.Add((when, parts[1], room, parts.Length >= 4 ? parts[3] : "", parts.Length >= 5 && int.TryParse(parts[4], out int order) ? order : 0));
    }

    // Rows of one sequence group go in their order, GroupedDelaySeconds apart.
    foreach (var batch in due.GroupBy(row => string.IsNullOrWhiteSpace(row.Group) ? $"single|{row.Folder}|{row.Room}|{row.When:O}" : row.Group, StringComparer.OrdinalIgnoreCase)
                 .OrderBy(batch => batch.Min(row => row.When)))
    {
        bool first = true;
        foreach (var row in batch.OrderBy(row => row.Order).ThenBy(row => row.When))
        {
            if (!first) Thread.Sleep(groupedDelay);
            first = false;
            string status, detail;
            if (DateTime.Now - row.When > maxLate)
            {
                (status, detail) = ("미발송", $"예약 시각보다 {(int)(DateTime.Now - row.When).TotalMinutes}분 늦어 보내지 않았습니다");
            }
            else
            {
                (status, detail) = Send(row.Folder, row.Room, openChatRoom);
            }
            AppendHistory(historyFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {status} | {row.When:yyyyMMddHHmmss} | {row.Folder} | {row.Room} | {detail}");
        }
    }
}

(string Status, string Detail) Send(string folder, string room, bool openChatRoom)
{
    string manifest = Path.Combine(folder, "발송요소.json");
    if (!File.Exists(manifest)) return ("발송 실패", "발송 요소를 찾지 못했습니다");
    Console.WriteLine(openChatRoom ? $"[{room}] 채팅방을 검색해 엽니다" : $"[{room}] 열려 있는 채팅방 창을 사용합니다");
    int images = 0, texts = 0;
    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifest, Encoding.UTF8));
    foreach (JsonElement element in document.RootElement.EnumerateArray())
    {
        if (element.GetProperty("type").GetString() == "image")
        {
            foreach (JsonElement name in element.GetProperty("images").EnumerateArray())
            {
                Console.WriteLine($"[{room}] 이미지 첨부: {Path.Combine(folder, name.GetString() ?? "")}");
                images++;
            }
        }
        else
        {
            Console.WriteLine($"[{room}] 텍스트 입력: {element.GetProperty("text").GetString()}");
            texts++;
        }
    }
    return ("발송됨", $"이미지 {images}장 · 텍스트 {texts}개");
}

static string Signature(string scheduledAt, string folder, string room) =>
    $"{scheduledAt}|{folder.TrimEnd('\\', '/').ToLowerInvariant()}|{room.Trim().ToLowerInvariant()}";

static void AppendHistory(string historyFile, string line)
{
    // The program rewrites the history without a final line break, so one is added first when needed.
    bool needsBreak = File.Exists(historyFile) && new FileInfo(historyFile).Length > 0
        && !File.ReadAllText(historyFile, Encoding.UTF8).EndsWith('\n');
    File.AppendAllText(historyFile, (needsBreak ? Environment.NewLine : "") + line + Environment.NewLine, new UTF8Encoding(false));
    Console.WriteLine(line);
}

static Dictionary<string, string> ReadConfig(string path)
{
    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    if (!File.Exists(path)) return values;
    foreach (string line in File.ReadLines(path, Encoding.UTF8))
    {
        string[] parts = line.Split('=', 2);
        if (parts.Length == 2) values[parts[0].Trim()] = parts[1].Trim();
    }
    return values;
}
