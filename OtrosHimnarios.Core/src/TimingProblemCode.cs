namespace OtrosHimnarios.Core;

/// <summary>What is wrong with a hymn's timing.</summary>
public enum TimingProblemCode
{
    /// <summary>The word times and the words don't have the same count.</summary>
    WrongCount,
    /// <summary>A word time is not a number.</summary>
    NotANumber,
    /// <summary>The first word starts before zero.</summary>
    StartsBeforeZero,
    /// <summary>A word starts before the one before it.</summary>
    GoesBackwards,
    /// <summary>A slide time is not a number.</summary>
    SlideNotANumber,
    /// <summary>The first slide change is before zero.</summary>
    SlideStartsBeforeZero,
    /// <summary>A slide changes before the one before it.</summary>
    SlideGoesBackwards,
    /// <summary>The last slide changes after the last word.</summary>
    LastSlideAfterLastWord,
}
