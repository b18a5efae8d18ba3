namespace Torlefen.Platform;

// La cartella dei dati di questo computer. Un solo punto decide i percorsi.
public sealed record DataDirectory(string Root)
{
    // Le cartelle che servono subito.
    public static readonly string[] Folders = ["db", "models", "research", "import", "backups", "logs"];

    /// <summary>
    /// Folders must list the same names these properties use, or Ensure will not create them.
    /// </summary>
    public string Db => Path.Combine(Root, "db");
    public string Models => Path.Combine(Root, "models");
    public string Research => Path.Combine(Root, "research");
    public string Import => Path.Combine(Root, "import");
    public string Backups => Path.Combine(Root, "backups");
    public string Logs => Path.Combine(Root, "logs");
    public string InstallationFile => Path.Combine(Root, "installation.json");
    public string ConfigFile => Path.Combine(Root, "config.toml");
    public string SqliteFile => Path.Combine(Db, "torlefen.sqlite3");

    /// <summary>
    /// Can run at every start: CreateDirectory leaves existing folders untouched.
    /// </summary>
    public void Ensure()
    {
        Directory.CreateDirectory(Root);
        // La cartella del database esiste anche se ancora non contiene nulla,
        // così la prima scrittura non deve creare prima la casa.
        foreach (var folder in Folders)
        {
            Directory.CreateDirectory(Path.Combine(Root, folder));
        }
    }

    public static DataDirectory ForCurrentUser()
    {
        if (OperatingSystem.IsWindows())
        {
            return new DataDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlefen"));
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            return new DataDirectory(Path.Combine(home, "Library", "Application Support", "Torlefen"));
        }

        // L'ubicazione che le linee guida XDG impongono.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty XDG_DATA_HOME counts as unset; here the folder name is lowercase, unlike on
        // Windows and macOS.
        return new DataDirectory(Path.Combine(string.IsNullOrEmpty(xdg) ? Path.Combine(home, ".local", "share") : xdg, "torlefen"));
    }
}
