/*
 * Builds the pet's routines as PetStep arrays from a caller-supplied Random, so a seeded Random
 * gives repeatable choices. Drinking is a loop the caller drives: Drink rolls an outcome from the
 * running count, React turns an outcome into steps and a caption, and DrinksAfter gives the count
 * for the next Drink. Every routine that puts her on the floor ends with the shared Rise step.
 * FistPumpFrame maps a beat position and a tempo onto the 23-frame fist-pump cycle.
 */
namespace DaltaTra;

/// <summary>
/// The pet's routines, gathered out of the oversized Shell. Her actions are
/// something the UI merely asks for, in order.
/// </summary>
public static class PetRoutines
{
    internal const int PumpFrames = 23;
    internal const int PumpBeats = 8; // two bars of 4/4: the size of her music loop

    /// <summary>
    /// An ongoing dance carries on with 60% odds. Otherwise the pick is uniform over the dances
    /// other than current, so a null or non-dance current chooses among all three, and a dance that
    /// does not carry on always changes.
    /// </summary>
    public static PetStep Dance(Random r, string? current = null)
    {
        if (current != null && Array.IndexOf(Dances, current) >= 0 && r.NextDouble() < 0.6)
            return Move(current); // already dancing: mostly carry on rather than restart
        var pool = Dances.Where(d => d != current).ToArray();
        return Move(pool[r.Next(pool.Length)]);

        static PetStep Move(string d) => d switch
        {
            "dance" => new PetStep("dance", 8),
            "dance3" => new PetStep("dance3", 2),
            _ => new PetStep("dance2", 16),
        };
    }

    /// <summary>
    /// The frame on which she arrives at the back of her fist-pump, for a song
    /// at <paramref name="bpm"/>. Two bars of beats is eight of them: the size
    /// of her music loop. Exposed for the exhibit and the tests.
    /// </summary>
    internal static int FistPumpFrame(double beats, double bpm)
    {
        // Worked example: bpm 120 gives 11520 / 2760 ≈ 4.17, which rounds to 4. A tempo fast
        // enough to round below 1 is held at 1.
        double period = Math.Max(1d, Math.Round(720d * 16 / (bpm * PumpFrames)));
        // For non-negative beats this is the position within the eight-beat loop, from 0 up to but
        // not including 1; beats 10 gives 2 / 8 = 0.25.
        double phase = (beats % PumpBeats) / PumpBeats;
        // Phase 0 lands on frame 20, and the modulo wraps the result into 0..22. With the numbers
        // above, 0.25 * 4 * 23 = 23, and (20 + 23) % 23 = 20.
        return (20 + (int)(phase * period * PumpFrames)) % PumpFrames;
    }

    /// <summary>The small moments that make her feel alive.</summary>
    public static PetStep[] Fidget(Random r)
    {
        // talk is drawn before the case roll on every call, so the sequence of draws from r is the
        // same whichever case wins.
        bool talk = r.NextDouble() < 0.35;
        // Cases 2 and 5 both fall to cheers2, which gives it one chance in three; each other case
        // has one in six.
        return r.Next(6) switch
        {
            // Occasionally she wanders off for a lurk.
            3 => Lurk(r),
            // think/talk1: she weighs your yes/no, or suggests.
            4 => new[] { new PetStep(new[] { "yes1", "suggest1", "suggest2", "resulta", "resultb" }[r.Next(5)], 1, 1.6) },
            // shuffle/cheers/cheers2 may say something as they go.
            0 => new[] { new PetStep("shuffle", 1, 0d, Talk: talk ? "shuffle" : null) },
            1 => new[] { new PetStep("cheers", 1, 0d, true, talk ? "cheers" : null) },
            _ => new[] { new PetStep("cheers2", 1, 0.8, Talk: talk ? "cheers" : null) },
        };
    }

