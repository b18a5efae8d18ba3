/*
 * Two installation records sharing id, fingerprint, engine and timestamps; only the row carries
 * ProtectedRestart.
 */
namespace Torlefen.Platform;

public sealed record InstallationFile(Guid InstallationId, string Fingerprint, string Engine, DateTimeOffset CreatedAt, DateTimeOffset RenewedAt);

public sealed record InstallationRow(Guid Id, string Fingerprint, string Engine, bool ProtectedRestart, DateTimeOffset CreatedAt, DateTimeOffset RenewedAt);
