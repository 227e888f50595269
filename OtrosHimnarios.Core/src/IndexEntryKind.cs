namespace OtrosHimnarios.Core;

/// <summary>What one entry of the index stands for.</summary>
public enum IndexEntryKind
{
    /// <summary>Every hymn.</summary>
    All,
    /// <summary>A range of numbers.</summary>
    Range,
    /// <summary>The titles that start with a letter.</summary>
    Letter,
    /// <summary>A given list of numbers.</summary>
    List,
    /// <summary>The hymns of one category.</summary>
    Category,
}
