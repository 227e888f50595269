using System.Collections.Generic;

namespace OtrosHimnarios.Core;

/// <summary>
/// A list of hymns of the current hymnal: a built-in one (Favoritos, Ejercicio de Canto) or
/// one the user saved. Items are hymn numbers as NumeroHimno, in the list's order.
/// </summary>
public sealed record UserList(string Id, string Name, bool BuiltIn, IReadOnlyList<string> Items);
