/*
 * Runs three mini-games against the pet in one reusable window and keeps a per-game win/loss/draw
 * tally in a JSON file. PetGames owns the window, the tally dictionary and the pet's reaction.
 * GameTable owns the board state and controls, and reports each move's result back through the
 * tally and reaction callbacks it receives. Results use one sign convention throughout: 1 is a
 * player win, -1 is a pet win and 0 is neither. Tallies load lazily on first open and are written
 * only when a result is nonzero.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DaltaTra;

/// <summary>
/// Game companion surface. Scores are kept locally, one tally per game.
/// </summary>
sealed class PetGames(App app)
{
    /// <summary>
    /// Paths.Data is the folder for the score file; React creates that folder before the first
    /// write.
    /// </summary>
    static string Store => Path.Combine(Paths.Data, "game-scores.json");
    /// <summary>
    /// Null until the first Open, then kept for the rest of the object's life so reopening the
    /// window does not reread the file.
    /// </summary>
    Dictionary<PetGame, GameTally>? scores;
    Window? window;
    GameTable? table;

    /// <summary>
    /// A second call reuses the open window and only switches game when a mode is given, so at most
    /// one games window exists.
    /// </summary>
    internal void Open(PetGame? mode = null)
    {
        if (window != null)
        {
            // window and table are set together and cleared together in the Closed handler, so
            // table is non-null whenever window is.
            if (mode is PetGame selected) table!.Select(selected);
            window.Activate();
            return;
        }
        scores ??= Load();
        table = new(mode ?? PetGame.RockPaperScissors, Tally, React);
        window = CompanionCard.Window("Games with Seltabex", table.Card);
        window.Closed += (_, _) => { window = null; table = null; };
        window.Show();
    }

    internal void Close() => window?.Close();

    /// <summary>
    /// Any read, access or parse failure is logged and yields an empty dictionary, so a bad file
    /// resets scores instead of blocking the games; preview runs never touch the file.
    /// </summary>
    static Dictionary<PetGame, GameTally> Load()
    {
        try
        {
            if (!Paths.Preview && File.Exists(Store))
                return JsonSerializer.Deserialize<Dictionary<PetGame, GameTally>>(File.ReadAllText(Store))
                       ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Paths.Log("game scores: " + e.Message);
        }
        return [];
    }

    /// <summary>
    /// A game with no entry gets a fresh all-zero tally; it is stored only once React assigns a
    /// settled result to it.
    /// </summary>
    GameTally Tally(PetGame mode) => scores!.GetValueOrDefault(mode) ?? new();

    /// <summary>
    /// Called by GameTable after every throw and every board move, including moves that leave the
    /// round open with result 0.
    /// </summary>
    void React(PetGame mode, int result)
    {
        if (result != 0)
        {
            app.Affection.Record(result == 1 ? AffectionAction.GameWin : AffectionAction.GamePlayed);
            var t = Tally(mode);
            scores![mode] = result switch
            {
                -1 => t with { Losses = t.Losses + 1 },
                1 => t with { Wins = t.Wins + 1 },
                _ => t with { Draws = t.Draws + 1 }
            };
            // Only settled rounds earn a write — mid-game moves never hit disk.
            try
            {
                if (!Paths.Preview)
                {
                    Directory.CreateDirectory(Paths.Data);
                    // Writing to a temporary file and then moving it over the store means an
                    // interrupted write leaves the previous scores file intact.
                    string tmp = Store + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(scores));
                    File.Move(tmp, Store, true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Paths.Log("save game scores: " + e.Message);
            }
        }
        var pet = app.Pet;
        // The tally is already saved by this point, so a hidden or busy pet skips only the
        // animation.
        if (pet is not { IsVisible: true } || pet.OnStage) return;
        // The clip is chosen from the pet's side: a pet win (-1) picks a cheering clip, a player
        // win picks a defeated one, and 0 picks one of yes1 to yes3.
        string clip = result switch
        {
            -1 => Random.Shared.Next(2) == 0 ? "win" : "cheers",
            1 => Random.Shared.Next(2) == 0 ? "ko3" : "queasy",
            _ => "yes" + Random.Shared.Next(1, 4)
        };
        // A single PetStep with one loop and a 0.6 hold, played with priority.
        pet.Play([new(clip, 1, .6)], priority: true);
    }

    /// <summary>Deterministic gallery state per game.</summary>
    internal static FrameworkElement Preview(PetGame mode)
    {
        // The fixed tally of 4 wins, 2 losses and 1 draw plus a no-op reaction keep the preview
        // from reading or writing scores or animating the pet.
        var table = new GameTable(mode, _ => new(4, 2, 1), (_, _) => { });
        if (mode == PetGame.ConnectFour)
        {
            // The cells are written straight into the board, bypassing Drop, and then UpdateBoard
            // repaints the discs and column buttons from them.
            table.board[5, 2] = 1; table.board[5, 3] = -1; table.board[5, 4] = 1;
            table.board[4, 3] = -1; table.UpdateBoard();
        }
        else if (mode == PetGame.TicTacToe)
        {
            table.board[0, 0] = 1; table.board[1, 1] = -1; table.UpdateBoard();
        }
        return table.Card;
    }

    /// <summary>
    /// Tab index i becomes the PetGame (PetGame)i in the GameTable constructor, so the order of
    /// these titles must match the enum.
    /// </summary>
    internal static readonly string[] Titles = ["Rock paper scissors", "Tic-tac-toe", "Connect four"];

    sealed class GameTable
    {
        readonly Func<PetGame, GameTally> tally;
        readonly Action<PetGame, int> reaction;
        readonly StackPanel tabs = new()
        { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 14) },
            game = new();
        readonly TextBlock score = CompanionCard.Text("", 13, "Dim"),
            status = CompanionCard.Text("", 15, "Blush");
        readonly Button again = CompanionCard.Button("New game");
        readonly List<Button> moves = [];
        readonly List<Border> discs = [];
        internal Border Card { get; }
        /// <summary>
        /// Empty until BuildBoard sizes it, and it keeps the last board while rock paper scissors
        /// is shown.
        /// </summary>
        internal int[,] board = new int[0, 0];
        PetGame mode;
        /// <summary>
        /// 0 while a board round is open; a nonzero result locks every cell and column button until
        /// Reset.
        /// </summary>
        int roundResult;

        internal GameTable(PetGame mode, Func<PetGame, GameTally> tally, Action<PetGame, int> reaction)
        {
            this.tally = tally;
            this.reaction = reaction;
            var stack = new StackPanel();
            stack.Children.Add(CompanionCard.Heading("Games with Seltabex"));
            for (int i = 0; i < Titles.Length; i++)
            {
                var target = (PetGame)i;
                var b = CompanionCard.Button(Titles[i]);
                b.Click += (_, _) => Select(target);
                tabs.Children.Add(b);
            }
            stack.Children.Add(tabs);
            stack.Children.Add(score);
            status.Margin = new(0, 10, 0, 12);
            stack.Children.Add(status);
            stack.Children.Add(game);
            again.Margin = new(0, 12, 0, 0);
            again.HorizontalAlignment = HorizontalAlignment.Left;
            again.Click += (_, _) => Reset();
            stack.Children.Add(again);
            Card = CompanionCard.Frame(stack, 490);
            // The mode field still holds its default here, but the empty game panel keeps Select
            // from returning early, so the first game is always built.
            Select(mode);
        }

        internal void Select(PetGame next)
        {
            // Clicking the active tab does not wipe a game in progress.
            if (next == mode && game.Children.Count > 0) return;
            mode = next;
            for (int i = 0; i < tabs.Children.Count; i++)
                ((Button)tabs.Children[i]).Background = CompanionCard.Brush(i == (int)mode ? "ActiveFill" : "Ink");
            Reset();
        }

        /// <summary>
        /// Rebuilds the game panel from scratch and clears both control lists, which UpdateBoard
        /// indexes by position.
        /// </summary>
        void Reset()
        {
            game.Children.Clear();
            moves.Clear();
            discs.Clear();
            roundResult = 0;
            if (mode == PetGame.RockPaperScissors)
            {
                var row = new UniformGrid { Columns = 3 };
                for (int i = 0; i < throws.Length; i++)
                {
                    int move = i;
                    var b = CompanionCard.Button(throws[i]);
                    b.Click += (_, _) => Throw(move);
                    row.Children.Add(b);
                }
                game.Children.Add(row);
                again.Visibility = Visibility.Collapsed;
            }
            else
            {
                BuildBoard(mode == PetGame.ConnectFour);
                again.Visibility = Visibility.Visible;
            }
            status.Text = mode == PetGame.RockPaperScissors ? "Choose your throw."
                : mode == PetGame.TicTacToe ? "Your turn · X" : "Your turn · pink";
            UpdateScore();
        }

        /// <summary>
        /// The pet picks uniformly from 0 to 2, and every throw is settled at once, so each click
        /// reaches the reaction and the tally.
        /// </summary>
        void Throw(int move)
        {
            int seltabex = Random.Shared.Next(3);
            int result = CompanionGameRules.Rps(move, seltabex);
            status.Text = $"You picked {throws[move].ToLowerInvariant()}. Seltabex picked {throws[seltabex].ToLowerInvariant()}. "
                + Outcome(result);
            reaction(mode, result);
            UpdateScore();
        }

        void BuildBoard(bool connect)
        {
            // Connect four uses 6 rows by 7 columns and tic-tac-toe uses 3 by 3; UpdateBoard's
            // divisors 7 and 3 depend on these widths.
            int rows = connect ? 6 : 3, cols = connect ? 7 : 3;
            board = new int[rows, cols];
            if (connect)
            {
                var columns = new UniformGrid { Columns = cols, Margin = new(0, 0, 0, 5) };
                for (int c = 0; c < cols; c++)
                {
                    int col = c;
                    var b = CompanionCard.Button((c + 1).ToString());
                    AutomationProperties.SetName(b, $"Drop in column {c + 1}");
                    b.Click += (_, _) => Drop(col);
                    // For connect four, moves holds only the 7 column buttons, so index c is the
                    // column that UpdateBoard enables or disables.
                    moves.Add(b);
                    columns.Children.Add(b);
                }
                game.Children.Add(columns);
            }
            var grid = new UniformGrid { Columns = cols, Rows = rows, Width = connect ? 448 : 270,
                HorizontalAlignment = HorizontalAlignment.Left };
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    int row = r, col = c;
                    if (connect)
                    {
                        var disc = new Border
                        {
                            CornerRadius = new(19), Width = 38, Height = 38,
                            Margin = new(0, 3, 6, 3), BorderThickness = new(1),
                            BorderBrush = CompanionCard.Brush("Rose")
                        };
                        // Disc cells drop into their column when clicked but cannot take focus, so
                        // keyboard and screen-reader users move through the named column buttons.
                        var cell = new Button { Content = disc, Padding = new(0), BorderThickness = new(0),
                            Background = System.Windows.Media.Brushes.Transparent, Style = (Style)Application.Current.FindResource("Flat"),
                            Focusable = false };
                        cell.Click += (_, _) => Drop(col);
                        discs.Add(disc);
                        grid.Children.Add(cell);
                    }
                    else
                    {
                        var cell = CompanionCard.Button("");
                        cell.FontSize = 33; cell.Height = 74; cell.Margin = new(0, 0, 6, 6);
                        cell.Click += (_, _) => Mark(row, col);
                        // Cells are added in row-major order, so moves[i] is the cell at row i /
                        // 3, column i % 3.
                        moves.Add(cell);
                        grid.Children.Add(cell);
                    }
                }
            game.Children.Add(grid);
            UpdateBoard();
        }

        void Mark(int row, int col)
        {
            // Clicks are ignored on an occupied cell or once the round is settled.
            if (roundResult != 0 || board[row, col] != 0) return;
            board[row, col] = 1;
            // The player's line is checked first, so if the player completes three in a row,
            // Result returns 1 and the pet does not move.
            int result = CompanionGameRules.Result(board, 3);
            if (result == 0)
            {
                var move = CompanionGameRules.TicTacToe(board, Random.Shared);
                board[move.Row, move.Col] = -1;
                result = CompanionGameRules.Result(board, 3);
            }
            FinishMove(result);
        }

        void Drop(int col)
        {
            if (roundResult != 0) return;
            // DropRow gives the row where a disc lands in that column, or a negative value for a
            // full column, which this click then ignores.
            int row = CompanionGameRules.DropRow(board, col);
            if (row < 0) return;
            board[row, col] = 1;
            int result = CompanionGameRules.Result(board, 4);
            if (result == 0)
            {
                // The pet's reply is chosen only while the round is still open, as in Mark.
                int answer = CompanionGameRules.ConnectFour(board);
                board[CompanionGameRules.DropRow(board, answer), answer] = -1;
                result = CompanionGameRules.Result(board, 4);
            }
            FinishMove(result);
        }

        void FinishMove(int result)
        {
            // Stored before UpdateBoard runs so that a settled round disables every control in the
            // same repaint.
            roundResult = result;
            reaction(mode, result);
            if (roundResult != 0) status.Text = Outcome(result);
            UpdateScore();
            UpdateBoard();
        }

        internal void UpdateBoard()
        {
            if (mode == PetGame.ConnectFour)
            {
                for (int i = 0; i < discs.Count; ++i)
                {
                    // Discs were added row by row, so index 10 maps to row 1, column 3 and is
                    // named "Row 2, column 4".
                    int value = board[i / 7, i % 7];
                    discs[i].Background = CompanionCard.Brush(value == 1 ? "Pink" : value == -1 ? "Blush" : "Ink");
                    AutomationProperties.SetName(discs[i],
                        $"Row {i / 7 + 1}, column {i % 7 + 1}: {(value == 1 ? "you" : value == -1 ? "Seltabex" : "empty")}");
                }
                // A column button stays enabled only while the round is open and that column still
                // has room.
                for (int c = 0; c < moves.Count; c++) moves[c].IsEnabled = roundResult == 0 && CompanionGameRules.DropRow(board, c) >= 0;
            }
            else
            {
                for (int i = 0; i < moves.Count; ++i)
                {
                    int value = board[i / 3, i % 3];
                    string text = value == 1 ? "X" : value == -1 ? "O" : "";
                    moves[i].Content = text;
                    moves[i].Foreground = CompanionCard.Brush(value == 1 ? "Petal" : "Blush");
                    // A tic-tac-toe cell is clickable only while the round is open and the cell is
                    // empty.
                    moves[i].IsEnabled = roundResult == 0 && value == 0;
                    AutomationProperties.SetName(moves[i],
                        $"Row {i / 3 + 1}, column {i % 3 + 1}: {(text == "" ? "empty" : text)}");
                }
            }
        }

        void UpdateScore()
        {
            var t = tally(mode);
            // The tally's Losses are shown as the pet's wins.
            score.Text = $"Your wins {t.Wins}     Seltabex’s wins {t.Losses}     Draws {t.Draws}";
        }

        static string Outcome(int result) => result == 1 ? "You win!" : result == -1 ? "Seltabex wins!" : "It’s a draw.";

        static readonly string[] throws = ["Rock", "Paper", "Scissors"];
    }
}

internal sealed record GameTally(int Wins = 0, int Losses = 0, int Draws = 0);
