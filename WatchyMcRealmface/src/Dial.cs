namespace WatchyMcRealmface;

/// <summary>
/// Represents a dial entity.
/// </summary>
/// <param name="Key">The key of the dial.</param>
/// <param name="Type">The type of the dial.</param>
/// <param name="Value">The value of the dial.</param>
/// <param name="Min">The minimum value of the dial (if any).</param>
/// <param name="Max">The maximum value of the dial (if any).</param>
/// <param name="Help">The help text of the dial (if any).</param>
internal record Dial(string Key, string Type, string Value, double? Min, double? Max, string Help);
