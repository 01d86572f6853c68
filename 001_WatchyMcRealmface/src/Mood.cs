using System.Text.Json;

namespace WatchyMcRealmface;

internal enum Mood { Ok, Warn, Bad, Dim }
