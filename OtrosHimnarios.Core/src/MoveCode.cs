namespace OtrosHimnarios.Core;

/// <summary>
/// What happened to a word's or slide's time when it was put somewhere. The order matters:
/// the held codes lie between <see cref="AfterNeighbour"/> and <see cref="NoRoom"/>, the refusals after them.
/// </summary>
public enum MoveCode
{
    /// <summary>It went where it was asked.</summary>
    Moved,
    /// <summary>It was already there.</summary>
    Unchanged,
    /// <summary>It went back to the time the hymn shipped with.</summary>
    BackToShipped,
    /// <summary>Held just after the neighbour before it.</summary>
    AfterNeighbour,
    /// <summary>Held just before the next word.</summary>
    HeldBeforeWord,
    /// <summary>Held at zero: the first word starts nothing earlier.</summary>
    FirstWord,
    /// <summary>Held at the last slide's time.</summary>
    HeldAtLastSlide,
    /// <summary>Held just after the slide before it.</summary>
    HeldAfterSlide,
    /// <summary>Held just before the next slide.</summary>
    HeldBeforeSlide,
    /// <summary>Held at the last word's time.</summary>
    HeldAtLastWord,
    /// <summary>Refused: there is no room between its neighbours.</summary>
    NoRoom,
    /// <summary>Refused: the timing would no longer be valid.</summary>
    Invalid,
}
