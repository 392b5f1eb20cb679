using System.Text.Json.Nodes;
using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class LaunchTests
{
    [Fact]
    public async Task Fps_compatibility_blocks_a_missing_installation_and_an_unapproved_runtime()
    {
        using var tree = new GameTree();
        // With no installation, the blocker text points the user to prepare.
        var missing = await RuntimeService.Get60FpsCompatibilityBlockerAsync(Path.Combine(tree.Root, "missing"), tree.Profile);
        Assert.Contains("prepare", missing, StringComparison.OrdinalIgnoreCase);
        await tree.Import();
        var existing = tree.CopyAsExisting();
        var unapproved = await RuntimeService.Get60FpsCompatibilityBlockerAsync(existing, tree.Profile);
        // An existing install passes the installation check and stops at the unapproved runtime
        // hash.
        Assert.Contains("SHA-256 do runtime", unapproved);
    }

    [Fact]
    public async Task Launch_verification_rehashes_everything_here_and_refuses_an_edited_manifest()
    {
        using var tree = new GameTree();
        await tree.Import();
        var verified = await Installation.VerifyForLaunch(tree.Dest, null!, CancellationToken.None, fixture: true);
        Assert.False(verified.UsedMetadataFastPath || verified.ReadOnlyExisting);
        // Bytes read equal the sum of file lengths, so every file was rehashed in full.
        Assert.Equal(Installation.Load(tree.Dest).Files.Sum(entry => entry.Length), verified.BytesRead);

        var manifestPath = Path.Combine(tree.Dest, "installation.json");
        var document = JsonNode.Parse(File.ReadAllText(manifestPath))!;
        // Changing only Usn, which is metadata, still breaks the authenticated integrity state.
        document["Files"]![0]!["Usn"] = 123456789;
        File.WriteAllText(manifestPath, document.ToJsonString());
        var error = await Assert.ThrowsAnyAsync<IOException>(() => Installation.VerifyForLaunch(tree.Dest, null!, CancellationToken.None, fixture: true));
        Assert.Contains("estado de integridade autenticado", error.Message);
    }

    [Fact]
    public async Task Start_refuses_a_synthetic_installation_and_stops_at_the_runtime_identity()
    {
        using var tree = new GameTree();
        await tree.Import();
        var verification = new LaunchVerification(false, 0, 0);
        // The synthetic fixture is refused before any runtime check.
        Assert.Contains("sintética", Assert.ThrowsAny<IOException>(() => RuntimeService.Start(tree.Dest, new Preferences(), verification)).Message);
        var existing = tree.CopyAsExisting();
        // The non-synthetic copy gets past that check and stops at the runtime's SHA-256.
        var error = Assert.ThrowsAny<IOException>(() => RuntimeService.Start(existing, new Preferences(), verification));
        Assert.Contains("SHA-256 da build aprovada", error.Message);
    }
}
