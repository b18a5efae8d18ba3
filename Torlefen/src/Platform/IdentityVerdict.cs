namespace Torlefen.Platform;

/// <summary>The outcome of checking a database against its keyring.</summary>
public enum IdentityVerdict
{
    /// <summary>The expected outcome for any restart: the pair belongs together.</summary>
    Match,

    /// <summary>Both were missing, and a fresh identity was written into the database.</summary>
    Created,

    /// <summary>The database named this installation and the file was gone; the file was written back.</summary>
    FileRestored,

    /// <summary>The database is empty rather than corrupted.</summary>
    EmptyDatabase,

    /// <summary>The database and this installation were never the same one; nothing was resolved.</summary>
    DifferentInstallation,

    /// <summary>The database belonged to an earlier keyring generation.</summary>
    StaleDatabase,
}
