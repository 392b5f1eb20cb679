using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class IsoFlowTests
{
    [Fact]
    public async Task Prepare_refuses_a_missing_image_and_one_that_cannot_be_mounted_here()
    {
        using var tree = new GameTree();
        Assert.Contains("não existe", (await Assert.ThrowsAnyAsync<IOException>(() => IsoFlow.Prepare(Path.Combine(tree.Root, "missing.iso")))).Message);
        var image = Path.Combine(tree.Root, "fake.iso");
        // 2048 zero bytes exist as a file but cannot be mounted; the error must mention
        // PowerShell.
        File.WriteAllBytes(image, new byte[2048]);
        Assert.Contains("PowerShell", (await Assert.ThrowsAnyAsync<IOException>(() => IsoFlow.Prepare(image, CancellationToken.None))).Message);
        // A failed prepare must leave the image byte for byte as it was.
        Assert.Equal(new byte[2048], File.ReadAllBytes(image));
    }

    [Fact]
    public void Ladders_find_only_eboot_elf_and_accept_only_approved_identities()
    {
        using var tree = new GameTree();
        var game = Path.Combine(tree.Root, "iso", "PS3_GAME");
        Directory.CreateDirectory(Path.Combine(game, "USRDIR"));
        File.WriteAllBytes(Path.Combine(tree.Root, "iso", "EBOOT.BIN"), new byte[] { 1, 2, 3 });
        File.WriteAllText(Path.Combine(tree.Root, "iso", "decoy.elf"), "not an elf");
        File.Copy(tree.Elf, Path.Combine(game, "USRDIR", "decoy.elf"));
        // EBOOT.BIN and decoy.elf are never picked, not even the decoy that carries a valid ELF
        // header.
        Assert.Null(IsoFlow.FindEbootElf(game, "", "", useExisting: true));
        var elf = Path.Combine(game, "USRDIR", "EBOOT.ELF");
        File.Copy(tree.Elf, elf);
        // Only a file named EBOOT.ELF under USRDIR is found when useExisting is set.
        Assert.Equal(elf, IsoFlow.FindEbootElf(game, tree.Dest, "", useExisting: true));
        Assert.Null(IsoFlow.FindEbootElf(game, tree.Dest, tree.Elf));
        // An explicitly given ELF path comes first among the candidates.
        Assert.Equal(tree.Elf, IsoFlow.EbootElfCandidates(game, tree.Dest, tree.Elf)[0]);

        Directory.CreateDirectory(Path.Combine(tree.Dest, "runtime"));
        File.Copy(tree.Runtime, Path.Combine(tree.Dest, "runtime", "des_boot.exe"));
        // The 2048-byte zero runtime is listed as a candidate below, but it is not an approved
        // identity.
        Assert.Null(IsoFlow.FindApprovedRuntime(tree.Dest, tree.Runtime));
        Assert.Contains(Path.Combine(tree.Dest, "runtime", "des_boot.exe"), IsoFlow.RuntimeCandidates(tree.Dest, null));
    }

    [Fact]
    public void Describe_names_the_edition_and_version()
    {
        using var tree = new GameTree();
        var description = IsoFlow.Describe(tree.Source, 8_869_122_560);
        Assert.Contains("BLUS30443", description);
        Assert.Contains("01.00", description);
    }

    [Fact]
    public async Task Tool_detection_probe_decrypt_and_validation_keep_their_gates()
    {
        using var tree = new GameTree();
        // /usr/bin/whoami exists and prints output, so this test needs a Unix host.
        const string whoami = "/usr/bin/whoami";
        Assert.Equal(whoami, IsoFlow.FindScetool(whoami).Path);
        Assert.Null(IsoFlow.FindScetool(Path.Combine(tree.Root, "missing-tool.exe")).Path);

        var (responds, output) = await IsoFlow.ProbeToolRespondsAsync(whoami, CancellationToken.None);
        Assert.True(responds && output.Length > 0);
        Assert.False((await IsoFlow.ProbeToolRespondsAsync(Path.Combine(tree.Root, "missing-tool.exe"), CancellationToken.None)).Responds);

        var bin = Path.Combine(tree.Source, "USRDIR", "EBOOT.BIN");
        var before = File.ReadAllBytes(bin);
        // A tool that does not decrypt must fail on its result, naming the exit code, and leave
        // EBOOT.BIN untouched.
        var failure = await Assert.ThrowsAnyAsync<IOException>(() => IsoFlow.ScetoolDecryptAsync(whoami, tree.Source, Path.Combine(tree.Root, "work"), CancellationToken.None));
        Assert.Contains("código", failure.Message);
        Assert.Equal(before, File.ReadAllBytes(bin));

        var garbage = Path.Combine(tree.Root, "garbage.elf");
        File.WriteAllBytes(garbage, new byte[4096]);
        // A zero-filled file fails the SHA-256 identity check and is kept rather than deleted.
        Assert.Contains("SHA-256", Assert.ThrowsAny<IOException>(() => IsoFlow.ValidateDecryptedEboot(garbage, before.Length)).Message);
        Assert.True(File.Exists(garbage));
        Assert.ThrowsAny<IOException>(() => IsoFlow.ValidateDecryptedEboot(Path.Combine(tree.Root, "missing.elf"), 512));
    }
}
