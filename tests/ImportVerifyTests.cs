using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class ImportVerifyTests
{
    [Fact]
    public async Task Import_records_every_file_hash_and_a_second_run_copies_nothing()
    {
        using var tree = new GameTree();
        await tree.Import();
        var manifest = Installation.Load(tree.Dest);
        Assert.True(manifest.Complete && manifest.Synthetic);
        // The manifest holds two entries beyond the game folder's own files.
        Assert.Equal(Installation.Inventory(tree.Source).Count + 2, manifest.Files.Count);
        Assert.Contains("vfs/PS3_GAME/USRDIR/empty", manifest.Directories);
        foreach (var entry in manifest.Files)
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Installation.Child(tree.Dest, entry.Path)))), entry.Sha256);

        var again = new Reports();
        await tree.Import(again);
        // Nothing copied on the second run means every file was reused after its hash matched.
        Assert.Equal(0, again.Seen.Max(report => report.Copied));
        // Every manifest file must be reported once in a reuse phase.
        Assert.Equal(manifest.Files.Count, again.Seen.Count(report => report.Phase.StartsWith("Reutilizando")));
    }

    [Fact]
    public async Task Import_refuses_a_changed_source_and_keeps_the_recorded_hashes()
    {
        using var tree = new GameTree();
        await tree.Import();
        // The hash recorded by the first import must outlive the refused second one.
        var recorded = Installation.Load(tree.Dest).Files.Single(entry => entry.Path.EndsWith("synthetic.asset")).Sha256;
        var changed = File.ReadAllBytes(tree.Asset);
        changed[0] ^= 1;
        File.WriteAllBytes(tree.Asset, changed);
        await Assert.ThrowsAnyAsync<IOException>(() => tree.Import());
        Assert.Equal(recorded, Installation.Load(tree.Dest).Files.Single(entry => entry.Path.EndsWith("synthetic.asset")).Sha256);
    }

    [Fact]
    public async Task Import_refuses_a_symbolic_link_in_the_game_folder_and_copies_nothing_through_it()
    {
        using var tree = new GameTree();
        async Task Refused(string selected)
        {
            Assert.Contains("Link", (await Assert.ThrowsAnyAsync<IOException>(() => Installation.Import(selected, tree.Dest, tree.Elf, tree.Runtime))).Message);
            // No vfs folder may exist afterwards, so the refusal came before any copy.
            Assert.False(Directory.Exists(Path.Combine(tree.Dest, "vfs")));
        }
        var linkedGame = Path.Combine(tree.Root, "linked");
        Directory.CreateDirectory(linkedGame);
        // The link here is the PS3_GAME folder itself.
        Directory.CreateSymbolicLink(Path.Combine(linkedGame, "PS3_GAME"), tree.Source);
        await Refused(linkedGame);

        var outside = Path.Combine(tree.Root, "outside.bin");
        File.WriteAllText(outside, "outside the game folder");
        // This link is a single file deep inside an otherwise real game folder.
        File.CreateSymbolicLink(Path.Combine(tree.Source, "USRDIR", "map", "linked.bin"), outside);
        await Refused(Path.GetDirectoryName(tree.Source)!);
    }

    [Fact]
    public async Task Cancelled_import_leaves_the_installation_incomplete()
    {
        using var tree = new GameTree();
        using var cancellation = new CancellationTokenSource();
        // Cancelling after 1 MiB during copy lands inside the 3 MiB asset, mid-transfer.
        var progress = new Reports(report => { if (report.Phase.Contains("Copiando") && report.Copied >= 1024 * 1024) cancellation.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => tree.Import(progress, cancellation.Token));
        Assert.False(Installation.Load(tree.Dest).Complete);
    }

    [Fact]
    public async Task Verify_passes_the_fixture_and_refuses_changed_or_unexpected_files_and_synthetic_manifests()
    {
        using var tree = new GameTree();
        await tree.Import();
        await Installation.Verify(tree.Dest, null!, CancellationToken.None, true, true);
        // Without the two trailing flags the synthetic manifest itself is refused.
        await Assert.ThrowsAnyAsync<IOException>(() => Installation.Verify(tree.Dest, new Reports(), CancellationToken.None));

        var installed = Installation.Child(tree.Dest, "vfs/PS3_GAME/USRDIR/map/synthetic.asset");
        var original = File.ReadAllBytes(installed);
        var mutated = (byte[])original.Clone();
        // This changes one byte in place and keeps the length, so only rehashing can catch it.
        mutated[24] ^= 0x77;
        File.WriteAllBytes(installed, mutated);
        await Assert.ThrowsAnyAsync<IOException>(() => Installation.Verify(tree.Dest, null!, CancellationToken.None, true, true));
        File.WriteAllBytes(installed, original);

        // A file absent from the manifest must fail verification and be named in the message.
        File.WriteAllText(Installation.Child(tree.Dest, "vfs/PS3_GAME/USRDIR/map/unexpected.bin"), "x");
        var error = await Assert.ThrowsAnyAsync<IOException>(() => Installation.Verify(tree.Dest, null!, CancellationToken.None, true, true));
        Assert.Contains("unexpected.bin", error.Message);
    }

    [Fact]
    public void Inspect_reads_the_game_folder_its_files_and_param_sfo()
    {
        using var tree = new GameTree();
        var root = Installation.GameRoot(Path.GetDirectoryName(tree.Source)!);
        Assert.Equal(tree.Source, root);
        var files = Installation.Inventory(root);
        Assert.Equal(4, files.Count);
        // 3 MiB + 1 MiB of data, the PARAM.SFO, and the 32-byte EBOOT.BIN text.
        Assert.Equal(4 * 1024 * 1024 + files.Single(file => file.Relative == "PARAM.SFO").Length + 32, files.Sum(file => file.Length));
        var sfo = Installation.Sfo(Path.Combine(root, "PARAM.SFO"));
        Assert.Equal(("BLUS30443", "01.00"), (sfo["TITLE_ID"], sfo["APP_VER"]));

        Assert.ThrowsAny<IOException>(() => Installation.GameRoot(Path.Combine(tree.Root, "missing")));
        var shortSfo = Path.Combine(tree.Root, "bad.sfo");
        // 20 bytes is only a header with no entries and no tables, which must be refused.
        File.WriteAllBytes(shortSfo, new byte[20]);
        Assert.ThrowsAny<IOException>(() => Installation.Sfo(shortSfo));
    }

    [Fact]
    public void GameRoot_refuses_another_edition()
    {
        using var tree = new GameTree();
        File.WriteAllBytes(Path.Combine(tree.Source, "PARAM.SFO"), GameTree.Sfo(("TITLE_ID", "BLUS30443"), ("APP_VER", "01.04")));
        // The same title at another APP_VER is refused, and the version is named in the message.
        Assert.Contains("01.04", Assert.ThrowsAny<IOException>(() => Installation.GameRoot(tree.Source)).Message);
    }
}
