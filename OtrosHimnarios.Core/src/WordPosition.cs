namespace OtrosHimnarios.Core;

/// <summary>Where one word is in the text the player shows.</summary>
public readonly record struct WordPosition(int Stanza, int WordInStanza, int Start, int Length);
