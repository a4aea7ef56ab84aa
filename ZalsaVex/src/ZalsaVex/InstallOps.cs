/*
 * Records each planned change together with a backup of what it replaces, and runs install, extend
 * and uninstall as journaled steps. Before any change is applied, a receipt is committed whose
 * Count already includes that step, so after a crash the journal lists every step that may have
 * touched the system. Uninstall works Count back down, reverting and committing after each step.
 * Journal saves every receipt through a temporary file and deletes the file once nothing is left
 * to undo.
 */
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalsaVex;

internal sealed record Change(
    Kind Kind, string Target, string Value,
    string Name = "", string Type = "String") {

    /// <summary>
    /// Kinds that are not matched fall through to the private folder text, and an empty registry
    /// Name is shown as "default".
    /// </summary>
    public string Plan() => Kind switch {
        Kind.Registry => $@"HKCU\{Target} [{(Name == "" ? "default" : Name)}] = {Value} ({Type})",
        Kind.File => $"Write {Target}\n{Value}",
        Kind.TerminalSettings => $"Set default profile, colors and font in {Target}\n{Value}",
        Kind.Shortcut => $"Create {Target} → {Value}",
        Kind.Wallpaper => $"Desktop picture → {Value}",
        _ => $"Create private folder {Target}\n{Value}",
    };

    public void Apply(IStore system, Backup before) => system.Apply(this, before);
    public void Revert(IStore system, Backup before) => system.Restore(this, before);
}

internal sealed record Backup(
    string? Value = null,
    string? Type = null,
    string[]? Missing = null);

internal sealed record Entry(Change Change, Backup Before);

internal sealed record Receipt(
    Choices Selection,
    Entry[] Steps,
    int Count,
    bool Complete = false);

internal sealed class Transaction {
    private readonly IStore system;
    private readonly IJournal journal;

    public Transaction(IStore system, IJournal journal) {
        this.system = system;
        this.journal = journal;
    }

    /// <summary>
    /// Backups are read for every step before the first write, so they hold the state from before
    /// the install. On failure, Uninstall reverts the counted steps and the original exception is
    /// rethrown; if the cleanup also fails, both exceptions are wrapped and the journal is kept.
    /// </summary>
    public void Install(Choices choices, Change[] plan, Action<int>? progress = null) {
        var earlier = journal.Load();
        if (earlier is not null)
            throw new IOException("Restore the previous installation first.");
        var steps = plan.Select(c => new Entry(c, system.Read(c))).ToArray();
        var state = new Receipt(choices, steps, 0);
        try {
            foreach (var entry in steps) {
                Write(ref state, entry);
                progress?.Invoke(state.Count);
            }
            system.Refresh(choices);
            journal.Commit(state with { Complete = true });
        } catch (Exception failure) {
            try {
                Uninstall();
            } catch (Exception cleanupFailure) {
                throw new AggregateException("Restore needs another pass. Keep the receipt.", failure, cleanupFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// On failure only the new steps are undone. For example, with a receipt Count of 5 and two
    /// entries, a failure on the second leaves Count at 7, so steps 7 and 6 are reverted and then
    /// the original receipt is committed again.
    /// </summary>
    public void Extend(Receipt receipt, Entry[] entries) {
        if (entries.Length == 0) return;
        var state = receipt with { Steps = [.. receipt.Steps, .. entries], Complete = false };
        try {
            foreach (var entry in entries) Write(ref state, entry);
            journal.Commit(state with { Complete = true });
        } catch {
            while (state.Count > receipt.Count) {
                var step = state.Steps[state.Count - 1];
                step.Change.Revert(system, step.Before);
                state = state with { Count = state.Count - 1 };
                journal.Commit(state);
            }
            journal.Commit(receipt);
            throw;
        }
    }

    /// <summary>
    /// The raised Count is committed before Apply, so an apply that is cut off is still undone
    /// later. Only a TerminalWriteConflict steps the count back, which keeps that step from being
    /// reverted.
    /// </summary>
    private void Write(ref Receipt state, Entry entry) {
        var next = state with { Count = state.Count + 1 };
        journal.Commit(next);
        state = next;
        try {
            entry.Change.Apply(system, entry.Before);
        } catch (TerminalWriteConflict) {
            state = state with { Count = state.Count - 1 };
            journal.Commit(state);
            throw;
        }
    }

    public void Uninstall(Action<int>? progress = null) {
        var state = journal.Load();
        if (state is null) return;

        // Complete is cleared first, so an uninstall that is interrupted still shows as unfinished
        // on the next Load.
        state = state with { Complete = false };
        journal.Commit(state);
        while (state.Count > 0) {
            var entry = state.Steps[state.Count - 1];
            entry.Change.Revert(system, entry.Before);
            state = state with { Count = state.Count - 1 };
            journal.Commit(state);
            progress?.Invoke(state.Count);
        }
        system.Refresh(state.Selection);
        // Deleting the journal is what lets Install run again.
        journal.Commit(null);
    }
}
internal sealed class Journal : IJournal {
    private readonly string path;

    public Journal(string path) => this.path = path;

    public Receipt? Load() {
        // A missing file means nothing is recorded, while a file whose JSON is null throws an
        // error.
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException(path);
    }

    public void Commit(Receipt? state) {
        if (state is null) {
            File.Delete(path);
            return;
        }
        // Flush(true) forces the data to disk before the move replaces the old file, so a reader
        // sees either the old receipt or the new one.
        var temp = path + ".new";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
            JsonSerializer.Serialize(stream, state);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
