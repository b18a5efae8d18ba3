/*
 * Bundles an identity verdict with the installation file and its optional row.
 */
namespace Torlefen.Platform;

public sealed record IdentityCheck(IdentityVerdict Verdict, InstallationFile File, InstallationRow? Row)
{
    public bool CanStart => Verdict is IdentityVerdict.Match or IdentityVerdict.Created or IdentityVerdict.FileRestored;
}
