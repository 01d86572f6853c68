/*
 * Holds one server's reported status. The name, state, verdict, uptime, memory and players are set
 * positionally, while the optional limits, countdown and extras are set through initializers.
 */
using System;
using System.Collections.Generic;

namespace WatchyMcRealmface;

internal record Server(
    string Name,
    string State,
    string Verdict,
    double? UpH,
    double? MemGB,
    int? Players,
    List<Player> Who)
{
    public double? UpMax { get; init; }
    public double? MemMax { get; init; }
    public double? IdleMin { get; init; }
    public double? MemPeak { get; init; }
    public int? RestartInMin { get; init; }
    public string Source { get; init; } = "";
    /// <summary>
    /// Plan, Can, Dials and Answer have setters, so they can be changed after construction. The
    /// other added properties are init-only.
    /// </summary>
    public string Plan { get; set; } = "";
    public string Version { get; init; } = "";
    public IReadOnlyList<string> Can { get; set; } = Array.Empty<string>();
    public IReadOnlyList<Dial> Dials { get; set; } = Array.Empty<Dial>();
    public Answer? Answer { get; set; }
}
