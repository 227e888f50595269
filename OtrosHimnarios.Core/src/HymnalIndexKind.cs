namespace OtrosHimnarios.Core;

/// <summary>How a hymnal's extra index arrives.</summary>
public enum HymnalIndexKind
{
    /// <summary>No extra index.</summary>
    None,
    /// <summary>Themes in groups, from themes.json.</summary>
    Themes,
    /// <summary>Named number ranges, from sections.json.</summary>
    Sections,
    /// <summary>The categories the catalogue's entries carry.</summary>
    Categories,
}
