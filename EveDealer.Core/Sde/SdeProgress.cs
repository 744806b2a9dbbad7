/*
 * Immutable progress snapshot; Percent clamps Current/Total into 0..1 (3 of 4 gives 0.75), and
 * Text formats stage, counts and detail.
 */
using System;

namespace EveDealer.Core.Sde;

public sealed record SdeProgress(string Stage, int Current, int Total, string? Detail = null)
{
    /// <summary>0..1；总数未知时为 0。</summary>
    public double Percent => Total > 0 ? Math.Clamp((double)Current / Total, 0d, 1d) : 0d;

    public string Text => Detail is null ? $"{Stage} ({Current}/{Total})" : $"{Stage} ({Current}/{Total}) — {Detail}";
}
