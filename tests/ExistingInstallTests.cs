using System.Text.Json;
using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class ExistingInstallTests
{
    [Fact]
    public async Task Profile_mirrors_the_existing_install_read_only_and_refuses_unknown_or_changed_files()
    {
        using var tree = new GameTree();
        await tree.Import();
        var existing = tree.CopyAsExisting();
        // Length and last-write time of every source file are captured so the read-only claim can
        // be checked after preparing.
        var sourceBefore = Installation.Inventory(existing).Select(file => (file.Relative, file.Length, File.GetLastWriteTimeUtc(file.AbsolutePath))).ToList();
        var manifestBefore = File.ReadAllBytes(Path.Combine(existing, "installation.json"));

        var verification = await Installation.PrepareExistingRuntimeProfile(existing, tree.Profile);
        Assert.True(verification.ReadOnlyExisting);
        Assert.Equal(File.ReadAllBytes(Path.Combine(existing, "vfs/PS3_GAME/USRDIR/map/synthetic.asset")), File.ReadAllBytes(Path.Combine(tree.Profile, "vfs/PS3_GAME/USRDIR/map/synthetic.asset")));
        using (var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(tree.Profile, "existing-vfs-profile.json"))))
            Assert.True(marker.RootElement.GetProperty("Complete").GetBoolean());
        Assert.Equal(manifestBefore, File.ReadAllBytes(Path.Combine(existing, "installation.json")));
        Assert.Equal(sourceBefore, Installation.Inventory(existing).Select(file => (file.Relative, file.Length, File.GetLastWriteTimeUtc(file.AbsolutePath))).ToList());
        // This throws if the mirror disagrees with the existing install; here it must pass.
        Installation.VerifyPreparedExistingRuntimeVfs(existing, tree.Profile);
        // An isolated or diagnostic run, as Start makes it: the run directory is the profile root, the mirror stays the profile's.
        var run = Path.Combine(tree.Profile, "tests", "run-1");
        // The true argument marks an isolated run. The VFS root is passed in as the profile's
        // mirror, not derived from the run directory.
        var isolated = RuntimeService.LaunchSettings(existing, run, Path.Combine(run, "logs", "session"), new Preferences(), true, Path.Combine(tree.Profile, "vfs"), tree.Profile);
        // The VFS stays shared with the profile, while dev_hdd0 lives under the run directory so
        // runs do not share save data.
        Assert.Equal((Path.Combine(tree.Profile, "vfs"), Path.Combine(run, "gamedata", "dev_hdd0")), (isolated["PS3_VFS_ROOT"], isolated["PS3_HDD0_ROOT"]));

        // The bucket name is accepted elsewhere, so the refusal comes from the file name not being
        // a known cache key.
        var unknown = Path.Combine(tree.Profile, "vfs", "cache", "00", "not-a-known-cache-key.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(unknown)!);
        File.WriteAllText(unknown, "unknown");
        var refused = await Assert.ThrowsAnyAsync<IOException>(() => Installation.PrepareExistingRuntimeProfile(existing, tree.Profile));
        Assert.Contains("not-a-known-cache-key.bin", refused.Message);
        // A refused file is reported, not removed; the test deletes it itself before going on.
        Assert.True(File.Exists(unknown));
        File.Delete(unknown);

        var mirrored = Path.Combine(tree.Profile, "vfs/PS3_GAME/USRDIR/map/synthetic.asset");
        var changed = File.ReadAllBytes(mirrored);
        // A single bit flip keeps the length, so only a content check can notice it.
        changed[0] ^= 1;
        File.WriteAllBytes(mirrored, changed);
        Assert.ThrowsAny<IOException>(() => Installation.VerifyPreparedExistingRuntimeVfs(existing, tree.Profile));
    }

    [Fact]
    public async Task Profile_accepts_exact_runtime_cache_keys_only()
    {
        using var tree = new GameTree();
        await tree.Import();
        var existing = tree.CopyAsExisting();
        await Installation.PrepareExistingRuntimeProfile(existing, tree.Profile);
        // A two-character bucket with a 32-character key is the exact shape the runtime writes, so
        // it survives a second prepare.
        var cache = Path.Combine(tree.Profile, "vfs", "cache", "ff", "0123456789abcdef0123456789abcdef");
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllText(cache, "runtime cache");
        await Installation.PrepareExistingRuntimeProfile(existing, tree.Profile);
        Installation.VerifyPreparedExistingRuntimeVfs(existing, tree.Profile);

        // The same key under bucket "gg" must be refused, and the message has to name the bucket.
        var outside = Path.Combine(tree.Profile, "vfs", "cache", "gg", "0123456789abcdef0123456789abcdef");
        Directory.CreateDirectory(Path.GetDirectoryName(outside)!);
        File.WriteAllText(outside, "unproven bucket");
        Assert.Contains("cache/gg", (await Assert.ThrowsAnyAsync<IOException>(() => Installation.PrepareExistingRuntimeProfile(existing, tree.Profile))).Message);
    }
}
