using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace OtrosHimnarios.Core;

/// <summary>
/// The current hymnal's lists. The two built-ins come first, pinned: Favoritos over
/// <see cref="AppSettings.FavoritesCsv"/> (the CSV the viewers' favourite button toggles) and
/// Ejercicio de Canto over <see cref="AppSettings.PlaylistCsv"/>; the saved lists follow as JSON
/// in <see cref="AppSettings.UserListsJson"/>. Nothing is cached: every call reads the settings,
/// so a viewer's toggle and a switch of hymnal show at once.
/// </summary>
public sealed class UserListsStore
{
    private const string FavoritesId = "favoritos";
    private const string SingExerciseId = "sing_excercise_txt";
    private const int MaxNameLength = 40;

    private readonly AppSettings _settings;

    public UserListsStore(AppSettings settings) => _settings = settings;

    /// <summary>How a saved list is stored.</summary>
    private sealed record Saved(string Id, string Name, List<string> Items);

    /// <summary>The list, or null once it is deleted.</summary>
    public UserList? GetList(string id) => GetAllLists().FirstOrDefault(l => l.Id == id);

    /// <summary>Saved lists only, in their order; the count the donor limit counts.</summary>
    public IReadOnlyList<UserList> GetUserLists() =>
        Load().Select(s => new UserList(s.Id, s.Name, false, s.Items)).ToList();

    /// <summary>The built-ins, then the saved lists in their order.</summary>
    public IReadOnlyList<UserList> GetAllLists() =>
        new[] { FavoritesId, SingExerciseId }
            .Select(id => new UserList(id, Strings.T(id), true, ReadCsv(id)))
            .Concat(GetUserLists()).ToList();

    /// <summary>A new empty list at the end.</summary>
    public UserList CreateList(string name)
    {
        var lists = Load();
        var created = new Saved(Guid.NewGuid().ToString("N"), name.Trim(), new List<string>());
        lists.Add(created);
        Store(lists);
        return new UserList(created.Id, created.Name, false, created.Items);
    }

    public void RenameList(string id, string name) =>
        EditSaved(lists => lists.Select(s => s.Id == id ? s with { Name = name.Trim() } : s).ToList());

    /// <summary>Built-ins cannot be deleted.</summary>
    public void DeleteList(string id) => EditSaved(lists => lists.Where(s => s.Id != id).ToList());

    /// <summary>Indices among the saved lists.</summary>
    public void MoveList(int from, int to) => EditSaved(lists => Moved(lists, from, to));

    public void MoveItem(string listId, int from, int to) => EditItems(listId, items => Moved(items, from, to));

    /// <summary>A hymn already in the list is not added twice.</summary>
    public void Add(string listId, string number) =>
        EditItems(listId, items => items.Contains(number) ? items : items.Append(number).ToList());

    public void Remove(string listId, string number) =>
        EditItems(listId, items => items.Where(n => n != number).ToList());

    public bool Contains(string listId, string number) => GetList(listId)?.Items.Contains(number) == true;

    /// <summary>Whether the hymn is in Ejercicio de Canto or a saved list.</summary>
    public bool IsInAnyListBesidesFavorites(string number) =>
        GetAllLists().Any(l => l.Id != FavoritesId && l.Items.Contains(number));

    /// <summary>The Strings key of what is wrong with a list name, or null when it will do.
    /// Names compare trimmed and ignoring case; the list being renamed is left out.</summary>
    public string? NameProblem(string name, string? excludeListId)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0) return "user_lists_name_empty";
        if (trimmed.Length > MaxNameLength) return "user_lists_name_too_long";
        return GetAllLists().Any(l => l.Id != excludeListId
            && string.Equals(l.Name, trimmed, StringComparison.CurrentCultureIgnoreCase))
            ? "user_lists_name_duplicate" : null;
    }

    private static List<T> Moved<T>(List<T> items, int from, int to)
    {
        T item = items[from];
        items.RemoveAt(from);
        items.Insert(to, item);
        return items;
    }

    private List<Saved> Load()
    {
        string json = _settings.UserListsJson;
        if (json.Length == 0) return new List<Saved>();
        // A hand-broken value is not fatal, the same as an unreadable settings file.
        try { return JsonSerializer.Deserialize<List<Saved>>(json) ?? new List<Saved>(); }
        catch (JsonException) { return new List<Saved>(); }
    }

    private void Store(List<Saved> lists) => _settings.UserListsJson = JsonSerializer.Serialize(lists);

    private void EditSaved(Func<List<Saved>, List<Saved>> edit) => Store(edit(Load()));

    private List<string> ReadCsv(string id) =>
        (id == FavoritesId ? _settings.FavoritesCsv : _settings.PlaylistCsv)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Edits one list's items, in its CSV or its saved entry.</summary>
    private void EditItems(string listId, Func<List<string>, List<string>> edit)
    {
        if (listId is FavoritesId or SingExerciseId)
        {
            var items = edit(ReadCsv(listId));
            // The ",1,2," form HymnRepository.CsvToggle and CsvContains read and write.
            string csv = items.Count == 0 ? "" : "," + string.Join(",", items) + ",";
            if (listId == FavoritesId) _settings.FavoritesCsv = csv;
            else _settings.PlaylistCsv = csv;
            return;
        }
        EditSaved(lists => lists.Select(s => s.Id == listId ? s with { Items = edit(s.Items) } : s).ToList());
    }
}
