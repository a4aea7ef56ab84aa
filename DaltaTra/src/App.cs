/*
 * Runs the application: OnStartup reads the command line and either does a one-shot job or starts
 * the full shell. The one-shot jobs are a notification or reminder action, the standalone pet, the
 * watchdog, audio and animation test harnesses, and rendering every surface to PNG under --shot.
 * The full shell takes a named mutex and builds the ShellManager in InitializeShell. StartDesktop
 * then records and hides the system taskbar and creates the bar, start menu, pet, widgets and
 * background services. Quit tears all of this down in a fixed order and puts the taskbar back.
 * Settings, Model, shell and the quitting flag are shared by nearly every member.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using ManagedShell;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace DaltaTra;

public partial class App : Application
{
	/// <summary>
	/// When set, Play returns without making a sound; the --pet --bar and --pet --toss staging
	/// modes turn it on.
	/// </summary>
	internal static bool Quiet;
	Reminders? reminders;
	/// <summary>
	/// Each of these is built on first access. Quit stops them through their backing fields, so a
	/// feature that was never touched is not created just to be stopped.
	/// </summary>
	internal Reminders ReminderDesk => reminders ??= new(this);
	PetGames? petGames;
	internal PetGames Games => petGames ??= new(this);
	Affection? affection;
	internal Affection Affection => affection ??= new(this);
	AiCompanion? aiCompanion;
	QuickWheel? quickWheel;
	/// <summary>
	/// Created with the app and disposed near the end of Quit.
	/// </summary>
	internal readonly EndpointVolume Audio = new();
	/// <summary>
	/// Display names that SeedStartPins looks up case-insensitively in AppIndex.All, in this order,
	/// to fill an empty start menu on first run.
	/// </summary>
	static readonly string[] SeedNames =
		["Settings", "Discord", "Steam", "Spotify", "Obsidian", "Visual Studio Code",
		 "Windows Terminal", "Terminal", "Notepad", "Calculator", "Paint", "Photos",
		 "Blender", "Roblox Studio", "VRChat", "Unity Hub", "OBS Studio", "Task Manager"];
	/// <summary>
	/// ShowWindow commands used only by the --minitest harness to minimize and restore its test
	/// window.
	/// </summary>
	const int SW_MINIMIZE = 6, SW_RESTORE = 9;
	/// <summary>
	/// Assigned in InitializeShell or in the --pet branch; members that read it before either of
	/// those runs get a null reference.
	/// </summary>
	public SeltabexSettings Settings { get; private set; } = null!;
	public TaskbarModel Model { get; private set; } = null!;
	/// <summary>
	/// Created only in InitializeShell, so pet-only mode and the small harness modes never have a
	/// ShellManager.
	/// </summary>
	ShellManager shell = null!;
	TaskbarWindow? bar;
	WindowAnimationSystem? animationSystem;
	WindowTransitions? windowTransitions;
	StartMenuWindow? start;
	KeyHook? hook;
	System.Threading.Mutex? mutex;
	Timer? traySeed;
	/// <summary>
	/// The system taskbar state read before hiding it; Quit passes it to RestoreExplorerTaskbar.
	/// </summary>
	int? savedState;
	/// <summary>
	/// Set once by Quit and never cleared; most entry points check it so that nothing new starts
	/// while teardown is in progress.
	/// </summary>
	bool quitting;
	/// <summary>
	/// Becomes true only after StartDesktop has written the state file and the watchdog is ready.
	/// Quit unhides and restores the system taskbar only when it is set, so a failure earlier in
	/// startup leaves the taskbar untouched.
	/// </summary>
	bool restoringRequired;
	FullscreenGuard? fullscreenGuard;
	Notes? notes;
	Osd? osd;
	PlayerWindow? player;
	/// <summary>
	/// One SoundPlayer per cue, built on demand by Play and disposed by ReleaseCues.
	/// </summary>
	readonly Dictionary<Cue, System.Media.SoundPlayer> players = new();

	/// <summary>
	/// SystemEvents may raise this on a thread of its own, so the work is posted to the dispatcher,
	/// and quitting is checked there because the event can arrive after teardown has begun.
	/// </summary>
	void AnimationSettingChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e) =>
		Dispatcher.BeginInvoke(() =>
		{
			if (animationSystem == null || quitting) return;
			var style = MinimizePolicy.Parse(Settings.MinimizeAnimation);
			// When the parsed setting equals the enum's default value, nothing is reapplied here.
			if (style == default) return;
			var enabled = WindowCapture.AnimationsEnabled();
			//  Re-apply when Windows' own animation switch no longer agrees with the live transitions.
			if ((windowTransitions != null) != (enabled && MinimizePolicy.Custom(style)) || (enabled && !WindowAnimationSystem.CanAnimate()))
				ApplyMinimizeAnimation();
		});
	/// <summary>
	/// Disposes any live transitions before building new ones, so at most one WindowTransitions
	/// instance exists. MinimizePolicy.Apply returns the style actually in effect, and transitions
	/// are created only when that style is custom. Any exception is logged and leaves no
	/// transitions, so startup continues.
	/// </summary>
	internal void ApplyMinimizeAnimation()
	{
		if (animationSystem == null || quitting) return;
		windowTransitions?.Dispose();
		windowTransitions = null;
		try
		{
			var style = MinimizePolicy.Apply(animationSystem, MinimizePolicy.Parse(Settings.MinimizeAnimation));
			if (MinimizePolicy.Custom(style))
				windowTransitions = new WindowTransitions(style, hwnd => bar?.FlightAnchor(hwnd),
					() => InFullscreen, shell.FullScreenHelper.FullScreenApps);
		}
		catch (Exception ex) { Paths.Log("Minimize animation: " + ex.Message); }
	}
	/// <summary>
	/// Returns at once when animationSystem is already null, so the second call from OnExit after
	/// Quit does nothing. The preference handler is removed first so it cannot rebuild transitions.
	/// Recover sits in finally so it runs even when Dispose throws.
	/// </summary>
	void StopMinimizeAnimation()
	{
		if (animationSystem == null) return;
		Microsoft.Win32.SystemEvents.UserPreferenceChanged -= AnimationSettingChanged;
		animationSystem = null;
		try { windowTransitions?.Dispose(); }
		finally
		{
			windowTransitions = null;
			WindowAnimationSystem.Recover(Paths.Data, Paths.Log);
		}
	}
	/// <summary>
	/// Static entry points for the bar's buttons; when there is no App or no live transitions, the
	/// hover is simply dropped.
	/// </summary>
	internal static void HoverTask(IntPtr hwnd) => (Current as App)?.windowTransitions?.Hovered(hwnd);
	internal static void ActivateTask(IntPtr hwnd, Action activate)
	{
		// Without transitions the activate action runs directly, so callers get the same window
		// activation either way.
		if ((Current as App)?.windowTransitions is { } transitions) transitions.Activate(hwnd, activate);
		else activate();
	}
	internal void PrepareMinimize(IntPtr hwnd) => windowTransitions?.PrepareMinimize(hwnd);
	internal void CoverMinimize(IntPtr hwnd)
	{
		// Covering happens only while custom transitions are live; otherwise the system's own
		// minimize runs unassisted.
		if (windowTransitions != null) windowTransitions.Cover(hwnd);
	}
	internal static void UncoverMinimize() => WindowGhost.Uncover();
	// Applied to existing and future windows before any shell content appears.
	static void UseGameFont()
	{
		// Uses the "Cond" resource and falls back to a packed Oswald face when it is missing. The
		// class handlers fire on Loaded for every Window, ContextMenu, ToolTip and Popup, and they
		// set the font only when the element has no local font. An explicitly chosen font
		// therefore always wins. This runs before base.OnStartup so the first window already gets
		// it.
		var font = Current.TryFindResource("Cond") as System.Windows.Media.FontFamily
			?? new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/Assets/fonts/"), "./#Oswald Medium");
		void Default(object sender, RoutedEventArgs _)
		{
			if (sender is DependencyObject d &&
				d.ReadLocalValue(System.Windows.Documents.TextElement.FontFamilyProperty) == DependencyProperty.UnsetValue)
				System.Windows.Documents.TextElement.SetFontFamily(d, font);
		}
		foreach (var type in new[] { typeof(Window), typeof(System.Windows.Controls.ContextMenu), typeof(System.Windows.Controls.ToolTip) })
			EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, new RoutedEventHandler(Default));
		EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.Popup), FrameworkElement.LoadedEvent, new RoutedEventHandler(Default));
	}
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr FindWindow(string? cls, string title);
	protected override void OnStartup(StartupEventArgs e)
	{
		UseGameFont();
		// From here each recognised argument form handles itself and returns. Only an empty
		// argument list or "--shot <dir>" reaches the full shell; any other arguments exit with
		// code 2.
		base.OnStartup(e);
		var args = e.Args;
		if (args.Length != 0 && args[0] == "--codex-notify")
		{
			// The process exit code is whatever AiPetHooks.Notify returns.
			Shutdown(AiPetHooks.Notify(args));
			return;
		}
		if (args.Length != 0 && args[0] == "--reminder-action")
		{
			// A reminder id is acted on only when exactly one follows the flag; the process exits
			// either way.
			if (args.Length == 2) Reminders.Activate(args[1]);
			Shutdown();
			return;
		}
		// Saver.TryRun recognises its own argument forms and returns true when it has taken over
		// startup.
		if (Saver.TryRun(this, args)) return;
		//  Standalone mode:  Seltabex --pet
		if (args.Length >= 1 && args[0] == "--pet")
		{
			// Pet-only mode takes no mutex, creates no ShellManager and never hides the taskbar.
			// UI errors are logged and marked handled so the pet keeps running, and closing the
			// pet window ends the process.
			Settings = SeltabexSettings.Load();
			petOnly = true;
			DispatcherUnhandledException += (_, ev) => { Paths.Log("pet UI error: " + ev.Exception); ev.Handled = true; };
			var window = new PetWindow(this);
			// A pet that could not load leaves nothing to show, so the process exits.
			if (!window.Ready) { Shutdown(); return; }
			pet = window;
			window.Closed += (_, _) => { music?.Stop(); Shutdown(); };
			window.Show();
			// Mock-up shot mode:  Seltabex --pet --bar
			if (args.Length >= 2 && args[1] == "--bar") { Quiet = true; Dispatcher.BeginInvoke(() => ShotTrick.Start(this), System.Windows.Threading.DispatcherPriority.ApplicationIdle); }
			else if (args.Length >= 2 && args[1] == "--toss")
			{
				Quiet = true;											//stage shots carry no sound
				// Three scripted tosses fire at 2, 6.5 and 11 seconds. Each timer stops itself so
				// it fires once, and the window closes at 16 seconds, which ends the process
				// through the Closed handler.
				foreach (var (delay, x, vx) in new[] { (2.0, 700.0, -900.0), (6.5, -2000.0, -1800.0), (11.0, 3600.0, -3600.0) })
				{
					var t = new Timer { Interval = TimeSpan.FromSeconds(delay) };
					t.Tick += (_, _) => { t.Stop(); window.DemoToss(x, vx); };
					t.Start();
				}
				var stop = new Timer { Interval = TimeSpan.FromSeconds(16) };
				stop.Tick += (_, _) => window.Close();
				stop.Start();
			}
			else
			{
				//  Background music starts here because the pet owns playback.
				if (Settings.MusicOn && Settings.MusicAtStartup) Music.Start();
				// Listener and event hooks follow the pet that now exists, exactly as SetPet does
				// in the full shell.
				UpdateListener();
				UpdateEvents();
			}
			return;
		}
		if (args.Length >= 2 && args[0] == "--watchdog")
		{
			// Requires exactly two arguments and a positive process id; anything else just exits.
			if (args.Length == 2 && int.TryParse(args[1], out var pid) && pid > 0) Watchdog.Run(pid);
			Shutdown();
			return;
		}
		// Animation harness captures the real effect, not an APNG of PNGs.
		if (args is ["--flighttest", var g]) { FlightTest(MinimizePolicy.Parse(g)); return; }
		if (args is ["--miniwindow"]) { MiniWindow(); return; }
		// Renders the wheel at 464×464 once its content has rendered, then logs where the first
		// button's label got its font so the UseGameFont class handler can be checked. The wheel
		// is built with an action callback that does nothing, and the process exits afterwards.
		if (args is ["--wheelshot", var wheelPng])
		{
			var wheel = new QuickWheelWindow(WheelChord.Parse("Alt+Q")!, "Hide", false, _ => { });
			wheel.ContentRendered += (_, _) =>
			{
				var panel = (FrameworkElement)wheel.Content!;
				var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(464, 464, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
				bitmap.Render(panel);
				var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
				encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
				using (var stream = System.IO.File.Create(wheelPng)) encoder.Save(stream);
				// Assumes the wheel's content is a Canvas with at least one Button; First throws
				// otherwise.
				var first = ((System.Windows.Controls.Canvas)panel).Children.OfType<System.Windows.Controls.Button>().First();
				var label = FirstTextBlock(first);
				Paths.Log($"wheelshot inner: {label?.FontFamily.Source} source={(label == null ? "" : DependencyPropertyHelper.GetValueSource(label, System.Windows.Controls.TextBlock.FontFamilyProperty).BaseValueSource.ToString())} button source={DependencyPropertyHelper.GetValueSource(first, System.Windows.Controls.Control.FontFamilyProperty).BaseValueSource}");
				Paths.Log("wheelshot font: " + System.Windows.Documents.TextElement.GetFontFamily(wheel).Source + " / button: " +
					string.Join(",", ((System.Windows.Controls.Canvas)panel).Children.OfType<System.Windows.Controls.Button>().Take(1).Select(m => ((System.Windows.Controls.Control)m).FontFamily.Source)));
				Shutdown();
			};
			wheel.Show();
			return;
		}
		if (args is ["--minitest", var miniStyle, var miniSeconds])
		{
			// A duration that does not parse exits with code 2.
			if (!int.TryParse(miniSeconds, out var seconds)) { Shutdown(2); return; }
			Environment.SetEnvironmentVariable("SELTABEX_FLIGHT_LOG", "1");
			// A fixed 48×40 target centred horizontally and 52 units above the bottom of the
			// primary screen; on a 1920-wide screen its left edge is 936.
			var target = new FlightRect(SystemParameters.PrimaryScreenWidth / 2 - 24, SystemParameters.PrimaryScreenHeight - 52, 48, 40);
			// The armed transitions never report fullscreen and receive no fullscreen collection.
			var armed = new WindowTransitions(MinimizePolicy.Parse(miniStyle), _ => target, () => false, null);
			var ticker = new Timer { Interval = TimeSpan.FromMilliseconds(500) };
			// A small state machine advanced by the 500 ms timer, run twice. It watches the window
			// and covers it after 2.5 s, minimizes it, waits 1.2 s, then activates it with a
			// restore. Phase 6 matches no case, so the ticks go idle until shutdown.
			var phase = 0;
			var phaseAt = Environment.TickCount64;
			ticker.Tick += (_, _) =>
			{
				// The window comes from a separate --miniwindow process whose title matches this
				// string.
				var hwnd = FindWindow(null, "Minimize test");
				// A zero handle means the test window is not up yet; the next tick looks again.
				if (hwnd == 0) return;
				var now = Environment.TickCount64;
				switch (phase)
				{
				case 0:
				case 3:
					armed.Watch(hwnd);
					// The phase clock resets on every transition, so each wait is measured from
					// the previous step.
					if (now - phaseAt > 2500) { armed.Cover(hwnd); phase++; phaseAt = now; }
					break;
				case 1:
				case 4:
					Native.ShowWindow(hwnd, SW_MINIMIZE);
					phase++;
					phaseAt = now;
					break;
				case 2:
					if (now - phaseAt > 1200)
					{
						// Phase 99 matches no case, which parks the machine while Activate plays;
						// the restore callback moves it on.
						phase = 99;
						armed.Activate(hwnd, () => { Native.ShowWindow(hwnd, SW_RESTORE); phase = 3; phaseAt = Environment.TickCount64; });
					}
					break;
				case 5:
					if (now - phaseAt > 1200)
					{
						phase = 99;
						armed.Activate(hwnd, () => { Native.ShowWindow(hwnd, SW_RESTORE); phase = 6; });
					}
					break;
				}
			};
			ticker.Start();
			var shut = new Timer { Interval = TimeSpan.FromSeconds(seconds) };
			// The transitions are disposed before exit even if the phases have not finished.
			shut.Tick += (_, _) => { shut.Stop(); armed.Dispose(); Shutdown(); };
			shut.Start();
			return;
		}

		if (args is ["--audiodevs", var audiodevs])
		{
			// Writes SessionVolume.Dump's text to the given path and exits.
			File.WriteAllText(audiodevs, SessionVolume.Dump());
			Shutdown();
			return;
		}

		// A seconds value that does not parse makes the pattern fail, so this falls through to the
		// final check and exits with code 2.
		if (args is ["--listen", var listenOut, var listenSeconds] && int.TryParse(listenSeconds, out var duration))
		{
			// The device to capture is chosen by the playing app named in the SELTABEX_LISTEN_APP
			// environment variable.
			BeatListener.Where = def =>
				SessionVolume.PlayingDevice(Environment.GetEnvironmentVariable("SELTABEX_LISTEN_APP") ?? "", def);
			using var listener = new BeatListener();
			listener.Start();
			using var csv = new StreamWriter(listenOut);
			var clock = System.Diagnostics.Stopwatch.StartNew();
			// Blocks the UI thread with Sleep and writes one row every 250 ms. A row holds the
			// elapsed time and either the tempo and beat position or a dash when no beat is
			// locked.
			while (clock.Elapsed.TotalSeconds < duration)
			{
				System.Threading.Thread.Sleep(250);
				csv.WriteLine(listener.TryBeat(out var beat, out var bpm) ? $"{clock.Elapsed.TotalSeconds:F2} bpm={bpm:F1} beat={beat:F2}" : $"{clock.Elapsed.TotalSeconds:F2} -");
			}
			Shutdown();
			return;
		}

		//  Plays a track with a known tempo and measures how far the heard beat drifts from it.
		if (args is ["--beatcheck", var checkTrack, var checkAnchor, var checkBpm, var checkOut])
		{
			// Plays a track whose beat zero sits at the anchor time and whose tempo is known, and
			// compares the listener against it. Every 50 ms it pumps the dispatcher and computes
			// the expected beat count from the player position. After a 10 s warm-up it records
			// the difference, wrapped to the nearest beat. Example: bpm 120, anchor 0.3 s,
			// position 10.3 s gives 20 expected beats; a heard beat of 20.1 gives a gap of 0.1,
			// written as 50 ms.
			var anchor = double.Parse(checkAnchor, System.Globalization.CultureInfo.InvariantCulture);
			var bpm = double.Parse(checkBpm, System.Globalization.CultureInfo.InvariantCulture);
			var player = new System.Windows.Media.MediaPlayer { Volume = 0.15 };
			player.Open(new Uri(checkTrack));
			using var listener = new BeatListener();
			listener.Start();
			player.Play();
			var rows = new List<string>();
			var errors = new List<double>();
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (clock.Elapsed.TotalSeconds < 25)
			{
				// A nested dispatcher frame rather than Sleep, so the MediaPlayer and timers keep
				// running on this thread while the loop waits; the timer ends the frame after 50
				// ms.
				var frame = new System.Windows.Threading.DispatcherFrame();
				var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(50), System.Windows.Threading.DispatcherPriority.Normal,
					(_, _) => frame.Continue = false, Dispatcher);
				System.Windows.Threading.Dispatcher.PushFrame(frame);
				timer.Stop();
				var expected = (player.Position.TotalSeconds - anchor) * bpm / 60;
				if (clock.Elapsed.TotalSeconds > 10 && listener.TryBeat(out var beat, out var heard))
				{
					var gap = beat - expected;
					// Subtracting the rounded value keeps the error within about half a beat of
					// zero.
					gap -= Math.Round(gap);
					errors.Add(gap);
					rows.Add($"{clock.Elapsed.TotalSeconds:F2} bpm={heard:F2} err={gap * 60000 / bpm:F0}ms");
				}
			}
			player.Stop();
			//  Circular mean, because each error wraps around a whole beat.
			var mean = Math.Atan2(errors.Sum(v => Math.Sin(2 * Math.PI * v)), errors.Sum(v => Math.Cos(2 * Math.PI * v))) / (2 * Math.PI);
			// Spread is the root mean square of each error's wrapped distance from that mean;
			// Max(1, Count) keeps an empty run from dividing by zero.
			var spread = Math.Sqrt(errors.Sum(v => { var d = v - mean; var m = d - Math.Round(d); return m * m; }) / Math.Max(1, errors.Count));
			rows.Insert(0, $"samples={errors.Count} mean={mean * 60000 / bpm:F0}ms spread={spread * 60000 / bpm:F0}ms (positive = her beat is early)");
			File.WriteAllLines(checkOut, rows);
			Shutdown();
			return;
		}

		// The shot directory must be non-blank; Paths.Preview is set from this before anything
		// else reads it.
		var sharedShot = args is ["--shot", var shotDir] && !string.IsNullOrWhiteSpace(shotDir);
		if (args.Length != 0 && !sharedShot) { Shutdown(2); return; }
		Paths.Preview = sharedShot;
		if (sharedShot)
		{
			// The finally block disposes the model and manager and shuts down even when
			// InitializeShell or a render throws.
			try { InitializeShell(true); RunShot(args[1]); }
			finally
			{
				AppIndex.Loaded -= SeedStartPins;
				Model?.Dispose();
				shell?.Dispose();
				Shutdown();
			}
			return;
		}
		// A second instance finds the mutex already created and exits quietly; OnExit disposes the
		// mutex.
		mutex = new System.Threading.Mutex(false, "FemmeSeltabex.Shell", out var created);
		if (!created) { Shutdown(); return; }			//  One desktop, one shell.
		// Both crash handlers send the shell into Quit so the taskbar comes back. UI exceptions
		// are marked handled so the dispatcher survives to run it, and Quit posts itself to the UI
		// thread when the AppDomain handler fires elsewhere.
		DispatcherUnhandledException += (_, ev) => { Paths.Log("UI crash: " + ev.Exception); ev.Handled = true; Quit(); };
		AppDomain.CurrentDomain.UnhandledException += (_, ev) => { Paths.Log("crash: " + ev.ExceptionObject); Quit(); };
		//  Windows grants only a bounded shutdown callback, so restoration must
		//  complete inside the synchronous Quit path.
		SessionEnding += (_, _) => Quit();
		// A failure anywhere in startup also runs Quit, which restores the taskbar only if
		// restoringRequired had been reached.
		try { InitializeShell(false); StartDesktop(); }
		catch (Exception ex) { Paths.Log("startup failed: " + ex); Quit(); }
	}
	void InitializeShell(bool shot)
	{
		// Shot mode creates no data directory and saves no settings, and it leaves the task
		// service not auto-started and the tray service off, so rendering never touches the live
		// desktop.
		if (!shot) Directory.CreateDirectory(Paths.Data);
		Settings = SeltabexSettings.Load();
		// Defaults are filled in before the save, so a first run writes a complete settings file.
		Settings.EnsureDefaults();
		if (!shot) Settings.Save();
		var config = ShellManager.DefaultShellConfig;
		config.EnableTasksService = true;
		config.AutoStartTasksService = !shot;
		config.TaskIconSize = ManagedShell.Common.Enums.IconSize.ExtraLarge;
		config.EnableTrayService = !shot;									//the screenshot harness never touches Explorer's tray
		config.AutoStartTrayService = !shot;
		// Saved tray pins go into the configuration before the ShellManager is built from it.
		if (Settings.TrayPins != null) config.PinnedNotifyIcons = Settings.TrayPins.ToArray();
		shell = new ShellManager(config);
		// Start pins are seeded once the app index reports it has loaded.
		AppIndex.Loaded += SeedStartPins;
	}
	void StartDesktop()
	{
		//  Published before anything is hidden: a crash or power loss between these two
		//  statements would otherwise leave the flag file absent and the OS bar gone.
		savedState = (int)shell.ExplorerHelper.GetTaskbarState();
		// The state file and the deleted clean-exit marker together record that the taskbar has
		// not yet been restored.
		File.WriteAllText(Paths.TaskbarStateFile, savedState.Value.ToString());
		File.Delete(Paths.CleanExitMarker);												//Restore wrote the last mark
		// StartWatchdog throws unless the watchdog signals readiness. That happens before
		// restoringRequired is set, so Quit then leaves the taskbar alone.
		StartWatchdog();
		// Set before hiding, so Quit still unhides the taskbar if hiding throws partway.
		restoringRequired = true;
		shell.ExplorerHelper.HideExplorerTaskbar = true;
		Model = new TaskbarModel(shell.Tasks, Settings);
		AppIndex.LoadAsync();
		AppIndex.Watch();													//start-menu rows update the moment an app is installed
		start = new StartMenuWindow(this);
		// The bar is told each time the start menu shows or hides.
		start.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) bar?.ShowForStart(); else bar?.AfterStart(); };
		fullscreenGuard ??= new FullscreenGuard(shell.FullScreenHelper);	//Pauses when a game goes fullscreen
		// Prewarming is queued at ApplicationIdle priority, so higher-priority work already queued
		// runs first.
		if (!Paths.Preview) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () => start?.Prewarm());
		CreateBar();
		ApplyWidgets();
		animationSystem = new WindowAnimationSystem(Paths.Data);
		// Subscribing before the first apply means any later change to the Windows animation
		// setting reconciles the transitions.
		Microsoft.Win32.SystemEvents.UserPreferenceChanged += AnimationSettingChanged;
		ApplyMinimizeAnimation();
		StartLevels();
		// save: false because the setting is already on; this only opens the pet.
		if (Settings.PetEnabled) SetPet(true, save: false);
		ReminderDesk.Start();
		Affection.Start();
		UpdateAiCompanion();
		if (Settings.MusicOn && Settings.MusicAtStartup) Music.Start();
		Updates = new Updater(this);
		Updates.Start();
		if (Updater.Enabled) notes = new Notes(this);
		// Item1 is the version text and Item2 the notes. Item3 chooses whether OpeningShow plays
		// before the notes window, which it then opens through the callback.
		if (Updates.Announcement is { } news)
		{
			// Posted again so the notes window opens from a fresh dispatcher turn after the show's
			// callback returns.
			void ShowNotes() => Dispatcher.BeginInvoke(() => WhatsNew.Show(news.Item1, news.Item2));
			//  Speaks before the notes window opens.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
				() => pet?.Note("Updated to " + news.Item1 + "!", 6));
			if (news.Item3)
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
					() => OpeningShow.Play(this, ShowNotes));
			else Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, ShowNotes);
		}
		// The keyboard hook opens the start menu with fromKeyboard set, which bypasses the
		// click-after-hide check in ToggleStart.
		hook = new KeyHook(() => ToggleStart(fromKeyboard: true));
		quickWheel = new QuickWheel(this);
		// An unparsable saved hotkey falls back to Alt+Q. A chord that cannot be bound is only
		// logged, so the shell runs without a wheel shortcut.
		var wheelChord = WheelChord.Parse(Settings.QuickWheelHotkey) ?? WheelChord.Parse("Alt+Q")!;
		if (!quickWheel.Bind(wheelChord)) Paths.Log("quick wheel: " + wheelChord.Label + " is unavailable");
		//  The switcher drives one of Model's managers, so it cannot exist before
		//  the taskbar model a few lines up.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, PrepareSwitcher);
		//  Tray pins start as mirrors of whatever Explorer already showed and become
		//  user-owned the moment she toggles one.  The one-time seed runs a few
		//  seconds after the tray is populated instead of on an empty collection.
		if (!Settings.TraySeededFromWindows)
		{
			// The timer stops itself on its first tick and re-checks the seeded flag, because a
			// pin toggle made before then may already have settled it. Promoted icons are pinned,
			// all others unpinned, and the flag and pins are saved so the seed never runs again.
			var t = new Timer { Interval = TimeSpan.FromSeconds(4) };
			traySeed = t;
			t.Tick += (_, _) =>
			{
				t.Stop();
				if (quitting || Settings.TraySeededFromWindows) return;
				var promoted = PromotedTrayExes();
				foreach (var icon in shell.NotificationArea.TrayIcons.ToList())
				{
					// Matching uses file names only and ignores case, so the same executable in
					// two folders counts as one.
					var promote = !string.IsNullOrEmpty(icon.Path) && promoted.Contains(System.IO.Path.GetFileName(icon.Path));
					if (promote && !icon.IsPinned) icon.Pin();
					else if (!promote && icon.IsPinned) icon.Unpin();
				}
				Settings.TraySeededFromWindows = true;
				SaveTrayPins();
			};
			t.Start();
		}
		// After seeding, each new tray icon is placed at Background priority so its properties can
		// settle before PlaceNewTrayIcon reads them.
		if (shell.NotificationArea?.TrayIcons is System.Collections.Specialized.INotifyCollectionChanged tray)
			tray.CollectionChanged += (_, e) =>
			{
				if (e.NewItems == null) return;
				foreach (var icon in e.NewItems.OfType<ManagedShell.WindowsTray.NotifyIcon>())
					Dispatcher.BeginInvoke(() => PlaceNewTrayIcon(icon), System.Windows.Threading.DispatcherPriority.Background);
			};
		Foreground.Track();
		Paths.Log("shell started, mode=" + Settings.Mode);
	}

	void SeedStartPins()
	{
		// Runs each time AppIndex reports Loaded, but only until the seeded flag is set once.
		if (quitting || Settings.StartPinsSeeded) return;
		var pins = Settings.StartPins ??= new List<string>();
		//  Only look when there is room.  Once seeded this never triggers again,
		//  so existing installs keep their whole list.
		foreach (var name in SeedNames)
		{
			// Stops at 18 pins; an install that already has 16 gains at most two.
			if (pins.Count >= 18) break;
			// A name with no matching app is skipped, and the first match wins when several apps
			// share a name.
			var app = System.Linq.Enumerable.FirstOrDefault(AppIndex.All, x =>
				x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (app is not null && !pins.Contains(app.Target, StringComparer.OrdinalIgnoreCase)
				//  Compare the resolved names too, so a pin with another target is not doubled.
				&& !pins.Any(p => AppEntry.FromPin(p).Name.Equals(app.Name, StringComparison.OrdinalIgnoreCase)))
				pins.Add(app.Target);
		}
		// Marked seeded even when nothing matched, so a later index load never adds pins to a list
		// the user has shaped.
		Settings.StartPinsSeeded = true;	//Even when nothing matched
		if (!Paths.Preview) Settings.Save();
	}

	static void StartWatchdog()
	{
		// The named ready event exists before the child starts, so the child can signal it however
		// early it gets there.
		using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, Watchdog.ReadyName(Environment.ProcessId));
		var path = Environment.ProcessPath ?? throw new InvalidOperationException("No executable path");
		var start = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false };
		// When running under the dotnet host, the assembly path goes first so the child starts
		// this program rather than the host alone.
		if (System.IO.Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
			start.ArgumentList.Add(typeof(App).Assembly.Location);
		// The child gets "--watchdog <pid>", which the watchdog branch in OnStartup accepts.
		start.ArgumentList.Add("--watchdog");
		start.ArgumentList.Add(Environment.ProcessId.ToString());
		using var dog = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("Watchdog did not start");
		// Waits at most 10 seconds, and also fails if the child has already exited.
		if (!ready.WaitOne(TimeSpan.FromSeconds(10)) || dog.HasExited) throw new InvalidOperationException("Watchdog did not become ready");
	}
	void CreateBar()
	{
		var screen = ManagedShell.AppBar.AppBarScreen.FromPrimaryScreen();
		// Only the mode "dock" builds a dock; every other value builds a bar on the primary
		// screen.
		bar = new TaskbarWindow(this, shell, screen, dock: Settings.Mode == "dock");
		bar.Show();
	}
	public void SetMode(string mode)
	{
		// Running transitions are cancelled before the bar they fly toward is replaced. AllowClose
		// lets the old bar close, and a new bar is then built with the saved mode.
		Settings.Mode = mode; Settings.Save();
		start?.HideMenu();
		windowTransitions?.Cancel();
		if (bar is { } old) { old.AllowClose = true; old.Close(); }
		CreateBar();
	}
	/// <summary>
	/// Zero until the music box has been created.
	/// </summary>
	internal TimeSpan BarMusicTime => music?.PlayTime ?? TimeSpan.Zero;

	//  Called only when something the glow's own tick does not track changes:
	//  a pin, an unpin, the start menu opening.
	internal void RefreshStartGlow() => bar?.ApplyAppearance();
	/// <summary>
	/// Created on first use with the current settings and a callback that reads the pet at call
	/// time.
	/// </summary>
	MusicBox? music;
	//  One soundtrack for the shell and for the pet that lives inside it
	internal MusicBox Music => music ??= new MusicBox(Settings, () => pet?.CurtainCall());

	public void SetPet(bool on, bool save = true)
	{
		// In pet-only mode the pet is the process, so turning it off saves and closes it, and
		// closing ends the process.
		if (petOnly) { if (!on) { Settings.Save(); pet?.Close(); } return; }
		if (save) { Settings.PetEnabled = on; Settings.Save(); }
		// When Paths.Midnight is set and no pet bundle is installed, a Companion window stands in
		// for the pet.
		var bundleExists = File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "pet", "pet.json"));
		var companionOnly = Paths.Midnight && !bundleExists;
		if (companionOnly)
		{
			if (on && companion == null)
			{
				companion = new Companion(this);
				companion.Show();
				if (shell.FullScreenHelper.FullScreenApps is System.Collections.Specialized.INotifyCollectionChanged fs)
					fs.CollectionChanged += FullscreenChanged;
				// Called once right away so the companion starts hidden when a fullscreen app is
				// already running.
				FullscreenChanged(null, null);
			}
			else if (!on) CloseCompanion();
			bar?.ApplyAppearance();
			return;
		}
		if (on && pet == null)
		{
			var window = new PetWindow(this);
			// A pet that failed to load is not shown, and the listener and event hooks are left as
			// they were.
			if (!window.Ready) return;
			pet = window;
			pet.Show();
			//  She ducks away while a game or video owns the screen
			if (shell.FullScreenHelper.FullScreenApps is System.Collections.Specialized.INotifyCollectionChanged fs)
				fs.CollectionChanged += PetFullscreenChanged;
		}
		else if (!on && pet != null)
		{
			// The handler goes with the pet, so turning her on again does not add a second one.
			if (shell.FullScreenHelper.FullScreenApps is System.Collections.Specialized.INotifyCollectionChanged fs) fs.CollectionChanged -= PetFullscreenChanged;
			pet.Close();
			pet = null;
		}
		// Listener and event hooks are re-evaluated on both paths because each depends on whether
		// a pet now exists.
		UpdateListener();
		UpdateEvents();
		bar?.ApplyAppearance();		//start-menu glow may need to turn on with the pet
	}

	void PetFullscreenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		=> pet?.OnFullscreen(shell.FullScreenHelper.FullScreenApps.Count > 0);

	void FullscreenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs? e)
	{
		//  The companion goes when Settings.PetHideInGames is on and a fullscreen app arrives.
		if (companion == null) return;
		// Arguments may be null because SetPet calls this directly as well as through the
		// collection event.
		if (Settings.PetHideInGames && shell.FullScreenHelper.FullScreenApps.Count > 0) companion.Hide(); else companion.Show();
	}

	void CloseCompanion()
	{
		if (companion == null) return;
		// The handler is removed before closing, so a later fullscreen change cannot show a closed
		// companion.
		if (shell.FullScreenHelper.FullScreenApps is System.Collections.Specialized.INotifyCollectionChanged fs) fs.CollectionChanged -= FullscreenChanged;
		companion.Close();
		companion = null;
	}

	internal void ApplyPreferences(string previousMode)
	{
		//  A changed mode builds replacement windows with current values;
		//  otherwise appearance changes patch the existing bar in place.
		if (previousMode != Settings.Mode) SetMode(Settings.Mode);
		else { Settings.Save(); bar?.ApplyAppearance(); }
	}
	/// <summary>
	/// Passing the current mode forces the in-place appearance path.
	/// </summary>
	public void SetAlign(string align) { Settings.BarAlign = align; ApplyPreferences(Settings.Mode); }
	
	public void SetStartStyle(string kind) { Settings.StartStyle = kind; ApplyPreferences(Settings.Mode); }
	internal void Customize()
	{
		if (quitting || start == null || bar == null) return;
		// Cue.Panel has no case of its own in Play, so it falls through to the default sound.
		Play(Cue.Panel);
		// The second argument opens the menu in its customize form, unlike ToggleStart, which
		// passes false.
		start.ShowFrom(bar.StartAnchor, true);
	}
	internal void React() => bar?.React();
	internal Updater? Updates { get; private set; }
	internal PetWindow? Pet => pet;
	PetWindow? pet;
	Companion? companion;
	bool petOnly;
	/// <summary>
	/// Created on first access; in preview mode it is never started, so shots see a player that is
	/// not tracking anything.
	/// </summary>
	internal NowPlaying Media
	{
		get
		{
			if (media == null)
			{
				media = new NowPlaying();
				if (!Paths.Preview) media.Start();
			}
			return media;
		}
	}
	NowPlaying? media;
	BeatListener? listener;
	DesktopEvents? events;
	internal void AfterGoodnight(Action then)
	{
		// The wait comes from the pet's goodnight only when that setting is on and a pet exists;
		// otherwise the action runs immediately. A 3-second goodnight runs the action from a
		// one-shot 3-second timer.
		var wait = Settings.PetGoodnight ? pet?.Goodnight() ?? 0 : 0;
		if (wait <= 0) { then(); return; }
		var t = new Timer { Interval = TimeSpan.FromSeconds(wait) };
		t.Tick += (_, _) => { t.Stop(); then(); };
		t.Start();
	}
	internal void UpdateEvents()
	{
		// Hooks exist exactly while a pet is open, reactions are enabled and this is not a
		// preview; the method creates or disposes them to match.
		var on = pet != null && Settings.PetReacts && !Paths.Preview;
		if (on && events == null)
		{
			events = new DesktopEvents();
			events.Attach(pet!);
			events.Seen += (k, d) => pet?.Notice(k, d);
		}
		else if (!on && events != null) { events.Dispose(); events = null; }
	}
	internal void RefreshLights() => bar?.RefreshLights();
	internal void UpdateListener()
	{
		//  One flag decides whether anything listens: her dancing, or the bar's lights
		//  while a media app plays and Windows animations are on.
		var need = !Paths.Preview && !quitting && ((pet != null && Settings.PetDance) ||
			(bar != null && Settings.MusicLights && (media?.Playing ?? false) && WindowCapture.AnimationsEnabled()));
		// Listening is needed when the pet dances, or when the bar's music lights are on while a
		// media app plays and Windows animations are enabled. A missing NowPlaying counts as not
		// playing.
		if (need && listener == null)
		{
			// The capture device follows the playing app, and null is returned while nothing
			// plays.
			BeatListener.Where = def => media?.Playing == true ? SessionVolume.PlayingDevice(media.App, def) : null;
			listener = new BeatListener();
			listener.Start();
			// Touching Media creates and starts NowPlaying, so the Playing state the selector and
			// TryBeat rely on is actually tracked.
			_ = Media;
		}
		else if (!need && listener != null) { listener.Dispose(); listener = null; }
	}
	//  The backing track wins; otherwise the captured output supplies a tempo.
	internal bool TryBeat(out double beats, out double bpm) =>
		Music.TryBeat(out beats, out bpm)
		|| (media?.Playing == true && listener != null && listener.TryBeat(out beats, out bpm));

	/// <summary>
	/// True for the shell's own soundtrack while it plays, or for a playing media app once the
	/// listener has locked onto a beat.
	/// </summary>
	internal bool MusicForDancing => (Settings.MusicOn && Music.Playing)
		|| (media?.Playing == true && listener?.Locked == true);
	/// <summary>
	/// A lifted comparison on null is false, so with no ShellManager this reports no fullscreen.
	/// </summary>
	internal bool InFullscreen => shell?.FullScreenHelper.FullScreenApps.Count > 0;
	internal bool StartOpen => start?.IsVisible == true;
	/// <summary>
	/// Quitting, or a missing bar or menu, makes this a no-op.
	/// </summary>
	public void ToggleStart(bool fromKeyboard = false)
	{
		if (quitting || start == null || bar == null) return;
		Paths.Log($"start: toggle (keyboard={fromKeyboard}, visible={start.IsVisible}, justHidden={start.JustHidden})");
		//  Quick repeated Windows key presses must not close a menu that just opened.
		if (fromKeyboard && start.IsVisible && start.OpenFor < 400) { Paths.Log("start: ignored quick repeat"); return; }
		// Any other toggle of an open menu hides it.
		if (start.IsVisible) { start.HideMenu(); return; }
		// A click arriving just after the menu hid itself is treated as the click that dismissed
		// it and does not reopen it. Keyboard presses always reopen.
		if (fromKeyboard || !start.JustHidden)
		{
			Play(Cue.Open);
			bar.WhirlStart();
			start.ShowFrom(bar.StartAnchor, false);
			pet?.React("start");
		}
	}
	//  Executables of the icons Windows shows promoted in its own tray settings.
	static HashSet<string> PromotedTrayExes()
	{
		// Only file names are returned. Read errors leave whatever was collected, which may be an
		// empty set.
		var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		try
		{
			using var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
				@"Control Panel\NotifyIconSettings");
			// A missing key gives no names, so seeding then unpins everything.
			foreach (var name in root?.GetSubKeyNames() ?? Array.Empty<string>())
			{
				using var k = root!.OpenSubKey(name);
				//  IsPromoted is non-zero for pinned icons.
				if (k?.GetValue("IsPromoted") is int promoted && promoted != 0 &&
					k.GetValue("ExecutablePath") is string exe)
					result.Add(Path.GetFileName(exe));
			}
		}
		catch { }								//Seeding is best-effort
		return result;
	}

	//  A pin specified by the same executable name must survive a GUID swap.
	void PlaceNewTrayIcon(ManagedShell.WindowsTray.NotifyIcon icon)
	{
		// Before seeding finishes, new icons are left for the seed timer to decide.
		if (quitting || !Settings.TraySeededFromWindows) return;
		var pins = Settings.TrayPins ?? new();
		var exe = string.IsNullOrEmpty(icon.Path) ? "" : Path.GetFileName(icon.Path);
		// A pin matches by executable or by GUID. The pin text is cut just after its first ".exe"
		// and that file name compared: "C:\Tools\clock.exe x" gives "clock.exe". The ".exe" must
		// not start the text, and an icon with an empty GUID matches only by name.
		var wanted = pins.Any(p =>
			(exe.Length > 0 && p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var i && i > 0 &&
				Path.GetFileName(p.Substring(0, i + 4)).Equals(exe, StringComparison.OrdinalIgnoreCase)) ||
			(icon.GUID != Guid.Empty && p.Equals(icon.GUID.ToString(), StringComparison.OrdinalIgnoreCase)));
		// Nothing changes and nothing is saved when the icon is already in the wanted state.
		if (wanted == icon.IsPinned) return;
		if (wanted) icon.Pin(); else icon.Unpin();
		SaveTrayPins();
	}

	public void SaveTrayPins()
	{
		// Reads the pins back from the notification area so the settings mirror what the shell
		// holds; no list gives an empty one.
		Settings.TrayPins = shell.NotificationArea.PinnedNotifyIcons?.ToList() ?? new();
		Settings.Save();
	}
	public void Quit()
	{
		// Calls from other threads are posted to the UI thread and dropped once dispatcher
		// shutdown has begun.
		void Cleanup(Action action) { try { action(); } catch (Exception ex) { Paths.Log("cleanup: " + ex.Message); } }	//One stubborn component must not strand the others
		if (!Dispatcher.CheckAccess()) { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(Quit); return; }
		// A second call, from a crash handler or session end, returns here.
		if (quitting) return;
		quitting = true;
		Paths.Log("shell quitting");
		AppIndex.Loaded -= SeedStartPins;
		//  Local hooks and timers stop first. OS surfaces and runtime listed last.
		traySeed?.Stop();
		// Each step runs inside Cleanup, so an exception is logged and the remaining steps still
		// run.
		Cleanup(() => hook?.Dispose());
		Cleanup(() => quickWheel?.Dispose());
		Cleanup(() => reminders?.Stop());
		Cleanup(() => petGames?.Close());
		Cleanup(() => aiCompanion?.Dispose());
		Cleanup(() => affection?.Stop());
		Cleanup(StopMinimizeAnimation);
		Cleanup(() => WindowSwitcher?.Close());
		Cleanup(() => osd?.Close());
		Cleanup(Audio.Dispose);
		Cleanup(() => pet?.Close());
		Cleanup(StopWidgets);
		Cleanup(() => player?.Close());
		Cleanup(() => music?.Stop());
		Cleanup(() => listener?.Dispose());
		Cleanup(CloseCompanion);
		Cleanup(() => start?.Close());
		Cleanup(() => { if (bar != null) { bar.AllowClose = true; bar.Close(); } });
		Cleanup(() => Model?.Dispose());
		Cleanup(ReleaseCues);
		// The taskbar is unhidden before the ShellManager is disposed, while its Explorer helper
		// is still alive.
		if (restoringRequired) Cleanup(() => shell.ExplorerHelper.HideExplorerTaskbar = false);
		Cleanup(() => shell?.Dispose());
		if (restoringRequired) Cleanup(() =>
		{
			// The clean-exit marker is written only when the saved state was restored, so a
			// missing marker means restoration did not complete.
			if (Native.RestoreExplorerTaskbar(savedState)) File.WriteAllText(Paths.CleanExitMarker, DateTime.Now.ToString("o"));
		});
		Shutdown();
	}
	/// <summary>
	/// Repeats the animation teardown for exits that bypass Quit; after Quit it returns
	/// immediately. Disposing the mutex frees the name for the next instance.
	/// </summary>
	protected override void OnExit(ExitEventArgs e) { StopMinimizeAnimation(); mutex?.Dispose(); base.OnExit(e); }

	//  ===================================================================
	//  Shared harness entry: `Femme.Shell --shot <dir>`
	//  UI-thread XAML rendering to PNG only. No APPBAR, no hook, no Explorer
	//  hiding: safe to run from a script while the real shell is up.
	//  ===================================================================
	void RunShot(string outDir)
	{
		// Widgets and the city are cleared so the early renders show none. The order matters: the
		// player, level and quick shots write files that SwitchShot later reads back, and the dock
		// pass writes calendar.png for it too.
		System.IO.Directory.CreateDirectory(outDir);
		Settings.EnabledWidgets = new();
		Settings.City = null;
		PlayerShots(outDir);
		PanelShots(outDir);
		LevelShots(outDir);
		QuickShots(outDir);
		Settings.ShowSeltabexSprite = Settings.UiSounds = true;
		Settings.Mode = "bar";
		Settings.StartStyle = "ringspiral";
		Settings.BarAlign = "center";
		Model = new TaskbarModel(shell.Tasks, Settings);
		AppIndex.LoadAsync();
		// Waits up to 20 seconds for the app index, pumping the dispatcher so posted work keeps
		// running.
		var until = DateTime.Now.AddSeconds(20);
		while (AppIndex.All.Count == 0 && DateTime.Now < until) Pump(200);
		Pump(100);
		// Rebuilds the pinned buttons from the settings the shot just adjusted.
		Model.Rebuild();											// Rebuild pinned buttons from Settings
		// Demo apps come first when present; the list is then padded with short-named apps that
		// have icons, de-duplicated by target and capped at 18.
		var demo = new[] { "File Explorer", "Steam", "Spotify", "Obsidian", "OBS Studio", "Task Manager",
			"7-Zip File Manager", "Blender", "Settings", "Disk Cleanup", "AIDA64 Extreme", "Character Map",
			"Control Panel", "Resource Monitor", "Snipping Tool", "Command Prompt", "Paint", "Notepad" };
		// Existing pins are resolved before index entries, so a pinned copy of an app is found
		// before an indexed one.
		var available = (Settings.StartPins ?? new List<string>()).Select(AppEntry.FromPin).Concat(AppIndex.All).ToList();
		Settings.StartPins = demo.Select(name => available.FirstOrDefault(a => a.Name == name && a.Icon != null)?.Target)
			.OfType<string>()
			.Concat(available.Where(a => a.Icon != null && a.Name.Length < 16).Select(a => a.Target))
			.Distinct(StringComparer.OrdinalIgnoreCase).Take(18).ToList();	// First run must already look full
		var pinned = Settings.StartPins.Select(AppEntry.FromPin)
			.Select(a => new { Title = a.Name, Icon = (System.Windows.Media.ImageSource?)a.Icon }).ToList();
		// Fills the strip up to seven entries with system tools; three found apps add four
		// fallbacks.
		if (pinned.Count < 7)
		{
			//  Strip-sized fallbacks for hosts without the demo's apps.
			var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
			foreach (var (title, exe) in new[] { ("Notepad", "notepad.exe"), ("Command Prompt", "cmd.exe"), ("Task Manager", "Taskmgr.exe"), ("Control Panel", "control.exe"), ("Registry Editor", "regedit.exe"), ("Character Map", "charmap.exe"), ("Resource Monitor", "resmon.exe") }
					.Take(7 - pinned.Count))
				pinned.Add(new { Title = title, Icon = (System.Windows.Media.ImageSource?)ShellIcons.Get(System.IO.Path.Combine(system, exe), 48) });
		}
		var wall = LoadWallpaper();
		//  Both replacement surfaces, rendered straight to PNG rather than through the
		//  screen-only popups.
		foreach (var dock in new[] { false, true })
		{
			// The bar is rendered first, then the dock. Tasks 0, 2, 3 and 5 show as running, 0 and
			// 3 as grouped, and 3 as active.
			var window = new TaskbarWindow(this, shell, ManagedShell.AppBar.AppBarScreen.FromPrimaryScreen(), dock);
			(dock ? window.DockTasks : window.BarTasks).ItemsSource = pinned.Take(7).Select((a, i) => new
			{
				a.Icon,
				Tooltip = a.Title,
				IsRunning = i is 0 or 2 or 3 or 5,
				IsMulti = i is 0 or 3,
				IsActive = i == 3,
				IsFlashing = false,
			}).ToList();
			// The tray shows the eighth to tenth pinned entries.
			window.BarTray.ItemsSource = pinned.Skip(7).Take(3);
			#region
			// Runs only on the dock pass, so each popup card is rendered once.
			if (dock)
			{
				//  The popups never appear in the poster frame, so their cards are rendered alone.
				window.CalendarPopup.Child = null;
				// Detaching the card from its popup lets it be rendered as a standalone element.
				window.CalendarCard.SelectDate(DateOnly.FromDateTime(DateTime.Today));
				var cal = window.CalendarCard;
				// Cards are measured at a fixed width and unbounded height, then rendered at the
				// rounded-up desired height.
				cal.Measure(new System.Windows.Size(354, double.PositiveInfinity));
				Render(cal, 354, Math.Ceiling(cal.DesiredSize.Height), System.IO.Path.Combine(outDir, "calendar.png"), wall, 520);
				var panel = new System.Windows.Controls.StackPanel
				{
					Background = (System.Windows.Media.Brush)Resources["Wine"], Margin = new Thickness(0),
				};
				// Menu items are built by hand in a bordered panel, since the context menu itself
				// never renders here.
				foreach (var (label, glyph) in new[] { ("Femme Seltabex - Notepad", "\uE7C4"), ("Open new Notepad", "\uE8A7"),
					("Unpin from taskbar", "\uE77A"), ("Close window", "\uE8BB"), ("End task", "\uEA39"),
					("Lock", "\uE72E"), ("Sleep", "\uE708"), ("Sign out", "\uE748"), ("Restart", "\uE777"),
					("Shut down", "\uE7E8") })
					panel.Children.Add(new System.Windows.Controls.MenuItem { Header = label, Icon = MenuGlyph.Of(glyph) });
				var card = new System.Windows.Controls.Border
				{
					Background = (System.Windows.Media.Brush)Resources["Wine"], BorderBrush = (System.Windows.Media.Brush)Resources["Rim"],
					BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(5), Child = panel,
				};
				card.Measure(new System.Windows.Size(260, double.PositiveInfinity));
				Render(card, 260, Math.Ceiling(card.DesiredSize.Height), System.IO.Path.Combine(outDir, "menu.png"), null, 0);
				//  Real leap day, so the postcard's leap overlay is exercised too.
				cal.SelectDate(new DateOnly(2028, 2, 29));
				// A leap day is selected so the leap overlay is exercised, then the postcard face
				// of the same date.
				Render(cal, 354, Math.Ceiling(cal.DesiredSize.Height), System.IO.Path.Combine(outDir, "leap_day.png"), wall, 520);
				cal.ShowPostcard(true);
				Render(cal, 354, Math.Ceiling(cal.DesiredSize.Height), System.IO.Path.Combine(outDir, "postcard.png"), wall, 520);
				// The overflow card shows pinned entries four to eleven.
				window.OverflowTray.ItemsSource = pinned.Skip(3).Take(8);
				window.OverflowPopup.Child = null;
				Pump(100);
				// Measured, arranged, pumped and measured again, so the height used for the render
				// includes the overflow items once they exist.
				window.TrayCard.Measure(new System.Windows.Size(216, double.PositiveInfinity));
				window.TrayCard.Arrange(new Rect(window.TrayCard.DesiredSize));
				Pump(100);
				window.TrayCard.Measure(new System.Windows.Size(216, double.PositiveInfinity));
				Render(window.TrayCard, 216, Math.Ceiling(window.TrayCard.DesiredSize.Height), System.IO.Path.Combine(outDir, "tray.png"), wall, 800);
			}
			#endregion
			// The window's content is detached and rendered on its own.
			var content = (FrameworkElement)window.Content!;
			window.Content = null;
			// The dock is 84 units tall and the bar 52. The wallpaper is offset by 1080 minus the
			// height, so the strip behind the bar matches the bottom of a 1080-high screen: 1028
			// for the bar.
			var h = dock ? 84d : 52d;
			Render(content, 1920, h, System.IO.Path.Combine(outDir, dock ? "dock.png" : "bar.png"), wall, 1080 - h);
			//  Both replacement surfaces own a pill, not only the bar.
			var pill = dock ? window.DockPill : window.BarPill;
			var rim = dock ? window.DockRim : window.BarRim;
			// Pill and lights are painted from the soundtrack cover; the rim is rendered at 0.92
			// for the playing shot and 0.52 for the resting one.
			pill.Sample(MusicBox.Cover);
			window.PaintLights(MusicBox.Cover);
			rim.Opacity = 0.92;
			Render(content, 1280, h, System.IO.Path.Combine(outDir, dock ? "music_dock.png" : "music_bar.png"), wall, 1080 - h);
			rim.Opacity = 0.52;
			Render(content, 1280, h, System.IO.Path.Combine(outDir, dock ? "music_dock_rest.png" : "music_bar_rest.png"), wall, 1080 - h);
			WidgetShots(window, content, h, outDir);
			// Pill and rim stay hidden for the remaining shots of this pass.
			rim.Visibility = pill.Visibility = Visibility.Collapsed;
			// The drop marker is shown at index 2, then hidden again after its shot.
			window.ShowPinMarker(2);
			Render(content, 1920, h, System.IO.Path.Combine(outDir, dock ? "dock_pin_drop.png" : "bar_pin_drop.png"), wall, 1080 - h);		// drag drop-target marker
			(dock ? window.DockPinMarker : window.BarPinMarker).Visibility = Visibility.Collapsed;
			window.Highlight(true);
			Render(content, 1024, h, System.IO.Path.Combine(outDir, dock ? "dock_hover.png" : "bar_hover.png"), wall, 1080 - h);
			window.Highlight(false);
			if (!dock)
			{
				// Left alignment with the ring start is rendered, then the centred ring-spiral
				// look is restored before the desktop composite.
				Settings.BarAlign = "left";
				Settings.StartStyle = "ring";
				window.ApplyAppearance();
				Render(content, 1280, h, System.IO.Path.Combine(outDir, "bar_left.png"), wall, 1080 - h);
				Settings.BarAlign = "center";
				Settings.StartStyle = "ringspiral";
				window.ApplyAppearance();
				RenderDesktop(window, content, h, wall, outDir);
			}
			else
			{
				//  Dock at rest: spiral start, no sprite.
				Settings.StartStyle = "spiral";
				// The sprite and style are put back afterwards so later shots start from the
				// defaults.
				Settings.ShowSeltabexSprite = false;
				window.ApplyAppearance();
				Render(content, 1024, h, System.IO.Path.Combine(outDir, "dock_quiet.png"), wall, 1080 - h);
				Settings.StartStyle = "ringspiral";
				Settings.ShowSeltabexSprite = true;
			}
		}
		// These run last: SwitchShot reads earlier PNGs, and RenderStart adds pins that the bar
		// shots must not include.
		SwitchShot(outDir);
		RenderStart(outDir, wall, available);
		FlightShots(outDir);
	}

	//  Every panel and card, rendered from the exact component and
	//  feature instances the running shell would show.
	void PanelShots(string outDir)
	{
		// Every panel is built from the component's own preview entry point and rendered over a
		// transparent background.
		Render(QuickWheelWindow.Preview(), 464, 464, System.IO.Path.Combine(outDir, "quick-wheel.png"), null, 0);
		{
			FrameworkElement m = SettingsWindow.QuickWheelShot(this);
			m.Measure(new System.Windows.Size(470, double.PositiveInfinity));
			Render(m, 470, Math.Ceiling(m.DesiredSize.Height), System.IO.Path.Combine(outDir, "quick-wheel-settings.png"), null, 0);
		}
		Render(PetWindow.ChaosPreview(), 680, 355, System.IO.Path.Combine(outDir, "chaos.png"), null, 0);
		foreach (var (file, panel) in AffectionPanel.Previews())
		{
			//  These have no in-window Loaded event to supply the family before measuring.
			System.Windows.Documents.TextElement.SetFontFamily(panel, (System.Windows.Media.FontFamily)FindResource("Cond"));
			panel.Measure(new(panel.Width, double.PositiveInfinity));
			Render(panel, panel.Width, Math.Ceiling(panel.DesiredSize.Height), System.IO.Path.Combine(outDir, file + ".png"), null, 0);
		}
		{
			FrameworkElement m = WhatsNew.Card("0.2.0", WhatsNew.Notes(), () => { });
			m.Measure(new(600, double.PositiveInfinity));
			Render(m, 600, Math.Ceiling(m.DesiredSize.Height), System.IO.Path.Combine(outDir, "whats-new.png"), null, 0);
		}
		//  A caption legibly names each prize as it lands.
		foreach (var prize in AffectionProgress.Rewards[Perk.Caption])
		{
			FrameworkElement m = SpeechWindow.CaptionPreview(prize.Name);
			m.Measure(new(430, double.PositiveInfinity));
			// Six extra units of height are added below each caption.
			Render(m, 430, Math.Ceiling(m.DesiredSize.Height) + 6, System.IO.Path.Combine(outDir, "caption-" + prize.Name + ".png"), null, 0);
		}
		// One 160-wide cell per tint reward.
		Render(PetWindow.TintPreview(), 160 * AffectionProgress.Rewards[Perk.Tint].Length, 125,
			System.IO.Path.Combine(outDir, "pet-tints.png"), null, 0);
		{
			FrameworkElement m = SettingsWindow.AiCompanionShot(this);
			m.Measure(new(470, double.PositiveInfinity));
			Render(m, 470, Math.Ceiling(m.DesiredSize.Height), System.IO.Path.Combine(outDir, "coding-mode.png"), null, 0);
		}
		// Blocks the UI thread until the async preview check finishes.
		AiCompanion.CheckPreview(outDir).GetAwaiter().GetResult();
		{
			// The reminder editor is wrapped in the companion card frame at 410 wide, with a name
			// callback that returns an empty string.
			var form = CompanionCard.Frame(Reminders.CreateEditor(false, _ => "", null), 410);
			form.Measure(new(410, double.PositiveInfinity));
			Render(form, 410, Math.Ceiling(form.DesiredSize.Height), System.IO.Path.Combine(outDir, "reminder.png"), null, 0);
		}
		foreach (PetGame chosen in Enum.GetValues(typeof(PetGame)))
		{
			FrameworkElement m = PetGames.Preview(chosen);
			m.Measure(new(490, double.PositiveInfinity));
			Render(m, 490, Math.Ceiling(m.DesiredSize.Height), System.IO.Path.Combine(outDir, $"game-{chosen}.png"), null, 0);
		}
		//  Both peek poses on the same stage.
		foreach (var (pose, progress) in new[] { ("tucked", 0d), ("out", 1d) })
		{
			// The same lurk frame is placed at progress 0 (tucked) and 1 (out) on a clipped
			// 480×220 stage, so only the visible part is drawn.
			var stage = new System.Windows.Controls.Canvas { Width = 480, Height = 220, ClipToBounds = true, Background = (System.Windows.Media.Brush)Resources["Wine"] };
			var source = new System.Windows.Media.Imaging.BitmapImage(new(Path.Combine(AppContext.BaseDirectory, "Assets", "pet", "lurk", "003.png")));
			var picture = new System.Windows.Controls.Image { Source = source, Width = 320, Height = 180 };
			var place = PetWindow.PeekShotPosition(new Rect(0, 0, 480, 220), 320, 180, progress);
			System.Windows.Controls.Canvas.SetLeft(picture, place.X);
			System.Windows.Controls.Canvas.SetTop(picture, place.Y);
			stage.Children.Add(picture);
			Render(stage, 480, 220, System.IO.Path.Combine(outDir, "peek-" + pose + ".png"), null, 0);
		}
	}

	internal void UpdateAiCompanion()
	{
		// Preview mode never starts the companion.
		if (Paths.Preview) return;
		if (!Settings.AiCompanionEnabled) { aiCompanion?.Dispose(); aiCompanion = null; return; }
		// Hook refresh runs in the background once, when the companion is first created.
		if (aiCompanion == null) _ = Task.Run(AiPetHooks.Refresh);
		// Signals may arrive on any thread, so each one is posted to the dispatcher before the pet
		// reacts.
		aiCompanion ??= new AiCompanion(signal => Dispatcher.BeginInvoke(() => ReactToAi(signal)), null);
	}
	void ReactToAi(AiPetEvent signal)
	{
		// Signals are dropped while the feature is off or the pet is hidden, tucked at an edge or
		// on stage.
		if (!Settings.AiCompanionEnabled || Pet is not { IsVisible: true } || Pet.IsTucked || Pet.OnStage) return;

		var (pose, note) = signal.Reaction;
		Play(Cue.Message);
		if (pose != null) Pet.Play(new[] { new PetStep(pose, 1, .7) }, true);
		// The note lasts 3 seconds plus one per 16 characters, kept within 4 to 20: 48 characters
		// give 6, 16 give 4, and 400 are capped at 20.
		Pet.Note(note, Math.Clamp(3 + note.Length / 16.0, 4, 20));
	}
	internal string ChangeWheelShortcut(string text)
	{
		// The returned text is the status line for the settings page; preview mode or no wheel
		// returns an empty string.
		if (Paths.Preview || quickWheel == null) return "";
		var chord = WheelChord.Parse(text);
		if (chord == null) return "Use modifiers and a letter, number or function key, such as Ctrl+Alt+Q.";
		// The setting is saved only after the new chord binds.
		if (!quickWheel.Bind(chord)) return chord.Label + " is already in use or reserved.";
		Settings.QuickWheelHotkey = chord.Label;
		Settings.Save();
		return "Shortcut set to " + chord.Label + ".";
	}
	internal void UseWheelAction(WheelAction action)
	{
		switch (action)
		{
		case WheelAction.Peek:
			// Peek opens and saves a pet when there is none, otherwise toggles between tucked and
			// shown.
			if (pet == null) { SetPet(true, save: true); } else if (pet.IsTucked) pet.ShowFromEdge(); else pet.TuckAtEdge();
			break;
		case WheelAction.Music:
			if (Music.Available) Music.Toggle(true);
			else Toast.Show("Music", "The soundtrack is unavailable.", "\uE189");
			break;
		case WheelAction.ShotTrick: ShotTrick.Start(this); break;
		case WheelAction.Timer: ReminderDesk.Open(true); break;
		case WheelAction.Quiet:
			Settings.PetQuiet = !Settings.PetQuiet;
			Settings.Save();
			// A visible, untucked pet announces the change itself; otherwise a toast does.
			if (pet is { IsVisible: true, IsTucked: false }) pet.QuietChanged();
			else Toast.Show("Femme Seltabex", Settings.PetQuiet ? "Voice muted" : "Voice restored", "\uE198");
			break;
		case WheelAction.Games: Games.Open(); break;
		case WheelAction.Toss:
			// If the pet cannot load, pet stays null and the toss is skipped.
			if (pet == null) SetPet(true, save: true);
			pet?.TossFromWheel();
			break;
		}
	}

	static void FlightShots(string outDir)
	{
		// Each custom style in each direction becomes one strip of seven posters taken at fixed
		// fractions of its duration.
		foreach (var style in Enum.GetValues<MinimizeStyle>().Where(s => MinimizePolicy.Custom(s)))
			foreach (var restore in new[] { false, true })
			{
				var strip = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
				// A 500 ms flight is sampled at 0, 90, 180, 250, 320, 410 and 500 ms.
				double d = WindowFlight.DurationMs(style, restore);
				foreach (var progress in new[] { 0, 0.18, 0.36, 0.5, 0.64, 0.82, 1d })
				{
					var poster = new FlightPreview(style) { Margin = new Thickness(2) };
					poster.Seek(restore, d * progress);
					strip.Children.Add(poster);
				}
				var motion = restore ? "restore" : "minimize";
				Render(strip, 1596, 148, Path.Combine(outDir, $"window_{style.ToString().ToLowerInvariant()}_{motion}.png"), null, 0);
			}
	}

	//  The replacement surface over a wallpaper, with the start menu opened from its anchor.
	void RenderDesktop(TaskbarWindow w, FrameworkElement root, double h, System.Windows.Media.Imaging.BitmapSource? wall, string outDir)
	{
		#region
		// Loads PNGs from the output directory by absolute path.
		System.Windows.Media.Imaging.BitmapImage Shot(string name) => new System.Windows.Media.Imaging.BitmapImage(new Uri(
			System.IO.Path.GetFullPath(System.IO.Path.Combine(outDir, name + ".png"))));
		// A separate start menu is created and its card detached to stand in for the open menu.
		var shownStart = new StartMenuWindow(this);
		var shownStartCard = (FrameworkElement)shownStart.Content!;
		shownStart.Content = null;
		shownStart.PrepareShot("");
		var desktop = new System.Windows.Controls.Grid();
		// The bar's root is fixed to its height and pinned to the bottom of a 1440×840 grid before
		// layout.
		root.Height = h;
		root.VerticalAlignment = VerticalAlignment.Bottom;		//desktop height, anchored exactly as the window is
		desktop.Children.Add(root);
		desktop.Measure(new System.Windows.Size(1440, 840));
		desktop.Arrange(new Rect(0, 0, 1440, 840));
		desktop.UpdateLayout();
		//	The same anchor point the window places it on, rather than a second copy of the bar's layout.
		var orb = w.StartAnchor;
		// The menu's centre lines up with the centre top of the start anchor, and its bottom edge
		// overlaps the anchor by 4 units. An anchor at (720, 788) with a 600×700 menu gives a
		// margin of (420, 92).
		var at = orb.TranslatePoint(new System.Windows.Point(orb.ActualWidth / 2, 0), desktop);
		var menuBox = new System.Windows.Controls.Border
		{
			Width = shownStart.Width, Height = shownStart.Height,
			Child = shownStartCard, VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(at.X - shownStart.Width / 2,
				at.Y - shownStart.Height + 4, 0, 0),
		};
		desktop.Children.Add(menuBox);
		Render(desktop, 1440, 840, System.IO.Path.Combine(outDir, "desktop.png"), wall, 240);
		// The midnight composites are made only when all three images already exist in the output
		// directory.
		if (!new[] { "wallpaper_rose", "night_watch", "companion" }.All(n =>
			File.Exists(System.IO.Path.Combine(outDir, n + ".png")))) return;

		desktop.Children.Add(new System.Windows.Controls.Image
		{
			Source = Shot("night_watch"),
			Width = 300, Height = 312, HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 28, 26, 0),
		});
		desktop.Children.Add(new System.Windows.Controls.Image
		{
			Source = Shot("companion"), Height = 182,
			Width = 324, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0, 0, 222, h),
		});
		// The menu is hidden for the first composite and shown for the second.
		menuBox.Visibility = Visibility.Collapsed;
		var paper = Shot("wallpaper_rose");
		Render(desktop, 1920, 1080, System.IO.Path.Combine(outDir, "midnight.png"), paper, 0);
		menuBox.Visibility = Visibility.Visible;
		// Render re-arranged the grid at 1920×1080, so the anchor position is measured again
		// before the menu is placed.
		at = orb.TranslatePoint(new System.Windows.Point(orb.ActualWidth / 2, 0), desktop);
		menuBox.Margin = new Thickness(at.X - shownStart.Width / 2, at.Y - shownStart.Height + 4, 0, 0);
		Render(desktop, 1920, 1080, System.IO.Path.Combine(outDir, "midnight_start.png"), paper, 0);
		#endregion
	}

	void RenderStart(string outDir, System.Windows.Media.Imaging.BitmapSource? wall, List<AppEntry> available)
	{
		#region
		// The card is detached and rendered at the window's size over the wallpaper offset by 300.
		var sm = new StartMenuWindow(this);
		var card = (FrameworkElement)sm.Content!;
		void Poster(string name) => Render(card, sm.Width, sm.Height, System.IO.Path.Combine(outDir, name + ".png"), wall, 300);
		sm.Content = null;
		//  Back to the home view so each capture below starts from a settled, known state.
		sm.PrepareShot("");
		// Each search text passed to PrepareShot changes the view, and the pumps let the results
		// settle before capture.
		Pump(300);
		Poster("start");
		sm.PinReaction(true);
		Poster("pinned");
		sm.PrepareShot("*trick");
		Poster("trick");
		sm.PrepareShot("*cards");
		Poster("tricks");
		//  ...and with more pins, so the scrolled list is shown too.
		Settings.StartPins.AddRange(available.Where(a => a.Initial != "#").Select(a => a.Target)
			.Except(Settings.StartPins, StringComparer.OrdinalIgnoreCase).Take(6));
		// Up to six more pins, excluding entries whose initial is "#", lengthen the list for the
		// scrolled shot.
		sm.PrepareShot("");
		Pump(100);
		//  The scroller sits at its top in every earlier capture; this answers
		//  "can you see everything you pinned".
		sm.PinScroll.ScrollToEnd();
		Poster("start_more");
		sm.PrepareShot("dis");
		Pump(300);
		Poster("start_search");
		sm.PrepareShot("*all");
		Pump(300);
		Poster("start_all");
		sm.PrepareShot("moonlit sonata");
		Poster("start_web");
		sm.PrepareShot("*settings");
		Poster("settings");
		// The second settings shot is taken with the sprite and sounds off in dock mode with the
		// spiral start.
		Settings.ShowSeltabexSprite = Settings.UiSounds = false;
		Settings.Mode = "dock";
		Settings.StartStyle = "spiral";
		sm.PrepareShot("*settings");
		Poster("settings_quiet");
		Settings.ShowSeltabexSprite = true;
		//  One file per settings page, produced by switching pages on the real window content.
		foreach (var shotPage in new[] { "Bar", "Her", "Updates", "Guide", "UpdatesReady", "About", "Music" })
			Render(SettingsWindow.ShotContent(this, shotPage), 760, 600, System.IO.Path.Combine(outDir, "seltabex_settings_"
				+ shotPage.ToLowerInvariant() + ".png"), null, 0);
		#endregion
	}

	//  Same file Windows paints behind us; the poster reuses the real art.
	static System.Windows.Media.Imaging.BitmapSource? LoadWallpaper()
	{
		// Reads the wallpaper file that Windows keeps in the roaming profile, decoded to 1920
		// pixels wide.
		try
		{
			var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"Microsoft\\Windows\\Themes\\TranscodedWallpaper");
			if (!System.IO.File.Exists(path)) return null;
			var wall = new System.Windows.Media.Imaging.BitmapImage();
			wall.BeginInit();
			wall.UriSource = new Uri(path);						//the transcoded wallpaper is a local file
			// OnLoad reads the whole image at once, so the file is not held open afterwards.
			wall.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			wall.DecodePixelWidth = 1920;
			wall.EndInit();
			return wall;
		}
		catch { return null; }
	}

	//  An ordinary visible window for the harness, with the title the --minitest pass looks for.
	async void MiniWindow()
	{
		// A topmost window at a fixed position titled to match the lookup in --minitest.
		var stage = new Window { Title = "Minimize test", Width = 720, Height = 460,
			Left = 300, Top = 160, Topmost = true,
			Background = (System.Windows.Media.Brush)(FindResource("Ink")!),
			Content = new System.Windows.Controls.TextBlock { Text = "Velvet Moon", FontSize = 64,
				Foreground = (System.Windows.Media.Brush)FindResource("Pink")!,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalAlignment = System.Windows.VerticalAlignment.Center } };
		stage.Show();
		stage.Activate();
		// Reading the handle forces the window's native handle to exist.
		_ = new System.Windows.Interop.WindowInteropHelper(stage).Handle;
		//	The window stays up for eleven seconds so an animation can be watched on it.
		await System.Threading.Tasks.Task.Delay(11000);
		// The window closes after 11 seconds.
		Shutdown();
	}
	//  Drives the real flight machinery: covers a real window, waits out the pause,
	//  undoes it and brings the window back, twice.
	async void FlightTest(MinimizeStyle style)
	{
		var stage = new Window { Title = "Flight test", Width = 720, Height = 460,
			Left = 300, Top = 160, Topmost = true,
			Background = (System.Windows.Media.Brush)FindResource("Ink")!,
			Content = new System.Windows.Controls.TextBlock { Text = "Velvet Moon",
				FontFamily = (System.Windows.Media.FontFamily)FindResource("Serif")!, FontSize = 64,
				Foreground = (System.Windows.Media.Brush)FindResource("Pink")!,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalAlignment = System.Windows.VerticalAlignment.Center } };
		stage.Show();
		await System.Threading.Tasks.Task.Delay(1200);						// let the window finish its first paint
		var hwnd = new System.Windows.Interop.WindowInteropHelper(stage).Handle;
		// The screen size is in device-independent units while the capture works in pixels, so the
		// DPI scale converts it. A 1920-wide screen at scale 1.5 becomes 2880 pixels, and the
		// anchor's left edge becomes 1416.
		var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(stage);
		var anchor = new FlightRect(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX / 2 - 24,
			SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY - 52, 48, 40);
		for (var round = 0; round < 2; round++)
		{
			// Each round snapshots the real window, plays the cover while hiding it, pauses 700
			// ms, then plays the reverse and shows it again.
			var shot = WindowCapture.Take(hwnd, (uint)Environment.ProcessId);
			// Without a snapshot the rounds stop and the process exits.
			if (shot == null) { Paths.Log("flighttest: no snapshot"); break; }
			WindowGhost.Warm();
			//  Cover a REAL window, as the bar-click path does.
			var cover = WindowGhost.Show(shot, anchor, style, false);
			stage.Hide();
			await cover;
			await System.Threading.Tasks.Task.Delay(700);
			await WindowGhost.Show(shot, anchor, style, true);
			stage.Show();
			await System.Threading.Tasks.Task.Delay(900);
		}
		Shutdown();
	}

	/// <summary>
	/// Gives the element the shell font when it has none and is not a window. It lays the element
	/// out at exactly w×h, pumps the dispatcher, then draws a dark fill and the wallpaper beneath
	/// it in the same bitmap.
	/// </summary>
	static void Render(FrameworkElement fe, double w, double h, string path, System.Windows.Media.Imaging.BitmapSource? wall, double wallY)
	{
		//  A detached element inherits no font from any window, so the shell font is set on it directly.
		if (fe.ReadLocalValue(System.Windows.Documents.TextElement.FontFamilyProperty) == System.Windows.DependencyProperty.UnsetValue
			&& fe is not Window)
			System.Windows.Documents.TextElement.SetFontFamily(fe, (System.Windows.Media.FontFamily)System.Windows.Application.Current.FindResource("Cond"));
		// The element is measured and arranged at the exact output size, whatever its desired size
		// is.
		fe.Measure(new System.Windows.Size(w, h));							// a live (closed) leaf never measures itself
		fe.Arrange(new Rect(0, 0, w, h));
		fe.UpdateLayout();
		Pump(100);															// GradientStops / lazy styles resolve here
		fe.UpdateLayout();
		var dv = new System.Windows.Media.DrawingVisual();
		using (var dc = dv.RenderOpen())
		{
			dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 30, 40)),
				null, new Rect(0, 0, w, h));
			if (wall != null)
			{
				// The wallpaper is scaled to 1920 wide with its aspect kept: a 3840×2160 image
				// gives f = 0.5 and a height of 1080.
				var f = 1920d / wall.PixelWidth;
				dc.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h)));
				// Centred horizontally, so a 1280-wide render starts 320 units to the left, and
				// shifted up by wallY; the clip keeps it inside the frame.
				dc.DrawImage(wall, new Rect((w - 1920) / 2, -wallY, 1920, wall.PixelHeight * f));
				dc.Pop();
			}
		}
		// The sizes are truncated to whole pixels at 96 DPI, and the element is drawn over the
		// background in the same bitmap.
		var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)w, (int)h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
		rtb.Render(dv);
		rtb.Render(fe);
		var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
		enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
		using var fs = System.IO.File.Create(path);
		enc.Save(fs);
	}

	//  Runs the dispatcher for about the given time so pending layout and rendering settle.
	static void Pump(int ms)
	{
		// A nested frame that the timer ends after the given time. The timer runs at Background
		// priority, below layout and rendering, so work of those kinds queued earlier completes
		// first.
		var frame = new System.Windows.Threading.DispatcherFrame();
		var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(ms), System.Windows.Threading.DispatcherPriority.Background,
			(_, _) => frame.Continue = false, System.Windows.Threading.Dispatcher.CurrentDispatcher);
		System.Windows.Threading.Dispatcher.PushFrame(frame);
		timer.Stop();
	}

	//  The first TextBlock in the visual tree below o.
	internal static System.Windows.Controls.TextBlock? FirstTextBlock(System.Windows.DependencyObject o)
	{
		// Depth-first in child order; the element itself counts, and null means no TextBlock was
		// found.
		if (o is System.Windows.Controls.TextBlock t) return t;
		for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); i++)
			if (FirstTextBlock(System.Windows.Media.VisualTreeHelper.GetChild(o, i)) is { } found) return found;
		return null;
	}
	//  Bright generated UI cues, not desktop-notification clicks.
	internal void Play(Cue cue)
	{
		// Silent in preview and Quiet modes, with UI sounds off, and during teardown.
		if (Paths.Preview || Quiet || !Settings.UiSounds || quitting) return;
		try
		{
			if (!players.TryGetValue(cue, out var player))
			{
				// Open and Message share a file but get separate players. Any cue without its own
				// case, such as Panel, uses the default file.
				var file = cue switch { Cue.Open => "Memo_Open", Cue.Pin => "CheckButton", Cue.Trick => "FocusGlass", Cue.Message => "Memo_Open", _ => "Opendialog" };
				player = new System.Media.SoundPlayer(Application.GetResourceStream(
					new Uri("pack://application:,,,/Assets/sfx/" + file + ".wav")).Stream);
				players.Add(cue, player);
			}
			player.Play();
		}
		catch (Exception ex) { Paths.Log("UI cue: " + ex.Message); }
	}
	void ReleaseCues()
	{
		// Each player was built over a resource stream, so the stream is disposed along with it.
		foreach (var p in players.Values) { p.Stream?.Dispose(); p.Dispose(); }
		players.Clear();
	}

	/// <summary>
	/// Does nothing when the overlay failed to start.
	/// </summary>
	internal void ShowVolume(int percent, bool muted, string? name = null) => osd?.Display(percent, muted, false, name);
	// Apps that ignore media keys still get recognized level changes.
	void StartLevels()
	{
		// A failure is logged and the shell runs without the level overlay.
		try { osd = new Osd(); osd.Listen(this); }
		catch (Exception ex) { Paths.Log("Level overlay unavailable: " + ex.Message); }
	}

	static void LevelShots(string directory)
	{
		var level = new Osd();
		var inner = (FrameworkElement)level.Content!;
		level.Content = null;
		// One overlay is repainted four times; only the entry named "brightness" is painted as
		// brightness.
		foreach (var (name, percent, muted, app) in new (string, int, bool, string?)[] {
			("volume", 68, false, null), ("mute", 0, true, null), ("brightness", 42, false, null), ("app-volume", 56, false, "Microsoft Edge") })
		{
			level.Paint(percent, muted, name == "brightness", app);
			Render(inner, level.Width, level.Height, System.IO.Path.Combine(directory, name + ".png"), null, 0);
		}
		level.Close();
	}

	/// <summary>
	/// True while a player window is open.
	/// </summary>
	internal bool Detached => player != null;
	/// <summary>
	/// Reading Media creates NowPlaying when it does not yet exist.
	/// </summary>
	internal bool Soundtrack => (Music.Playing || Music.Paused) && !Media.Playing;
	internal event Action? PlayerMoved;
	internal void PullPlayer(System.Windows.Point screen)
	{
		// Only one player at a time, never in preview, and only while a bar exists.
		if (Paths.Preview || player != null || bar == null) return;
		// The screen point in device pixels is converted to device-independent units through the
		// bar's composition target.
		var at = PresentationSource.FromVisual(bar)!.CompositionTarget!.TransformFromDevice.Transform(screen);
		// The player is placed 100 left of and 22 above the point: (1000, 500) gives Left 900, Top
		// 478.
		player = new PlayerWindow(this) { Left = at.X - 100, Top = at.Y - 22 };
		// Closing clears the field before PlayerMoved fires, so listeners see Detached as false.
		player.Closed += (_, _) => { player = null; PlayerMoved?.Invoke(); };
		PlayerMoved?.Invoke();
		var shown = player;
		shown.Show();
		shown.MovePlayer();
		shown.KeepInView();
	}
	internal bool OverBar(System.Windows.Point screen)
	{
		if (bar?.IsVisible != true) return false;
		// Converted into the bar's coordinates; the edges count as inside.
		var local = bar.PointFromScreen(screen);
		return local.X >= 0 && local.X <= bar.ActualWidth && local.Y >= 0 && local.Y <= bar.ActualHeight;
	}

	void PlayerShots(string directory)
	{
		// Each mode gets its own player window, simulated and then detached for rendering.
		foreach (var mode in new[] { "player", "karaoke", "plain" })
		{
			var player = new PlayerWindow(this);
			player.Simulate(mode);
			var inner = (FrameworkElement)player.Card;
			player.Content = null;
			//  PlayerWindow owns its theme, so its brushes come along with the detached card.
			inner.Resources.MergedDictionaries.Add(player.Resources);
			Render(inner, player.Width, player.Height, System.IO.Path.Combine(directory, mode + ".png"), null, 0);
		}
	}

	static void QuickShots(string directory)
	{
		// The quick settings panel is filled with fixed values and rendered at its measured
		// height; the toast is rendered from its detached content.
		var quick = new QuickSettings();
		quick.PaintLevel(true, 68, false);
		quick.Wireless.Text = "Connected";
		quick.Battery.Visibility = System.Windows.Visibility.Visible;
		quick.Charge.Text = "82%   ·   Charging";
		quick.Measure(new System.Windows.Size(quick.Width, double.PositiveInfinity));
		Render(quick, quick.Width, Math.Ceiling(quick.DesiredSize.Height), System.IO.Path.Combine(directory, "quick.png"), null, 0);
		var toast = new Toast();
		toast.SetMessage("Theme ready", "Midnight is ready for your next listening session.", "\uE8D6");
		var inner = (FrameworkElement)toast.Content!;
		toast.Content = null;
		Render(inner, toast.Width, toast.Height, System.IO.Path.Combine(directory, "toast.png"), null, 0);
		toast.Close();
	}
	public Switcher? WindowSwitcher { get; private set; }
	void PrepareSwitcher()
	{
		if (quitting) return;
		// On failure WindowSwitcher stays null and the error is logged. It is assigned only after
		// Prepare succeeds.
		try { var switcher = new Switcher(); switcher.Prepare(Model); WindowSwitcher = switcher; }
		catch (Exception ex) { Paths.Log("Native Alt+Tab: " + ex.Message); }
	}

	//  The switcher samples the posters rendered earlier in this run.
	static void SwitchShot(string directory)
	{
		// Reads the quick, volume and calendar PNGs, so it must run after the shots that write
		// them.
		System.Windows.Media.Imaging.BitmapSource At(string name) => new System.Windows.Media.Imaging.BitmapImage(new Uri(
			System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, name + ".png"))));
		var switcher = new Switcher();
		switcher.Sample(At("quick"), At("volume"), At("calendar"));
		var inner = (FrameworkElement)switcher.Content!;
		switcher.Content = null;
		Render(inner, switcher.Width, switcher.Height, System.IO.Path.Combine(directory, "switcher.png"), null, 0);
		// Checked after rendering and before the switcher closes.
		switcher.VerifySample();
		switcher.Close();
	}

	/// <summary>
	/// Ids come back from WidgetRules.Order; Single throws unless each id matches exactly one
	/// widget.
	/// </summary>
	internal IEnumerable<IBarWidget> OrderedWidgets => WidgetRules.Order(Settings.WidgetOrder, Widgets.Select(w => w.Id).ToArray())
		.Select(id => Widgets.Single(w => w.Id == id));
	/// <summary>
	/// A fixed set of widgets, enabled or disabled by their ids in the settings.
	/// </summary>
	internal readonly IBarWidget[] Widgets = { new WeatherWidget(), new StatsWidget(), new ClipboardWidget(), new UsbWidget() };
	/// <summary>
	/// HashSet Add and Remove report whether anything changed, which keeps ApplyWidgets from
	/// starting or stopping a widget twice.
	/// </summary>
	readonly HashSet<IBarWidget> running = new();

	internal void ApplyWidgets()
	{
		// Enabled widgets that are not yet running are started with a callback that refreshes the
		// bar's badges, disabled running ones are stopped, and the bar then rebuilds its widget
		// area.
		Settings.EnabledWidgets ??= new();
		foreach (var widget in Widgets)
			if (Settings.EnabledWidgets.Contains(widget.Id))
			{
				if (running.Add(widget)) widget.Start(this, () => bar?.UpdateBadges());
			}
			else if (running.Remove(widget)) widget.Stop();
		bar?.BuildWidgets();
	}
	/// <summary>
	/// Stops every running widget and forgets them.
	/// </summary>
	void StopWidgets() { foreach (var w in running) w.Stop(); running.Clear(); }
	void WidgetShots(TaskbarWindow w, FrameworkElement root, double height, string dir)
	{
		// Starts every widget with the default order for the widget shots. Per-widget cards and
		// the settings page are rendered on the bar pass only, and everything is disabled again
		// afterwards so later shots show no widgets.
		Settings.EnabledWidgets = Widgets.Select(widget => widget.Id).ToList();
		Settings.WidgetOrder = null;
		ApplyWidgets();
		w.BuildWidgets();
		Render(root, 1280, height, System.IO.Path.Combine(dir, w.IsDock ? "widgets_dock.png" : "widgets_bar.png"), null, 0);
		if (!w.IsDock)
		{
			foreach (var widget in Widgets)
			{
				var card = WidgetUI.Card(widget, this, () => { });
				card.Measure(new(340, double.PositiveInfinity));
				Render(card, 340, Math.Ceiling(card.DesiredSize.Height),
					System.IO.Path.Combine(dir, "widget_" + widget.Id + ".png"), null, 0);
			}
			Render(SettingsWindow.ShotContent(this, "Widgets"), 760, 600,
				System.IO.Path.Combine(dir, "seltabex_settings_widgets.png"), null, 0);
		}
		Settings.EnabledWidgets.Clear();
		ApplyWidgets();
		w.BuildWidgets();
	}
}
