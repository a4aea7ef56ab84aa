/*
 * Tries a trimmed sentence against a relative-delay pattern, then against a clock-time pattern,
 * and returns null whenever a count, hour or text length is out of range; the record later works
 * out its due instant in a time zone and formats times for display. The desk, Reminders, keeps
 * the reminders in reminders.json under Paths.Data until each is marked done, arms a timer for the
 * next one, and tells each once a run through a Windows notice whose Done action starts this
 * program with --reminder-action, which Activate handles against the saved file.
 */
using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DaltaTra;

// The grammar is intentionally narrow: only these imperative sentences are claimed. An immutable
// local-time plan keeps the deterministic parser separate from UI/timer policy. The two regexes
// stay static so shell startup does not allocate patterns, and IgnoreCase gives uppercase input one path.
sealed record ReminderRequest(string Text, TimeSpan? Delay, TimeOnly? At, bool IsTimer) {
    /// <summary>
    /// Both alternatives share the count and unit groups, and only the remind form captures text,
    /// which is how Make tells a bare timer apart.
    /// </summary>
    const string Duration = @"(?<count>[0-9]{1,5})\s*(?<unit>minutes?|mins?|m|hours?|hrs?|h)"; static readonly Regex relative = new($"^(?:timer\\s+{Duration}|remind\\s+me\\s+in\\s+{Duration}\\s+to\\s+(?<text>.+))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex absolute = new(@"^remind\s+me\s+at\s+(?<hour>[0-9]{1,2})(?::(?<minute>[0-9]{2}))?\s*(?<period>am|pm)\s+to\s+(?<text>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static ReminderRequest? Parse(string input) {
        input = input.Trim(); if (input.Length is 0 or > 400) return null;
        Match match = relative.Match(input);
        if (match.Success) {
            int count = int.Parse(match.Groups["count"].Value, System.Globalization.CultureInfo.InvariantCulture);
            bool hours = char.ToLowerInvariant(match.Groups["unit"].Value[0]) == 'h';
            // Zero is refused, and both caps equal seven days.
            if (count == 0 || count > (hours ? 168 : 10_080)) return null;
            return Make(match, hours ? TimeSpan.FromHours(count) : TimeSpan.FromMinutes(count), null);
        }
        match = absolute.Match(input); if (!match.Success) return null;
        int hour = int.Parse(match.Groups["hour"].Value, System.Globalization.CultureInfo.InvariantCulture), minute = match.Groups["minute"].Success ? int.Parse(match.Groups["minute"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // The minute group accepts any two digits, so a value like 75 is refused here.
        if (hour is < 1 or > 12 || minute > 59) return null;
        int offset = match.Groups["period"].Value.Equals("pm", StringComparison.OrdinalIgnoreCase) ? 12 : 0;
        // 12 am maps to hour 0, 12 pm to 12, and 3 pm to 15.
        return Make(match, null, new TimeOnly(hour % 12 + offset, minute));
    }

    /// <summary>
    /// With no text group the label defaults and IsTimer is true; trimmed text that is empty or
    /// longer than 240 characters rejects the request.
    /// </summary>
    static ReminderRequest? Make(Match match, TimeSpan? delay, TimeOnly? at) { string text = match.Groups["text"].Success ? match.Groups["text"].Value.Trim() : "Timer finished"; return text.Length is <= 0 or > 240 ? null : new(text, delay, at, !match.Groups["text"].Success); }

    // Relative delays are added to the current instant; absolute times use wall-clock zone
    // semantics. A spring-forward hole is moved to the first existing minute after it,
    // while the fall-back repeat chooses the first occurrence that is still in the future.
    internal DateTimeOffset Due(DateTimeOffset now, TimeZoneInfo zone) {
        if (Delay is { } wait) return now + wait;
        DateTimeOffset local = TimeZoneInfo.ConvertTime(now, zone);
        DateTime d = local.Date + At!.Value.ToTimeSpan();
        // Offsets are tried from largest down because a larger offset is the earlier instant; if
        // no occurrence is after now, for example 9:00 when it is already 10:00, the next day is
        // tried.
        while (true) { DateTime t = d; for (; zone.IsInvalidTime(t); t = t.AddMinutes(1)) { } var offsets = zone.IsAmbiguousTime(t) ? zone.GetAmbiguousTimeOffsets(t) : [zone.GetUtcOffset(t)]; Array.Sort(offsets); for (int i = offsets.Length - 1; i >= 0; i--) { DateTimeOffset candidate = new(t, offsets[i]); if (candidate > now) return candidate; } d = d.AddDays(1); }
    }
    /// <summary>
    /// The fixed en-US culture keeps output such as 3:05 PM independent of user settings.
    /// </summary>
    internal static string Clock(DateTimeOffset time) => time.ToString("h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
}

/// <summary>
/// Value equality would merge identical reminders, so the Id keeps them distinct.
/// </summary>
sealed record Reminder(Guid Id, string Text, DateTimeOffset Due);

/// <summary>
/// The reminder desk. Every change reads the file afresh, so a reminder marked done by a
/// --reminder-action run while the shell is up is never written back. Only Activate, Load and Save
/// are free of WPF and Windows types.
/// </summary>
sealed class Reminders
{
    static string Store => Path.Combine(Paths.Data, "reminders.json");
    /// <summary>
    /// The sender name Windows shows on the notices, registered for the current user before each.
    /// </summary>
    const string Aumid = "FemmeSeltabex.Bell";
    /// <summary>
    /// The link scheme whose open command is this program with --reminder-action, so Windows
    /// starts it with the notice's link even when the shell is not running.
    /// </summary>
    const string Scheme = "femmeseltabex-reminder";
    readonly DispatcherTimer timer;
    /// <summary>
    /// Ids already told in this run. A reminder not marked done is told again at the next start.
    /// </summary>
    readonly HashSet<Guid> told = [];
    Window? window;

    internal Reminders(App app)
    {
        timer = new DispatcherTimer(DispatcherPriority.Normal, app.Dispatcher);
        timer.Tick += (_, _) => Check();
    }

    internal void Start() => Check();

    internal void Stop()
    {
        timer.Stop();
        window?.Close();
    }

    /// <summary>
    /// Saves the request as a reminder due from now, re-arms the timer and confirms with a toast;
    /// the returned line is the editor's status.
    /// </summary>
    internal string Add(ReminderRequest request)
    {
        var reminder = new Reminder(Guid.NewGuid(), request.Text, request.Due(DateTimeOffset.Now, TimeZoneInfo.Local));
        var list = Load();
        list.Add(reminder);
        Save(list);
        Check();
        var at = ReminderRequest.Clock(reminder.Due);
        Toast.Show(request.IsTimer ? "Timer set" : "Reminder set", request.Text + "  ·  " + at, "\uE823");
        return (request.IsTimer ? "Timer ends at " : "Reminder set for ") + at + ".";
    }

    /// <summary>
    /// One editor window, reused: a second call swaps in the asked form.
    /// </summary>
    internal void Open(bool timer = false)
    {
        var body = CompanionCard.Frame(CreateEditor(timer, Add, () => window?.Close()), 410);
        var title = timer ? "Timer" : "Reminder";
        if (window != null) { window.Title = title; window.Content = body; window.Activate(); return; }
        window = CompanionCard.Window(title, body);
        window.Closed += (_, _) => window = null;
        window.Show();
    }

    /// <summary>
    /// The fields are put into one of the sentences ReminderRequest.Parse claims, so the editor and
    /// the start menu share one grammar and its limits. add schedules a parsed request and returns
    /// the status line; close, when given, adds a Close button.
    /// </summary>
    internal static FrameworkElement CreateEditor(bool timer, Func<ReminderRequest, string> add, Action? close)
    {
        var form = new StackPanel();
        form.Children.Add(CompanionCard.Heading(timer ? "Timer" : "Reminder"));
        TextBox? what = null;
        if (!timer)
        {
            form.Children.Add(CompanionCard.Text("Remind me to"));
            form.Children.Add(what = CompanionCard.Input("", 240));
        }
        form.Children.Add(CompanionCard.Text(timer ? "Minutes" : "When, such as “in 20 minutes” or “at 3:30 pm”"));
        var when = CompanionCard.Input(timer ? "10" : "in 30 minutes", 40);
        form.Children.Add(when);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var set = CompanionCard.Button(timer ? "Start timer" : "Remind me");
        set.IsDefault = true;
        buttons.Children.Add(set);
        if (close != null)
        {
            var done = CompanionCard.Button("Close");
            done.Click += (_, _) => close();
            buttons.Children.Add(done);
        }
        form.Children.Add(buttons);
        var status = CompanionCard.Text("", 13, "Dim");
        status.Margin = new Thickness(0, 10, 0, 0);
        form.Children.Add(status);
        set.Click += (_, _) =>
        {
            var request = ReminderRequest.Parse(timer ? $"timer {when.Text.Trim()} minutes" : $"remind me {when.Text.Trim()} to {what!.Text}");
            status.Text = request != null ? add(request)
                : timer ? "Give a whole number of minutes, up to 10080." : "Say what to remind you of, and a time such as “in 20 minutes” or “at 3:30 pm”.";
        };
        return form;
    }

    /// <summary>
    /// The argument is the notice's link (femmeseltabex-reminder:&lt;id&gt;) or a bare id. The
    /// reminder with that id is marked done: it leaves the saved file. Anything else leaves the
    /// file as it is.
    /// </summary>
    internal static void Activate(string id)
    {
        if (!Guid.TryParse(id[(id.LastIndexOf(':') + 1)..].Trim('/'), out var done)) return;
        var list = Load();
        if (list.RemoveAll(r => r.Id == done) > 0) Save(list);
    }

    /// <summary>
    /// Tells every reminder that is due and not yet told, then waits for the next one, but never
    /// longer than a minute, so a sleep or a clock change delays a reminder by at most that.
    /// </summary>
    void Check()
    {
        timer.Stop();
        var now = DateTimeOffset.Now;
        DateTimeOffset? next = null;
        foreach (var reminder in Load())
        {
            if (told.Contains(reminder.Id)) continue;
            if (reminder.Due > now) { if (next == null || reminder.Due < next) next = reminder.Due; continue; }
            told.Add(reminder.Id);
            Tell(reminder);
        }
        if (next is not { } wait) return;
        timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp((wait - now).TotalMilliseconds, 500, 60_000));
        timer.Start();
    }

    /// <summary>
    /// A notice that Windows refuses is logged and replaced by the shell's own toast, which has no
    /// Done action.
    /// </summary>
    static void Tell(Reminder reminder)
    {
        if (Paths.Preview) return;
        try { Notify(reminder); }
        catch (Exception e)
        {
            Paths.Log("reminder notice: " + e.Message);
            Toast.Show("Reminder", reminder.Text, "\uE823");
        }
    }

    /// <summary>
    /// The reminder scenario keeps the notice up until it is answered and plays the reminder sound.
    /// Its body and its Done button open the reminder's link; the system Dismiss leaves it saved.
    /// </summary>
    static void Notify(Reminder reminder)
    {
        using (var name = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + Aumid))
            name.SetValue("DisplayName", "Seltabex Bell");
        using (var link = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
        {
            link.SetValue("", "URL:Seltabex Bell reminder");
            link.SetValue("URL Protocol", "");
            using var command = link.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" --reminder-action \"%1\"");
        }
        var action = SecurityElement.Escape($"{Scheme}:{reminder.Id}");
        var xml = new Windows.Data.Xml.Dom.XmlDocument();
        xml.LoadXml($"""
            <toast scenario="reminder" activationType="protocol" launch="{action}">
              <visual><binding template="ToastGeneric">
                <text>Reminder</text>
                <text>{SecurityElement.Escape(reminder.Text)}</text>
                <text>{ReminderRequest.Clock(reminder.Due.ToLocalTime())}</text>
              </binding></visual>
              <actions>
                <action content="Done" activationType="protocol" arguments="{action}"/>
                <action content="" activationType="system" arguments="dismiss"/>
              </actions>
              <audio src="ms-winsoundevent:Notification.Reminder"/>
            </toast>
            """);
        Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(Aumid).Show(new Windows.UI.Notifications.ToastNotification(xml));
    }

    /// <summary>
    /// A missing file is an empty desk; a broken one is logged and read as empty. Preview runs never
    /// touch the file.
    /// </summary>
    static List<Reminder> Load()
    {
        try
        {
            if (!Paths.Preview && File.Exists(Store))
                return JsonSerializer.Deserialize<List<Reminder>>(File.ReadAllText(Store)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Paths.Log("reminders: " + e.Message);
        }
        return [];
    }

    /// <summary>
    /// Kept in due order; written to a temporary file that is then moved over the old one.
    /// </summary>
    static void Save(List<Reminder> list)
    {
        if (Paths.Preview) return;
        try
        {
            Directory.CreateDirectory(Paths.Data);
            var tmp = Store + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list.OrderBy(r => r.Due).ToList()));
            File.Move(tmp, Store, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Paths.Log("save reminders: " + e.Message);
        }
    }
}
