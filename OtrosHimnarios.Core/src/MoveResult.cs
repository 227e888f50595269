namespace OtrosHimnarios.Core;

/// <summary>
/// The outcome of putting one word's or slide's time somewhere: what happened, whether it moved, the time it now has,
/// and the neighbour it was held to, if any, or the problem that refused it.
/// </summary>
public sealed record MoveResult(MoveCode Code, bool Moved, double Time, string Neighbour, int NeighbourNumber,
    double NeighbourTime, TimingProblem Problem)
{
    /// <summary>True when it would not go where it was asked.</summary>
    public bool Refused => Code is MoveCode.NoRoom or MoveCode.Invalid;

    /// <summary>True when what was asked would put it somewhere other than where it was asked, held to a neighbour.</summary>
    public bool Held => Code is >= MoveCode.AfterNeighbour and < MoveCode.NoRoom and < MoveCode.Invalid;
}
