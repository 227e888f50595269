namespace OtrosHimnarios.Tests;

/// <summary>Folders of this repository, found from the test's own location.</summary>
internal static class RepoPaths
{
    /// <summary>The repository's root: the first folder above the test that holds the solution.</summary>
    public static string Root { get; } = FindRoot();

    /// <summary>The hymnals' content folder that the program ships.</summary>
    public static string Content => Path.Combine(Root, "content");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "OtrosHimnarios.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("OtrosHimnarios.sln not found above the tests");
    }
}
