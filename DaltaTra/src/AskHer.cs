/*
 * The start menu's rabbit poll: she is asked to pick a lunch card. Start deals three different
 * lunches, has the pet shuffle them (which counts toward the daily shuffle mission) and pick one,
 * playing the result clip that matches the card's place, then waits until she has finished moving
 * and speaking to reveal the card in her bubble. One poll runs at a time, and only with a ready pet.
 */
using System.Windows.Threading;

namespace DaltaTra;

internal static class AskHer
{
    /// <summary>The lunch deck the three cards are dealt from.</summary>
    private static readonly string[] Lunches =
        { "Ramen", "Curry rice", "Onigiri", "Katsu sando", "Udon", "Omurice", "Gyoza", "Bento box", "Okonomiyaki" };

    /// <summary>The poll waiting for her to finish; null when none is running.</summary>
    private static DispatcherTimer? waiting;

    internal static void Start(App app)
    {
        if (waiting != null) return;
        if (app.Pet is not { Ready: true } pet || pet.OnStage) return;
        if (pet.IsTucked) pet.ShowFromEdge();
        var (cards, pick) = Deal(Random.Shared);
        // Cards A, B and C answer to her resulta, resultb and resultc.
        var script = PetRoutines.Shuffle(true).Append(new PetStep("result" + (char)('a' + pick), 1, 1.2));
        if (!pet.Play(script, true)) return;
        app.Affection.Record(AffectionAction.Shuffle);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) =>
        {
            // A note never displaces a spoken line, so the reveal waits for her voice as well.
            if (app.Pet == pet && (pet.Busy || pet.Voice.Speaking)) return;
            timer.Stop();
            waiting = null;
            if (app.Pet == pet)
                pet.Note($"{cards[0]}, {cards[1]} or {cards[2]}? Card {(char)('A' + pick)}: {cards[pick]}!", 6);
        };
        waiting = timer;
        timer.Start();
    }

    /// <summary>Three different lunches from the deck, and the place of the one she picks.</summary>
    internal static (string[] Cards, int Pick) Deal(Random r)
    {
        var cards = Lunches.OrderBy(_ => r.Next()).Take(3).ToArray();
        return (cards, r.Next(3));
    }
}
