using Torlefen.Db;

namespace Torlefen.Core;

/// <summary>One setting Torlefen knows about: where it lives, what it defaults to, and what it may be set to.</summary>
public sealed record SettingDefinition(string Key, string Label, string Default, IReadOnlyList<string>? Allowed = null,
    Func<string, string?>? Check = null);

public sealed record StartupOverride(string Value, string Source);

/// <summary>
/// Value is nullable, unlike StartupOverride's, so a setting can be listed without one.
/// </summary>
public sealed record SettingValue(string Key, string? Value, bool ReadOnly, string Source);
