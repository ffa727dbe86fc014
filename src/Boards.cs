namespace ReminderBoardLauncher;

/// <summary>The per-board names met in this run. Nothing persists them.</summary>
public static class Boards
{
    private static readonly List<string> Names = [];

    /// <summary>First seen first, no repeats.</summary>
    public static IReadOnlyList<string> KnownNames()
    {
        lock (Names)
            return [.. Names];
    }

    internal static void Learn(string name)
    {
        lock (Names)
            if (!Names.Contains(name))
                Names.Add(name);
    }
}
