namespace Torlefen.Supervision;

/// <summary>
/// Where the guard keeps its files, under the data folder of the engine it watches.
/// </summary>
/// <param name="DataRoot">The data folder.</param>
public sealed record GuardPaths(string DataRoot)
{
    /// <summary>The state the engine writes each round.</summary>
    public string StateFile => Path.Combine(DataRoot, "guard", "state.json");

    /// <summary>The guard's notes, one file each.</summary>
    public string NotesFolder => Path.Combine(DataRoot, "guard", "notes");

    /// <summary>The STOP file the risk engine watches in the data folder.</summary>
    public string StopFile => Path.Combine(DataRoot, "STOP");
}
