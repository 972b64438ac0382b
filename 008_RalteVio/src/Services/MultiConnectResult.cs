using System.Collections.Generic;

namespace RalteVio.Services;

/// <summary>
/// What MultiConnectService.Run did: how many equipment connectors it joined to a main, and one line per
/// connector it skipped or failed to join (equipment, connector id and reason).
/// </summary>
internal sealed class MultiConnectResult
{
    public int Connected { get; set; }

    public List<string> Failures { get; } = new List<string>();
}
