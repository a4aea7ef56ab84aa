/*
 * Declares the scenes and change kinds, a journal that loads and commits a Receipt, the store that
 * reads, applies, restores and refreshes changes, and the lookup of asset paths.
 */
namespace ZalsaVex;

internal enum Scene { Welcome, Pieces, Review, Details, Installing, Finish, Settings, Undo, Restoring, Restored, Error }
internal enum Kind { Package, File, Registry, Wallpaper, Shortcut, TerminalSettings }

internal interface IJournal { Receipt Load(); void Commit(Receipt state); }

/// <summary>
/// Read must come first, because its Backup is what Apply and Restore receive.
/// </summary>
internal interface IStore
{
    Backup Read(Change change);
    void Apply(Change change, Backup before);
    void Restore(Change change, Backup before);
    void Refresh(Choices choices);
}

internal interface ILibrary { string PathOf(string asset); }
