/*
 * Shows a transparent, always-on-top window holding a mascot image that rests on the bottom edge
 * of the work area, with its horizontal spot kept in owner.Settings.PetX as a fraction of the
 * screen width. Dragging with the left button moves it sideways only; releasing saves the spot and
 * plays twelve "win" frames from disk before going back to the idle frame. Work-area changes and
 * hiding re-place the window or reset the pose. CompanionGameRules holds stateless mini-game
 * logic: rock-paper-scissors, line detection on an int grid, a tic-tac-toe winning-move probe and
 * a connect-four opponent using negamax with alpha-beta pruning.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DaltaTra;

// The workstation mascot: a small, quietly animated presence beside the taskbar.
sealed class Companion : Window
{
    /// <summary>
    /// Supplies the Settings that hold and save PetX, and receives the right-click through SetPet.
    /// </summary>
    readonly App owner;
    readonly Image pose = new() { Stretch = Stretch.UniformToFill, Cursor = Cursors.Hand };
    /// <summary>
    /// At 24 ticks a second, the twelve cheer frames last half a second.
    /// </summary>
    readonly DispatcherTimer beat = new() { Interval = TimeSpan.FromSeconds(1.0 / 24) };
    int frame;
    /// <summary>
    /// Cursor position inside the window at the press. Each move shifts Left by the cursor's offset
    /// from it, so the grabbed point stays under the pointer.
    /// </summary>
    Point down;

    public Companion(App owner)
    {
        this.owner = owner;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = Topmost = true;
        ShowInTaskbar = ShowActivated = false;
        Background = Brushes.Transparent;
        Width = 222; Height = 182;
        Content = new Border { ClipToBounds = true, Child = pose };
        pose.ToolTip = "Tap to cheer   /   Drag along the bar   /   Right-click to hide";
        RenderOptions.SetBitmapScalingMode(pose, BitmapScalingMode.HighQuality);
        Rest();
        // Place reads Width and Height, so the size must be set before this call.
        Place();
        // The handler is static, so Closed unhooks it; otherwise the static event would keep this
        // window referenced.
        SystemParameters.StaticPropertyChanged += WorkAreaChanged;
        MouseRightButtonUp += (_, _) => owner.SetPet(false, true);
        // Capturing keeps move and release events arriving even if the pointer leaves the small
        // window mid-drag.
        MouseLeftButtonDown += (_, e) => { down = e.GetPosition(this); CaptureMouse(); };
        MouseMove += (_, e) =>
        {
            // Plain hovering does nothing. For example, with Left 500, a press at x 100 and the
            // cursor now at x 130, Left becomes 530, clamped to the range 0 to screen width minus
            // 222.
            if (!IsMouseCaptured) return;
            // walk beside the taskbar, never off the ends of the screen
            Left = Math.Clamp(Left + e.GetPosition(this).X - down.X, 0,
                Math.Max(0, SystemParameters.PrimaryScreenWidth - Width));
        };
        MouseLeftButtonUp += (_, _) =>
        {
            ReleaseMouseCapture();
            // Stores the centre, not the left edge. With Left 889 on a 1920-wide screen, (889 +
            // 111) / 1920 ≈ 0.52; Place reverses this.
            owner.Settings.PetX = (Left + Width / 2) / SystemParameters.PrimaryScreenWidth;
            owner.Settings.Save();
            // Every release plays the cheer, including a click with no movement.
            frame = 0; beat.Start();
        };
        beat.Tick += (_, _) =>
        {
            // The thirteenth tick, after frames 0–11, stops the timer through Rest.
            if (frame >= 12) { Rest(); return; }
            pose.Source = Frame("win", frame++);
        };
        // Hiding mid-cheer stops the timer, so the window shows the idle pose when it is shown
        // again.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Rest(); };
        Closed += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= WorkAreaChanged;
            beat.Stop();
        };
    }

    void WorkAreaChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.WorkArea))
        {
            // Queues Place on the window's dispatcher instead of running it inside the
            // notification.
            Dispatcher.BeginInvoke(() => Place(), []);
        }
    }

    // A small overlap sits the pose on the taskbar's top edge.
    const double BarOverlap = 3;

    // x is a fraction across the screen; a work-area change re-clamps it
    // against the new bar rather than losing the spot.
    void Place()
    {
        // With PetX 0.5 on a 1920 screen, Left is 960 − 111 = 849. Math.Max keeps the upper bound
        // at or above 0 when the screen is narrower than the window.
        Left = Math.Clamp(owner.Settings.PetX * SystemParameters.PrimaryScreenWidth - Width / 2,
            0, Math.Max(0, SystemParameters.PrimaryScreenWidth - Width));
        Top = SystemParameters.WorkArea.Bottom - Height + BarOverlap;
    }

    // Resting is a pose held still, not looped silently.
    void Rest()
    {
        // Stopping first means no later tick can overwrite the idle frame.
        beat.Stop();
        pose.Source = Frame("idle", 0);
    }

    /// <summary>
    /// Loads Assets/pet/&lt;clip&gt;/&lt;i&gt;.png beside the executable, with i padded to three
    /// digits (win, 7 gives win/007.png), and creates a new image on every call.
    /// </summary>
    static BitmapImage Frame(string clip, int i)
        => new(new Uri(Path.Combine(AppContext.BaseDirectory,
            "Assets", "pet", clip, $"{i:000}.png")));
}

// Rules and small searches for the companion's mini-games. On a board the
// player's pieces count as 1, Seltabex's as -1 and empty cells as 0.
static class CompanionGameRules
{
    /// <summary>
    /// Tie and Playing lie outside the piece values ±1, so Result can return either a winning
    /// colour or a status in one int.
    /// </summary>
    internal const int Player = 1, Seltabex = -1, Tie = 2, Playing = 0;

    /// <summary>
    /// Right, down, down-right and down-left suffice because every cell is tried as a run's start,
    /// so the reverse directions would only find the same lines again.
    /// </summary>
    static readonly (int Y, int X)[] directions = [(0, 1), (1, 0), (1, 1), (1, -1)];

    // Equal picks tie; a pick one step ahead (mod 3) wins for the player.
    internal static int Rps(int player, int seltabex)
        => ((player - seltabex + 3) % 3) switch { 0 => Tie, 1 => Player, _ => Seltabex };

    /// <summary>
    /// Scans from the bottom row upward to find where a dropped piece lands; -1 means the column is
    /// full.
    /// </summary>
    internal static int DropRow(int[,] board, int col)
    {
        for (var row = board.GetLength(0) - 1; row >= 0; row--) if (board[row, col] == 0) return row;
        return -1;
    }

    /// <summary>
    /// Returns the colour of the first complete run of length found in row-major order, Playing if
    /// any cell is still empty, or Tie for a full board with no run.
    /// </summary>
    internal static int Result(int[,] board, int length)
    {
        var rows = board.GetLength(0); var cols = board.GetLength(1);
        var playing = false;
        for (var row = 0; row < rows; row++)
        for (var col = 0; col < cols; col++)
        {
            var color = board[row, col];
            if (color == 0) { playing = true; continue; }
            foreach (var (dy, dx) in directions)
            {
                // The start cell is already on the board, so only the run's far end needs
                // checking.
                if (!Fits(row, col, dy, dx, length, rows, cols)) continue;
                // The start cell counts as one; the loop stops at the first cell of another
                // colour.
                var run = 1;
                while (run < length && board[row + run * dy, col + run * dx] == color) run++;
                if (run == length) return color;
            }
        }
        return playing ? Playing : Tie;
    }

    /// <summary>
    /// Seltabex's tic-tac-toe move: a cell that wins, else one that blocks the player's win, else
    /// a random free cell; (-1, -1) only on a full board.
    /// </summary>
    internal static (int Row, int Col) TicTacToe(int[,] board, Random random)
    {
        if (FindTicTacToeMove(board, Seltabex) is { Row: >= 0 } win) return win;
        if (FindTicTacToeMove(board, Player) is { Row: >= 0 } block) return block;
        var free = new List<(int Row, int Col)>();
        for (var row = 0; row < 3; row++)
        for (var col = 0; col < 3; col++)
            if (board[row, col] == 0) free.Add((row, col));
        return free.Count == 0 ? (-1, -1) : free[random.Next(free.Count)];
    }

    /// <summary>
    /// Tries mark in each empty cell, undoing it before moving on, and returns the first cell that
    /// completes three in a row, or (-1, -1).
    /// </summary>
    static (int Row, int Col) FindTicTacToeMove(int[,] board, int mark)
    {
        for (var row = 0; row < 3; row++)
        for (var col = 0; col < 3; col++)
        {
            if (board[row, col] != 0) continue;
            board[row, col] = mark;
            var wins = Result(board, 3) == mark;
            board[row, col] = 0;
            if (wins) return (row, col);
        }
        return (-1, -1);
    }

    // Seltabex picks its column with a depth-limited negamax search, trying the
    // centre columns first.
    static readonly int[] connectOrder = [3, 2, 4, 1, 5, 0, 6];
    /// <summary>
    /// Assumes a 6×7 board, as Score does. Each playable column is scored by negating the Player's
    /// search from depth 4. A column is replaced only on a strictly higher score, so ties go to the
    /// more central column. Returns -1 when every column is full.
    /// </summary>
    internal static int ConnectFour(int[,] board)
    {
        var column = -1; var best = -100_000;
        foreach (var c in connectOrder)
        {
            var row = DropRow(board, c);
            if (row < 0) continue;
            board[row, c] = Seltabex;
            // Passing -best as beta lets replies be cut off once this column cannot beat the
            // current best.
            var score = -Search(board, Player, 4, -100_000, -best);
            board[row, c] = 0;
            if (score > best) { best = score; column = c; }
        }
        return column;
    }

    /// <summary>
    /// Negamax: the result is always from the view of side, the player to move. A win found with
    /// more depth left scores higher, so 10003 beats 10000 and quicker wins are preferred.
    /// </summary>
    static int Search(int[,] board, int side, int depth, int alpha, int beta)
    {
        var result = Result(board, 4);
        if (result == Tie) return 0;
        // If the previous move won, result equals -side and the score is strongly negative for
        // side.
        if (result != Playing) return result * side * (10_000 + depth);
        if (depth == 0) return Score(board) * side;
        // The board cannot be full here, because a full board already returned as Tie or a win, so
        // at least one column is tried.
        var best = -100_000;
        foreach (var c in connectOrder)
        {
            var row = DropRow(board, c);
            if (row < 0) continue;
            board[row, c] = side;
            var value = -Search(board, -side, depth - 1, -beta, -alpha);
            board[row, c] = 0;
            best = Math.Max(best, value);
            alpha = Math.Max(alpha, best);
            // Alpha-beta cutoff: the opponent already has a better line elsewhere.
            if (alpha >= beta) break;
        }
        return best;
    }

    /// <summary>
    /// Positive values favour Player. Each centre-column piece adds ±4. Every four-cell window
    /// holding only one colour adds or subtracts Weight of its count (1, 2 or 3 pieces give 1, 8 or
    /// 32); mixed windows count for nothing.
    /// </summary>
    static int Score(int[,] board)
    {
        var score = 0;
        for (var row = 0; row < 6; row++)
        for (var col = 0; col < 7; col++)
        {
            if (col == 3) score += board[row, col] * 4;
            foreach (var (dy, dx) in directions)
            {
                if (!Fits(row, col, dy, dx, 4, 6, 7)) continue;
                int player = 0, seltabex = 0;
                for (var i = 0; i < 4; i++)
                {
                    var color = board[row + i * dy, col + i * dx];
                    if (color == Player) player++; if (color == Seltabex) seltabex++;
                }
                if (seltabex == 0 && player > 0) score += Weight(player);
                if (player == 0 && seltabex > 0) score -= Weight(seltabex);
            }
        }
        return score;
    }

    static int Weight(int count) => count switch { 2 => 8, 3 => 32, _ => 1 };

    /// <summary>
    /// Casting to uint turns negatives into huge values, so one comparison checks both bounds. For
    /// example, col 0 with dx -1 and length 4 gives -3, which fails.
    /// </summary>
    static bool Fits(int row, int col, int dy, int dx, int length, int rows, int cols)
        => (uint)(row + dy * (length - 1)) < (uint)rows && (uint)(col + dx * (length - 1)) < (uint)cols;
}
