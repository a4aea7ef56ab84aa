/*
 * Keeps the pet's bond record and turns actions on the desktop into mission points. Each call to
 * Record or Company first runs RollTo, which moves the record to today and resets the daily
 * counters. It then raises the counter for the action, and Award adds points when today's matching
 * mission reaches its goal. Award also fills the weekly stamp card, notes rank milestones and
 * extends the streak. Missions and the fortune are both picked from the day's number, so every
 * call on the same date gets the same choice. AiPetEvent separately turns agent events into a mood
 * and a line for the pet to say.
 */
using System.Collections.Generic;
using System.Linq;

namespace DaltaTra
{
    // ── Bond: missions, points and unlocks ────────────────────────────────────
    // Missions change each day: earn points, fill a week, earn a prize.

    /// A rank is three things together: the name, its points floor (0, 12, 40…)
    /// and the line it says once you get there.
    record BondRank(string Name, int Points, string Line);
    /// A reward is where it's unlocked and what it's called.
    record Reward(string Name, int Points);
    /// A mission is what to do (an action), how to word it, how far to go, and
    /// what it's worth.
    record Mission(AffectionAction Action, string Label, int Goal, int Points);

    /// An AI agent's event for the pet: its kind and an optional detail.
    sealed record AiPetEvent(string kind, string detail)
    {
        /// What the pet says for a reply: markdown stripped, one line, cut to
        /// about 260 characters.
        internal static string Said(string text)
        {
            // Fenced code blocks, including their backticks, collapse to " (code) " before
            // anything else runs, so the character strip below cannot leave stray code text
            // behind.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"```.*?```", " (code) ", System.Text.RegularExpressions.RegexOptions.Singleline);
            // A markdown link such as [docs](x) keeps only its bracketed text, "docs".
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\([^)]+\)", "$1");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[*_`#>|]+", "");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
            // Only text longer than 260 characters is cut; anything shorter comes back whole after
            // the cleanup above.
            if (text.Length <= 260) return text;
            // LastIndexOf searches backward from index 258, so the cut always falls at or before
            // it.
            int cut = text.LastIndexOf(' ', 258);
            // If that space falls past index 180 the text ends there, so a word is not split;
            // otherwise it is cut hard at 258. For example, a 300-character reply whose last such
            // space sits at 250 keeps 250 characters, loses any trailing ",;: " and gains "…".
            return text[..(cut > 180 ? cut : 258)].TrimEnd(',', ';', ':', ' ') + "…";
        }

        /// <summary>
        /// The mood and words the pet shows for this event: "Needs your OK."
        /// for a permission ask, "Done." (or the reply) when the agent is done,
        /// and nothing for any other kind.
        /// </summary>
        internal (string? Mood, string Words) Reaction =>
            kind switch
            {
                "permission" => ("suggest2", string.IsNullOrWhiteSpace(detail) ? "Needs your OK." : "Needs your OK: " + detail),
                "done" => ("suggest1", string.IsNullOrWhiteSpace(detail) ? "Done." : Said(detail)),
                _ => (null, "")
            };
    }

    /// <summary>
    /// The bond record is kept as a plain object with public settable properties. The first call on
    /// any date resets the daily counters, while the totals, points, streaks, unlocks and
    /// milestones carry over.
    /// </summary>
    sealed class AffectionProgress
    {
        /// <summary>
        /// Time is counted in seconds: Hour is 3600, and company time is capped at three hours
        /// (10800 seconds) a day.
        /// </summary>
        internal const int Hour = 60 * 60, CompanyHours = 3;
        /// <summary>
        /// Eight mission stamps in one week win a 20-point prize.
        /// </summary>
        internal const int WeekGoal = 8, WeekPrize = 20;

        // Points floors per rank and what the pet says when you reach it.
        internal static readonly BondRank[] Ranks =
        {
            new("New Face", 0, "Pick a seat. I like the one by the jukebox."),
            new("Familiar Face", 12, "I know that knock! Tea for two?"),
            new("House Regular", 40, "Your stool squeaks. I’d know that sound anywhere."),
            new("Booth Buddy", 90, "Come sit in my booth. You get the window."),
            new("Guest of Honor", 170, "Your name looks good up there in lights."),
            new("Heart of the House", 280, "Here’s a spare key. You know where the biscuits are."),
        };

        // What each can be has its points floor, so the costly ones are simply
        // goals to be worked toward.
        internal static readonly Dictionary<Perk, Reward[]> Rewards = new()
        {
            [Perk.Caption] = new[]
            {
                new Reward("Classic", 0),
                new Reward("Rose", 8),
                new Reward("Gold", 18),
                new Reward("Mint", 60),
                new Reward("Twilight", 145),
            },
            [Perk.Tint] = new[]
            {
                new Reward("Original", 0),
                new Reward("Violet", 12),
                new Reward("Amber", 22),
                new Reward("Berry", 48),
                new Reward("Lagoon", 115),
            },
            [Perk.Title] = new[]
            {
                new Reward("Companion", 0),
                new Reward("Regular", 6),
                new Reward("Counter Favorite", 24),
                new Reward("VIP", 90),
                new Reward("Co-host", 280),
            },
            [Perk.Glow] = new[]
            {
                new Reward("Off", 0),
                new Reward("Peach", 32),
                new Reward("Frost", 75),
                new Reward("Orchid", 170),
                new Reward("Neon", 225),
            },
        };

        /// <summary>
        /// The rank is the highest floor at or below Points. For example, 45 points gives House
        /// Regular, and NextRank is then Booth Buddy at 90.
        /// </summary>
        internal BondRank Rank => Ranks.Last(r => r.Points <= Points);
        /// <summary>
        /// This is null once Points reaches 280, the last floor.
        /// </summary>
        internal BondRank? NextRank => Ranks.FirstOrDefault(r => r.Points > Points);

        /// <summary>
        /// Company is the only mission that can stamp more than once a day: each full hour of
        /// company is worth 5 points.
        /// </summary>
        static readonly Mission CompanyMission =
            new(AffectionAction.Company, "Keep me company", Hour, 5);
        // One pet job a day, picked by [Missions] from the date.
        static readonly Mission[] PetJobs =
        {
            new(AffectionAction.Pat, "Give me three pats", 3, 3),
            new(AffectionAction.Toss, "Toss me in the air", 1, 3),
            new(AffectionAction.Shuffle, "Ask me to shuffle the deck", 1, 3),
        };
        // One game mission a day, changing every two days.
        static readonly Mission[] Games =
        [
            new(AffectionAction.GamePlayed, "Finish two games with me", 2, 4),
            new(AffectionAction.GameWin, "Beat me at a game", 1, 5),
        ];
        /// <summary>
        /// The bar job alternates every day, following the parity of the day's number.
        /// </summary>
        static readonly Mission[] BarJobs =
        {
            new(AffectionAction.Start, "Open the Start menu", 1, 2),
            new(AffectionAction.Music, "Play bar music for a minute", 60, 3),
        };
        // The fortunes the pet reads, one picked per day.
        static readonly string[] Fortunes =
        {
            "A tiny bird in the leaves. Expect a message from an old friend.",
            "Two spoons! Save half your dessert for a surprise guest.",
            "I see a key. Try that idea you tucked away.",
            "A little boat. Your best idea will come on a walk.",
            "Is that a cat? A very good nap is in your future.",
            "A music note. Your next favorite song is just one skip away.",
            "I see a comet. Quick, make a wish before I wash the cup.",
            "A crooked star! Something you make by hand will shine.",
            "There’s a bell in your cup. A little good news is on its way.",
            "A pair of shoes. Take the scenic route today.",
            "I see a crown. You get the last biscuit. House rules.",
            "A paper plane. Send that friend a hello.",
            "A little heart. Oh, wait. I drew that one.",
            "Look, a doorway! A small yes will open it.",
            "A button. Something you lost is closer than you think.",
            "A moon and three stars. Tonight’s sky is worth a look.",
            "A rose. Someone’s going to notice the little things you do.",
        };

        /// <summary>The day's four missions: a pet job, a game, a bar job and
        /// keeping the pet company.</summary>
        internal static Mission[] Missions(System.DateOnly day)
        {
            // Each slot uses its own cycle. Day number 739000 gives 739000 % 3 = 1 (Toss), 369500
            // % 2 = 0 (two games) and 739000 % 2 = 0 (Start menu), plus Company.
            int number = day.DayNumber;
            return new[] { PetJobs[number % 3], Games[number / 2 % 2], BarJobs[number % 2], CompanyMission };
        }

        /// <summary>
        /// This is the date that today's counters belong to; default means the record has never
        /// been rolled.
        /// </summary>
        public System.DateOnly Day { get; set; }
        public int CompanySeconds { get; set; }
        public int Pats { get; set; }
        public int Wins { get; set; }
        /// <summary>Rounds played today.</summary>
        public int Shots { get; set; }
        /// <summary>
        /// Only Award raises this value, and both ranks and reward unlocks are read from it.
        /// </summary>
        public int Points { get; set; }
        public int Streak { get; set; }
        /// <summary>
        /// This is the last date on which any mission stamped; it drives both the streak and its
        /// reset.
        /// </summary>
        public System.DateOnly? LastMission { get; set; }
        /// The day the pet first met you.
        public System.DateOnly? FirstMet { get; set; }
        /// True when FirstMet was estimated for a profile that already had
        /// progress.
        public bool EstimatedStart { get; set; }
        /// Longest run of mission days in a row.
        public int BestStreak { get; set; }

        // All-time counters beside Streak/Points/BestStreak.
        public int TotalPats { get; set; }
        /// <summary>
        /// RollTo only seeds these totals from stored counts the first time it runs. After that,
        /// Record raises each one beside its matching daily counter.
        /// </summary>
        public int TotalTosses { get; set; }
        public int TotalGames { get; set; }
        public int TotalWins { get; set; }
        public int TotalRounds { get; set; }
        // Teas served (at most one a day), the week's stamps and the weeks won.
        public int Teas { get; set; }
        /// <summary>
        /// RollTo clears this on each new day, so tea can be served again.
        /// </summary>
        public bool TeaServed { get; set; }
        /// <summary>
        /// This counts the stamps earned this week, capped at WeekGoal. It is cleared when a roll
        /// lands in a different week.
        /// </summary>
        public int WeekCount { get; set; }
        public int WeeksWon { get; set; }

        // Today's counters, reset each new day.
        public int GamesPlayed { get; set; }
        public int Tosses { get; set; }
        /// <summary>
        /// Music time tops out at 60 seconds a day, while Starts and Shuffles only ever reach 1,
        /// because Record's guards stop them there.
        /// </summary>
        public int MusicSeconds { get; set; }
        public int Starts { get; set; }
        public int Shuffles { get; set; }

        /// <summary>
        /// This is the Monday of the week holding Day, and RollTo compares it against today's week.
        /// </summary>
        internal System.DateOnly Monday => WeekStart(Day);

        /// <summary>
        /// The unary minus binds before %, so the result is an offset of 0 to -6. Wednesday (3)
        /// gives -(9) % 7 = -2, Sunday (0) gives -6 and Monday (1) gives 0.
        /// </summary>
        static System.DateOnly WeekStart(System.DateOnly day) =>
            day.AddDays(-((int)day.DayOfWeek + 6) % 7);

        /// <summary>What's worn right now — a pick that needs more points than
        /// the file earned wears its plain version instead, without losing it.</summary>
        internal string Equipped(Perk perk)
        {
            // Any perk other than the three named ones reads Glow.
            var name = perk switch { Perk.Caption => Caption, Perk.Tint => Tint, Perk.Title => Title, _ => Glow };
            // A stored name that is unknown, or not yet affordable, shows the perk's first reward.
            // The stored choice is left unchanged, so it comes back once Points allows it.
            return CanEquip(perk, name) ? name : Rewards[perk][0].Name;
        }

        /// <summary>
        /// The name must match exactly, and its floor must be within the current Points.
        /// </summary>
        bool CanEquip(Perk perk, string name) =>
            Rewards[perk].Any(r => r.Name == name && r.Points <= Points);

        internal bool Equip(Perk perk, string name)
        {
            // A refused pick returns false and leaves the current choice as it is.
            if (!CanEquip(perk, name)) return false;
            switch (perk)
            {
                case Perk.Caption: Caption = name; break;
                case Perk.Tint: Tint = name; break;
                case Perk.Title: Title = name; break;
                case Perk.Glow: Glow = name; break;
            }
            return true;
        }

        /// <summary>Moves the record to <paramref name="today"/>: the first time,
        /// fills in FirstMet and the all-time counters from what is stored; on a
        /// later day, resets today's counters (and the week's on a new week) and
        /// drops the streak after a missed day. Returns whether anything
        /// changed.</summary>
        internal bool RollTo(System.DateOnly today)
        {
            // FirstMet being null marks a record that has never been rolled, so this block runs
            // only once per profile.
            bool rolled = FirstMet is null;
            if (rolled)
            {
                // A profile with any stored progress gets an estimated start.
                EstimatedStart = Day != default || LastMission is not null || Points > 0;
                // This starts from the stored Day, or from today on a fresh profile.
                FirstMet = Day == default ? today : Day;
                if (LastMission is { } lastPlayed)
                {
                    // The recorded streak reaches back before its last mission.
                    var windowStart = System.Math.Max(0, lastPlayed.DayNumber - System.Math.Max(0, Streak - 1));
                    // The start is moved back to cover the stored streak. For example, a last
                    // mission on day 1000 with Streak 5 gives a window start of 996, and FirstMet
                    // moves to 996 if it was later.
                    if (windowStart < FirstMet.Value.DayNumber)
                        FirstMet = System.DateOnly.FromDayNumber(windowStart);
                }
                // The stored daily counts are the only history there is, so they seed the all-time
                // totals.
                BestStreak = Streak;
                TotalPats = Pats;
                TotalWins = Wins;
                TotalGames = GamesPlayed;
                TotalTosses = Tosses;
                TotalRounds = Shots;
            }
            // The same day or an earlier one changes nothing further. The return value then
            // reports only whether the first-time setup ran.
            if (today <= Day) return rolled;
            // This compares against the old Day's Monday, so the weekly card clears only when the
            // week changes, even across several skipped days.
            if (WeekStart(today) != Monday) WeekCount = 0;
            Day = today;                                           // a new day
            // All of today's counters are zeroed together, and Count and Record read them back by
            // action.
            CompanySeconds = Pats = Wins = Shots = GamesPlayed = Tosses = MusicSeconds = Starts = Shuffles = 0;
            TeaServed = false;
            // A gap of exactly one day from the last mission keeps the streak, because today's
            // mission can still extend it.
            if (LastMission is { } done && today.DayNumber - done.DayNumber > 1)
                Streak = 0;                                        // a missed day ends the streak
            return true;
        }
        /// <summary>One job's count for today; <see cref="Record"/> raises the
        /// same counters.</summary>
        internal int Count(AffectionAction action) => action switch
        {
            AffectionAction.Company => CompanySeconds,
            AffectionAction.Pat => Pats,
            AffectionAction.Toss => Tosses,
            AffectionAction.GamePlayed => GamesPlayed,
            AffectionAction.GameWin => Wins,
            AffectionAction.Start => Starts,
            AffectionAction.Music => MusicSeconds,
            AffectionAction.Shuffle => Shuffles,
            _ => Shots,
        };

        /// <summary>Seconds spent keeping the pet company, up to three hours a
        /// day; each full hour stamps the Company mission.</summary>
        internal bool Company(System.DateOnly today, int seconds) => Record(today, AffectionAction.Company, seconds);
        /// <summary>Counts an action for today and awards today's mission for it
        /// once its goal is reached. Returns whether anything changed.</summary>
        internal bool Record(System.DateOnly today, AffectionAction action,
            int amount = 1)
        {
            // Rolling first makes sure the counters belong to today before the action is added.
            bool rolled = RollTo(today);
            // An older date, or a zero or negative amount, records nothing beyond the roll.
            if (today != Day || amount <= 0) return rolled;
            // A win also counts toward a "finish games" mission, because every win is a game
            // played too.
            var job = Missions(Day).FirstOrDefault(m =>
                m.Action == action || (action == AffectionAction.GameWin && m.Action == AffectionAction.GamePlayed));
            // The count before the action is taken so that a stamp is given only when this call
            // crosses the goal.
            var before = job is null ? 0 : Count(job.Action);
            switch (action)
            {
                // Company time is added only up to the three-hour cap. Once the cap is reached the
                // guard fails, and the call falls to default.
                case AffectionAction.Company when CompanySeconds < CompanyHours * Hour:
                    CompanySeconds += System.Math.Min(amount, CompanyHours * Hour - CompanySeconds); break;
                case AffectionAction.Music when MusicSeconds < 60:
                    MusicSeconds += System.Math.Min(amount, 60 - MusicSeconds); break;
                // Pats, tosses, games and rounds have no daily cap, and each one raises its
                // all-time total with it.
                case AffectionAction.Pat:
                    TotalPats++;
                    Pats++;
                    break;
                case AffectionAction.Toss:
                    TotalTosses++;
                    Tosses++;
                    break;
                case AffectionAction.GamePlayed:
                case AffectionAction.GameWin:
                    TotalGames++;
                    GamesPlayed++;
                    if (action == AffectionAction.GameWin)
                    {
                        TotalWins++;
                        Wins++;
                    }
                    break;
                case AffectionAction.ShotRound:
                    TotalRounds++;
                    Shots++;
                    break;
                // Start and Shuffle count once a day; repeat calls fail their guard and change
                // nothing.
                case AffectionAction.Start when Starts == 0:
                    Starts++;
                    break;
                case AffectionAction.Shuffle when Shuffles == 0:
                    Shuffles++;
                    break;
                // Capped or unknown actions end here, so the method reports only whether a roll
                // happened.
                default:
                    return rolled;
            }
            if (job is not null)
            {
                var now = Count(job.Action);
                // Company stamps once for each hour boundary crossed: going from 3500 to 3700
                // seconds gives 1 - 0 = 1 stamp. Other missions stamp once, when the count first
                // reaches the goal.
                int marks = job == CompanyMission
                    ? now / Hour - before / Hour
                    : before < job.Goal && now >= job.Goal ? 1 : 0;
                if (marks > 0) Award(marks, job.Points);
            }
            return true;
        }

        void Award(int stamps, int reward)
        {
            // Points from before the award are kept so that rank floors crossed by this award can
            // be found.
            int before = Points;
            Points += stamps * reward;
            int weekBefore = WeekCount;
            // Stamps past eight in a week are dropped; the card does not carry over.
            WeekCount = System.Math.Min(WeekGoal, WeekCount + stamps);
            // The prize is paid only on the award that fills the card. The rank check below sees
            // the points from the prize as well, and TryAdd keeps the first day each rank was
            // reached.
            if (weekBefore < WeekGoal && WeekCount == WeekGoal) { WeeksWon++; Points += WeekPrize; }
            // First time crossing a rank floor: remember the day it was reached.
            foreach (var rank in Ranks)
                if (before < rank.Points && Points >= rank.Points)
                    Milestones.TryAdd(rank.Name, Day);
            // Later awards on the same day still add points and stamps, but they leave the streak
            // alone.
            if (LastMission == Day) return;                        // counted once a day
            // The streak grows when the last mission day was yesterday.
            Streak = LastMission is { } last && Day.DayNumber - last.DayNumber == 1 ? Streak + 1 : 1;
            // The streak grows only when the last mission was the day before. For example, Streak
            // 4 with yesterday's mission becomes 5, while a longer gap or no earlier mission
            // restarts it at 1.
            BestStreak = System.Math.Max(Streak, BestStreak);
            LastMission = Day;
        }

        /// <summary>Tea can be served once the second rank is reached.</summary>
        internal bool CanServe => Points >= Ranks[1].Points;
        /// <summary>True when a cup was newly served — at most once a day.</summary>
        internal bool ServeTea(System.DateOnly today)
        {
            // Tea needs the record to be rolled to today already, at least 12 points, and no cup
            // served yet today.
            if (today != Day || TeaServed || !CanServe) return false;
            TeaServed = true;
            Teas++;
            return true;
        }

        /// <summary>Today's fortune, picked from the day's number.</summary>
        internal string Fortune => Fortunes[Day.DayNumber * 7 % Fortunes.Length];
        /// <summary>
        /// These hold the chosen names, which may be ones that are not yet affordable; Equipped
        /// decides what is actually shown.
        /// </summary>
        public string Caption { get; set; } = "Classic";
        public string Tint { get; set; } = "Original";
        public string Title { get; set; } = "Companion";
        public string Glow { get; set; } = "Off";
        /// <summary>Rank name → the day it was first reached.</summary>
        public Dictionary<string, System.DateOnly> Milestones { get; set; } = new();
    }
}
