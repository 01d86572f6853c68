/*
 * Declares four moods, Ok, Warn, Bad and Dim, with no other members.
 */
namespace WatchyMcRealmface;

internal enum Mood { Ok, Warn, Bad, Dim }
