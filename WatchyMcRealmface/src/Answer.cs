using System.Collections.Generic;

namespace WatchyMcRealmface;

/// <summary>
/// Represents an answer entity.
/// </summary>
/// <param name="Id">The id of the answer.</param>
/// <param name="Ok">Indicates whether the answer is ok.</param>
/// <param name="Changed">The list of changed items.</param>
/// <param name="Refused">The list of refused items.</param>
internal record Answer(string Id, bool Ok, List<string> Changed, List<string> Refused);
