/*
 * Computes a new saved task order as a list of identity keys, used by TaskbarModel when pins are
 * dropped or buttons are moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaTra
{
    // The pure reordering step, kept apart from the file I/O so it can be checked on its own.
    internal static class TaskOrder
    {
        // Inserts at a position over all the taskbar's children — apps grouped below the pins don't
        // get to silently relocate a dropped pin by counting there — while the saved order is
        // re-derived so those apps keep their remembered spot.
        internal static List<string> Place(IEnumerable<string> visible, IEnumerable<string> inserted, int index, IEnumerable<string> saved)
        {
            var added = inserted.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var excluded = added.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var next = new List<string>();
            var seen = 0;
            var at = 0;
            foreach (var key in visible)
            {
                if (!excluded.Contains(key))
                {
                    next.Add(key);
                    // Only kept keys before index advance at. Example: visible A,B,C with B
                    // inserted at index 3 gives at 2 and the order A,C,B.
                    if (seen < index) at++;
                }
                seen++;
            }
            next.InsertRange(at, added);
            var present = next.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Saved keys not on the taskbar now are kept after the visible ones, skipping
            // duplicates, while the list has fewer than 200 entries.
            foreach (var key in saved) if (next.Count < 200 && present.Add(key)) next.Add(key);
            return next;
        }
    }
}
