/*
 * Maps wheel deltas onto a 0..1 volume and decides whether a process descends from a task's root
 * processes.
 */
using System;
using System.Collections.Generic;

namespace DaltaTra;

static class VolumeWheel {
  /// <summary>
  /// A delta of 120 adds 0.02, so fifty such steps span the whole range.
  /// </summary>
  internal static double Level(double level, int delta) => Math.Clamp(level + delta * (1.0 / 6000), 0, 1);

  internal static int Percent(double level) => (int)Math.Round(level * 100);

  internal static bool Owns(uint pid, HashSet<uint> roots, HashSet<uint> otherTasks, Dictionary<uint, uint> parents) {
    if (pid == 0 || otherTasks.Contains(pid)) return false;
    var seen = new HashSet<uint>();
    // The seen set stops a cycle in parents, and reaching another task's process ends the walk as
    // not owned.
    while (pid != 0 && seen.Add(pid) && !otherTasks.Contains(pid)) {
      if (roots.Contains(pid)) return true;
      if (!parents.TryGetValue(pid, out pid)) break;
    }
    return false;
  }
}
