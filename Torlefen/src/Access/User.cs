namespace Torlefen.Access;

/// <summary>The account as callers see it; it carries no password hash or second-factor secret.</summary>
public sealed record User(Guid Id, string Username, bool MustChangePassword, bool HasSecondFactor);
