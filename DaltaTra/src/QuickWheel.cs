/*
 * Opens a seven-option radial menu at the pointer when a global hotkey fires and runs the chosen
 * action when the chord is let go. QuickWheel owns a message-only window that receives the hotkey
 * registered through Bind and creates one QuickWheelWindow at a time. That window centres itself
 * on the pointer, maps pointer direction or wheel scrolling to an option through QuickWheelRules,
 * and polls the keyboard until the chord key or a required modifier is released, which passes the
 * selection to the callback, or Escape is pressed, which cancels it. WheelChord parses and
 * normalises the chord text that Bind receives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfCanvas = System.Windows.Controls.Canvas;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace DaltaTra
{
    internal sealed class QuickWheel : IDisposable
    {
        private const int BaseId = 0x7800;
        private readonly App app;
        private readonly HwndSource messages;
        private int registeredId;
        private WheelChord chord;
        private QuickWheelWindow open;

        internal QuickWheel(App app)
        {
            this.app = app;
            // ParentWindow -3 is HWND_MESSAGE: a window that only receives messages, never shown,
            // which RegisterHotKey needs as a target for WM_HOTKEY.
            messages = new HwndSource(new HwndSourceParameters("Seltabex Bell quick wheel")
                { ParentWindow = new IntPtr(-3) });
            messages.AddHook(Message);
        }

        internal bool Bind(WheelChord next)
        {
            if (next == chord) return true;
            // The id alternates between two values so the new hotkey can be registered before the
            // old one is freed; if registration fails, the earlier chord stays bound and in use.
            var id = registeredId == BaseId ? BaseId + 1 : BaseId;
            if (!Native.RegisterHotKey(messages.Handle, id, (uint)next.Modifiers | Native.MOD_NOREPEAT,
                    next.Key)) return false;
            if (registeredId != 0) Native.UnregisterHotKey(messages.Handle, registeredId);
            registeredId = id; chord = next;
            return true;
        }

        private IntPtr Message(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x0312 is WM_HOTKEY with the hotkey id in wParam; other messages, and ids this class
            // did not register, pass through unhandled.
            if (msg != Native.WM_HOTKEY || wParam.ToInt64() != registeredId || chord == null) return IntPtr.Zero;
            handled = true;
            // A chord pressed while the wheel is already open is consumed but ignored, so only one
            // wheel exists at a time.
            if (open != null) return IntPtr.Zero;
            // The first option's label comes from app.Pet: Summon when it is null, Peek when it is
            // tucked, otherwise Hide.
            var peek = app.Pet == null ? "Summon" : app.Pet.IsTucked ? "Peek" : "Hide";
            open = new QuickWheelWindow(chord, peek, app.Settings.PetQuiet, app.UseWheelAction);
            open.Closed += (_, _) => open = null;
            open.Show();
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            // The window is closed before the hotkey is freed and the source disposed.
            open?.Close();
            if (registeredId != 0) Native.UnregisterHotKey(messages.Handle, registeredId);
            messages.Dispose();
        }
    }

    internal sealed class QuickWheelWindow : Window
    {
        internal const int Size = 464;
        private readonly WheelChord chord;
        private readonly Action<WheelAction> use;
        private readonly WheelView view;
        /// <summary>
        /// Polls every 20 ms at Input priority to catch the release of the chord.
        /// </summary>
        private readonly DispatcherTimer release = new(DispatcherPriority.Input)
            { Interval = TimeSpan.FromMilliseconds(20) };
        /// <summary>
        /// Captured once at construction, so the window opens where the pointer was when the hotkey
        /// fired, even if it moves before the handle exists.
        /// </summary>
        private readonly System.Drawing.Point pointer = System.Windows.Forms.Cursor.Position;
        private Point? last;
        private bool finished;

        internal QuickWheelWindow(WheelChord chord, string peek, bool quiet, Action<WheelAction> use)
        {
            this.chord = chord; this.use = use;
            view = new WheelView(peek, quiet);
            Content = view.Canvas; Title = "Seltabex Bell quick wheel";
            WindowStyle = WindowStyle.None; AllowsTransparency = true; ResizeMode = ResizeMode.NoResize;
            Topmost = true; ShowInTaskbar = false; Width = Height = Size;
            Background = Brushes.Transparent; WindowStartupLocation = WindowStartupLocation.Manual;
            SourceInitialized += (_, _) => Position();
            // Recording the pointer on load makes the first mouse move at the same spot a no-op,
            // so the selection stays -1 until the pointer really moves, and releasing at once runs
            // nothing.
            Loaded += (_, _) => { last = Mouse.GetPosition(this); Focus(); release.Start(); };
            Closed += (_, _) => { release.Stop(); finished = true; };
            // Losing activation, for example to a click elsewhere, cancels without running an
            // action.
            Deactivated += (_, _) => Finish(false);
            PreviewKeyDown += (_, e) => { if (e.Key != Key.Escape) return; e.Handled = true; Finish(false); };
            PreviewMouseMove += (_, e) =>
            {
                var p = e.GetPosition(this);
                if (last == p) return;
                last = p;
                view.Select(QuickWheelRules.Direction(p.X - Size / 2.0, p.Y - Size / 2.0));
            };
            // Scrolling is swallowed here so it only steps the selection and never reaches
            // anything under the wheel.
            PreviewMouseWheel += (_, e) => { e.Handled = true; view.Select(QuickWheelRules.Scroll(view.Selection, e.Delta)); };
            release.Tick += (_, _) =>
            {
                // 0x1B is Escape; Escape wins over a release seen on the same tick.
                if (Down(Native.Escape)) Finish(false);
                else if (!Down((int)chord.Key) || !ModifiersHeld()) Finish(true);
            };
        }

        private void Position()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var area = WinFormsScreen.FromPoint(pointer).WorkingArea;
            // Flags 0x15 are NOSIZE, NOZORDER and NOACTIVATE. This first move puts the window on
            // the pointer's monitor so GetDpiForWindow then reports that monitor's DPI.
            SetWindowPos(hwnd, IntPtr.Zero, pointer.X, pointer.Y, 0, 0, 0x15);
            // Size is in device-independent units; at 144 dpi, 464 becomes ceil(464 × 1.5) = 696
            // physical pixels. A zero DPI is read as 96.
            var dpi = GetDpiForWindow(hwnd); var physical = (int)Math.Ceiling(Size * (dpi == 0 ? 1 : dpi / 96.0));
            // The window is centred on the pointer and pushed inside the working area; the
            // Math.Max keeps the upper bound at least the lower one, because Math.Clamp throws
            // when the minimum exceeds the maximum.
            var left = Math.Clamp(pointer.X - physical / 2, area.Left, Math.Max(area.Left, area.Right - physical));
            var top = Math.Clamp(pointer.Y - physical / 2, area.Top, Math.Max(area.Top, area.Bottom - physical));
            SetWindowPos(hwnd, IntPtr.Zero, left, top, 0, 0, 0x15);
        }

        /// <summary>
        /// Virtual-key codes: 0x12 Alt, 0x11 Ctrl, 0x10 Shift, and 0x5B or 0x5C for the left or
        /// right Win key. Only modifiers in the chord are checked, so extra held keys do not
        /// matter.
        /// </summary>
        private bool ModifiersHeld() =>
            (!chord.Modifiers.HasFlag(WheelModifiers.Alt) || Down(Native.Alt))
            && (!chord.Modifiers.HasFlag(WheelModifiers.Ctrl) || Down(Native.Control))
            && (!chord.Modifiers.HasFlag(WheelModifiers.Shift) || Down(Native.Shift))
            && (!chord.Modifiers.HasFlag(WheelModifiers.Win) || Down(Native.LeftWin) || Down(Native.RightWin));

        /// <summary>
        /// Guarded because Close raises Deactivated, which calls back in here; the selection is
        /// read before Close, and the action runs only after the window is gone.
        /// </summary>
        private void Finish(bool accept)
        {
            if (finished) return;
            finished = true;
            var selection = view.Selection;
            Close();
            if (accept && selection >= 0) use((WheelAction)selection);
        }

        /// <summary>
        /// GetAsyncKeyState sets the high bit while the key is down, which makes the short
        /// negative.
        /// </summary>
        private static bool Down(int key) => GetAsyncKeyState(key) < 0;
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after,
            int x, int y, int w, int h, uint flags);

        /// <summary>
        /// Builds a wheel with no window and the Timer option highlighted, returned as a bare
        /// canvas for display elsewhere.
        /// </summary>
        internal static FrameworkElement Preview()
        {
            var view = new WheelView("Hide", false);
            view.Select((int)WheelAction.Timer);
            return view.Canvas;
        }

        private sealed class WheelView
        {
            private readonly string[] labels;
            /// <summary>
            /// Each index is the value cast to WheelAction in Finish, so the label order in the
            /// constructor decides which action each option runs.
            /// </summary>
            private readonly Button[] options = new Button[QuickWheelRules.Count];
            private readonly TextBlock action = CompanionCard.Text("", 15, "Petal");
            internal WpfCanvas Canvas { get; } = new() { Width = Size, Height = Size,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 24, 12, 24)) };   // near-transparent, still hit-tested
            internal int Selection { get; private set; } = -1;

            internal WheelView(string peek, bool quiet)
            {
                // The Quiet option reads Voice on when quiet is already set, naming the switch it
                // would make.
                labels = new[] { peek, "Music", "Shot trick", "Timer", quiet ? "Voice on" : "Quiet", "Games", "Toss her" };
                var outer = new Ellipse { Stroke = CompanionCard.Brush("Rim"), StrokeThickness = 1.5,
                    Fill = CompanionCard.Brush("Wine") };
                Put(outer, Size / 2, Size / 2, 366, 366);
                var inner = new Ellipse { Stroke = CompanionCard.Brush("Rose"), StrokeThickness = 1, Opacity = .42 };
                Put(inner, Size / 2, Size / 2, 236, 236);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                action.TextAlignment = TextAlignment.Center; text.Children.Add(action);
                var release = CompanionCard.Text("Release to use", 12, "Blush");
                release.TextAlignment = TextAlignment.Center; release.Margin = new Thickness(0, 4, 0, 2);
                text.Children.Add(release);
                var esc = CompanionCard.Text("Esc cancels", 11, "Dim");
                esc.TextAlignment = TextAlignment.Center; text.Children.Add(esc);
                var center = new Border { CornerRadius = new CornerRadius(60), Background = CompanionCard.Brush("Ink"),
                    BorderBrush = CompanionCard.Brush("Rose"), BorderThickness = new Thickness(1), Child = text };
                Put(center, Size / 2, Size / 2, 122, 122);
                for (var i = 0; i < options.Length; i++)
                {
                    var option = i;
                    // Option 0 sits at the top, and the rest follow clockwise at equal 2π/7 steps
                    // on a radius of 168, between the inner ring (radius 118) and the outer ring
                    // (radius 183); screen y grows downward, hence the minus before cos.
                    var angle = Math.PI * 2 * i / options.Length;
                    var button = options[i] = CompanionCard.Button(labels[i]);
                    button.Margin = new Thickness(0); button.Focusable = false;
                    // Clicking an option only selects it; the action still runs on release.
                    button.Click += (_, _) => Select(option);
                    AutomationProperties.SetName(button, labels[i]);
                    Put(button, Size / 2 + 168 * Math.Sin(angle), Size / 2 - 168 * Math.Cos(angle), 99, 42);
                }
                Select(-1);
            }

            private void Put(FrameworkElement element, double x, double y, double width, double height)
            {
                element.Width = width; element.Height = height;
                // Put takes a centre point, so every element is placed by its middle rather than
                // its top-left corner.
                WpfCanvas.SetLeft(element, x - width / 2); WpfCanvas.SetTop(element, y - height / 2);
                Canvas.Children.Add(element);
            }

            internal void Select(int index)
            {
                Selection = index;
                // -1 shows the prompt and leaves every option unhighlighted.
                action.Text = index < 0 ? "Move or scroll" : labels[index];
                for (var i = 0; i < options.Length; i++)
                {
                    options[i].Background = CompanionCard.Brush(i == index ? "ActiveFill" : "Ink");
                    options[i].BorderBrush = CompanionCard.Brush(i == index ? "Petal" : "Rose");
                    options[i].BorderThickness = new Thickness(i == index ? 2 : 1);
                }
            }
        }
    }

    internal sealed record WheelChord(WheelModifiers Modifiers, uint Key, string Label)
    {
        internal const string Default = "Alt+Q";
        internal static WheelChord Parse(string text)
        {
            // Pieces are trimmed, so shift + alt + f05 yields ALT and SHIFT modifiers, key code
            // 0x74 and the label Alt+Shift+F5.
            var pieces = text.Split('+', StringSplitOptions.TrimEntries);
            // A modifier is required: a bare key gives one piece and is rejected, and more than
            // four modifiers cannot all be distinct.
            if (pieces.Length is < 2 or > 5) return null;
            WheelModifiers modifiers = 0;
            for (var i = 0; i < pieces.Length - 1; i++)
            {
                var value = pieces[i].ToUpperInvariant() switch
                {
                    "ALT" => WheelModifiers.Alt,
                    "CTRL" or "CONTROL" => WheelModifiers.Ctrl,
                    "SHIFT" => WheelModifiers.Shift,
                    "WIN" or "WINDOWS" => WheelModifiers.Win,
                    _ => default(WheelModifiers),
                };
                // An unknown name or a modifier given twice makes the whole chord invalid.
                if (value == 0 || modifiers.HasFlag(value)) return null;
                modifiers |= value;
            }
            var key = pieces[^1].ToUpperInvariant();
            uint code;
            // Upper-case letters and digits have virtual-key codes equal to their character codes.
            if (key.Length == 1 && key[0] is (>= 'A' and <= 'Z') or (>= '0' and <= '9')) code = key[0];
            else if (key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key.AsSpan(1), out var number)
                     && number is >= 1 and <= 24) { code = (uint)(0x70 + number - 1); key = "F" + number; }
            else return null;
            // The label is rebuilt in a fixed Ctrl, Alt, Shift, Win order, so different spellings
            // of one chord give equal records and Bind sees them as the same chord.
            var parts = new List<string>();
            foreach (var part in new[] { WheelModifiers.Ctrl, WheelModifiers.Alt, WheelModifiers.Shift, WheelModifiers.Win })
                if (modifiers.HasFlag(part)) parts.Add(part.ToString());
            parts.Add(key);
            return new WheelChord(modifiers, code, string.Join("+", parts));
        }
    }
    internal static class QuickWheelRules
    {
        internal const int Count = 7;
        internal static int Direction(double x, double y)
        {
            // Within 49 units of the centre nothing is selected, so the centre disc acts as a
            // neutral zone.
            if (x * x + y * y < 49 * 49) return -1;
            // Atan2(x, -y) measures clockwise from straight up, matching the option layout.
            // Pointing right gives π/2 × 7 / 2π = 1.75, which rounds to option 2; pointing left
            // gives -1.75 → -2, and the double modulo maps it to 5.
            return ((int)Math.Round(Math.Atan2(x, -y) * Count / (Math.PI * 2)) % Count + Count) % Count;
        }
        internal static int Scroll(int current, int delta)
        {
            if (delta == 0) return current;
            // A positive delta (wheel away from the user) steps backward and a negative one
            // forward; each 120-unit notch is one step, and smaller deltas still move one.
            var direction = delta > 0 ? -1 : 1;
            var steps = Math.Max(1, Math.Abs(delta / 120));
            // From no selection, one step forward starts at 6 and wraps to 0, and one step back
            // gives 6. From 3 with delta -240: 3 + 2 = 5.
            return ((current < 0 ? direction > 0 ? Count - 1 : 0 : current) + direction * steps % Count + Count) % Count;
        }
    }
}