    /// <summary>She notices you at her again.</summary>
    public static PetStep[] Poke(Random r)
    {
        string[] w = { "yes1", "yes2", "yes3", "suggest1", "suggest2", "suggest3", "win", "resulta", "resultb", "resultc" };
        string clip = w[r.Next(w.Length)];
        // Yes clips say nice, win and resultc say win, and every other clip says poke.
        return new[] { new PetStep(clip, 1, 1.4, Talk: clip.StartsWith("yes") ? "nice" : clip is "win" or "resultc" ? "win" : "poke") };
    }

    public enum DrinkResult { Dud, Good, TooStrong, Sick }

    /// <summary>Roll what the drink just did, and say what she thinks of it, all into one routine.</summary>
    public static (PetStep[] routine, DrinkResult result) Drink(Random r, int drinksSoFar, bool pukey)
    {
        // A heavy outcome is possible only from the third drink on, on a 50% roll. It is Sick only
        // when pukey and a further coin flip agree, and TooStrong otherwise. Example: drinksSoFar
        // 3, pukey, first roll 0.4 and coin 1 gives TooStrong. Under three drinks the first roll
        // is never drawn.
        DrinkResult result =
            drinksSoFar >= 3 && r.NextDouble() < 0.5 ? (pukey && r.Next(2) == 0 ? DrinkResult.Sick : DrinkResult.TooStrong) :
            r.NextDouble() < 0.3 ? DrinkResult.Dud :
            DrinkResult.Good;
        // Only React's steps are kept and its caption is dropped; React draws more values from r
        // after the outcome rolls.
        return (React(result, r).routine, result);
    }

    /// <summary>What is said about each outcome, alongside the animations.</summary>
    public static (PetStep[] routine, string say) React(DrinkResult result, Random r)
    {
        // Drawn first for every outcome; it picks between the a and b clip variants, and TooStrong
        // ignores it.
        bool left = r.Next(2) == 0;
        switch (result)
        {
            case DrinkResult.Good:
            {
                // One case in five adds no extra step, and case 2 draws once more to choose yes1,
                // yes2 or yes3. The nullable cast lets every case share one tuple type.
                var (big, say) = r.Next(5) switch
                {
                    0 => ((PetStep?)new PetStep("resultc", 1, 0.8, Talk: "win"), "She loved it!"),
                    1 => ((PetStep?)new PetStep("win", 1, 0.9, Talk: "win"), "That's the good stuff."),
                    2 => ((PetStep?)new PetStep("yes" + (1 + r.Next(3)), 1, 0.7), "Another, another!"),
                    3 => ((PetStep?)new PetStep("resulta", 1, 0.7), "Smooth as sin."),
                    _ => ((PetStep?)null, "She loved it!"),
                };
                var good = Good(left);
                return (big == null ? good : good.Append(big).ToArray(), say);
            }
            case DrinkResult.Dud:
                return left
                    ? (new[] { new PetStep("drinka1", 1, 0.5, Talk: "dud", TalkAt: 62), new PetStep("resultb", 1, 0.7) }, "Meh. Just water.")
                    : (new[] { new PetStep("drinkb1", 1, 0.9, Talk: "dud", TalkAt: 50) }, "Ugh. Water?!");
            // The gulp is followed by whichever Puke variant r picks, so this routine also ends
            // getting back up.
            case DrinkResult.Sick:
                // A careful gulp arrives first, then it comes back up.
                return (new[] { left ? new PetStep("drinkb1", 1, 0.2) : new PetStep("drinka1", 1, 0.2) }
                    .Concat(Puke(r)).ToArray(), "Back it came.");
            default: // TooStrong
                return (KnockOut(r), r.Next(2) == 0 ? "Far too strong!" : "Down she goes.");
        }
    }

    public static PetStep[] Good(bool left) => new[]
    {
        left ? new PetStep("drinka2", 1, 1d, Talk: "drank", TalkAt: 44)
             : new PetStep("drinkb2", 1, 1d, Talk: "drank", TalkAt: 50),
    };

    /// <summary>
    /// Example: three Good results in a row take the count from 0 to 3, after which Drink and
    /// AfterDrink can roll a heavy outcome. A Dud in between leaves the count where it was.
    /// </summary>
    public static int DrinksAfter(int drinksSoFar, DrinkResult result) => result switch
    {
        DrinkResult.Dud => drinksSoFar,
        DrinkResult.Good => drinksSoFar + 1,
        _ => 0, // being knocked out or sick passes it straight off
    };

