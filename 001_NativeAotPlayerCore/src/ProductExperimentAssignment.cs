using System.Security.Cryptography;
using System.Text;

namespace NativeAotPlayer.Core;

/// <summary>
/// The trial experiment arms of one installation. They come from a SHA-256 digest of the
/// installation id, so the same installation always gets the same assignment.
/// </summary>
public sealed record ProductExperimentAssignment(string TrialCopyVariant, int TrialWarningMinutes)
{
    public static ProductExperimentAssignment FromInstallationId(string installationId)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(installationId));
        // The first byte picks the banner copy and the second the warning step, so the two arms
        // are split independently.
        return new(
            digest[0] % 2 == 0 ? "benefit" : "standard",
            digest[1] % 2 == 0 ? 5 : 10);
    }
}