    /// <summary>The takeout: she goes down, then gets back up.</summary>
    public static PetStep[] KnockOut(Random r)
    {
        // One time in three she plays the single ko3 clip. Otherwise she opens with ko1 or ko2 and
        // plays the same floor sequence before Rise.
        int variant = r.Next(3);
        if (variant == 0)
            return new[] { new PetStep("ko3", 1, 1.2, Talk: "woozy") };

        string start = variant == 1 ? "ko1" : "ko2";
        return new PetStep[]
        {
            new(start, 1, 0.5, Talk: "woozy"),
            new("down_arm", 2), new("down_glass", 1), new("down_head", 1),
            Rise[0],
        };
    }

    /// <summary>Being properly sick, then getting back up.</summary>
    public static PetStep[] Puke(Random r)
    {
        // Half the time this is the ducking version with a down_arm step; otherwise it is queasy
        // with 3 rather than 2, then the full puke and a splash.
        if (r.Next(2) != 0)
            return new[] { new PetStep("queasy", 2, 0d, Talk: "woozy"), new PetStep("puke_duck", 1, 0d, Talk: "puke", TalkAt: 18), new("down_arm", 2), Rise[0] };
        return new[] { new PetStep("queasy", 3, 0d, Talk: "woozy"), new PetStep("puke", 1, 0d, Talk: "puke", TalkAt: 86), new PetStep("puke_splash", 1), Rise[0] };
    }

    /// <summary>She lurks for a while, then rises.</summary>
    public static PetStep[] Lurk(Random r) => new[]
    {
        new PetStep("lurk", 16 + r.Next(12)),
        new PetStep("rise", 1, 0.4),
    };

    /// <summary>Anything that puts her on the floor, so it never plays on top of another take.</summary>
    public static bool IsDown(string clip) =>
        clip == "lurk" || clip.StartsWith("ko") || clip.StartsWith("down_") ||
        clip.StartsWith("puke") || clip == "queasy";

    /// <summary>She has been winning, and waves about it.</summary>
    public static PetStep[] Cheers() => new[] { new PetStep("cheers2", 1, 0.8, Talk: "cheers") };

    public static PetStep[] Bow() => new[] { new PetStep("bow", 1, 0d, Talk: "bow") };

    /// <summary>
    /// With talk false the step carries no Talk category, and say replaces the default shuffle
    /// category.
    /// </summary>
    public static PetStep[] Shuffle(bool talk, string say = "shuffle") =>
        new[] { new PetStep("shuffle", 1, 0d, Talk: talk ? say : null) };

    /// <summary>
    /// What she does after enough drinks. Usually a knockout, sometimes, when
    /// <paramref name="pukey"/>, she is sick instead.
    /// </summary>
    public static PetStep[] AfterDrink(int drinks, bool pukey, Random r)
    {
        // Uses the same rule as Drink's heavy branch: nothing under three drinks, and otherwise
        // only on a roll of 0.5 or below. An empty array adds no steps.
        if (drinks < 3 || r.NextDouble() > 0.5)
            return Array.Empty<PetStep>();

        return pukey && r.Next(2) == 0 ? Puke(r) : KnockOut(r);
    }

    /// <summary>
    /// Sixteen names: idle, then idle01 to idle15, zero-padded by the 00 format.
    /// </summary>
    public static readonly string[] Idles =
        new[] { "idle" }.Concat(Enumerable.Range(1, 15).Select(i => $"idle{i:00}")).ToArray();

    public static readonly string[] Dances = { "dance", "dance2", "dance3" };

    /// <summary>
    /// A one-element array; KnockOut and Puke both end their routines with the Rise[0] element from
    /// it.
    /// </summary>
    public static readonly PetStep[] Rise = { new PetStep("rise", 1, 0.8, Talk: "recover", TalkAt: 18) };
}
