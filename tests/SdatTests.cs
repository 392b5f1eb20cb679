using System.Security.Cryptography;
using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class SdatTests
{
    [Fact]
    public void Fixture_pair_verifies_and_changed_short_compressed_or_foreign_files_are_refused()
    {
        using var tree = new GameTree();
        var (encrypted, decrypted) = VfsPolicyTest.Fixture(3);
        var sdat = Path.Combine(tree.Root, "fixture.sdat");
        var plain = sdat + ".dec";
        File.WriteAllBytes(sdat, encrypted);
        File.WriteAllBytes(plain, decrypted);
        // The encrypted payload must differ from the plaintext, so verification really decrypts.
        Assert.False(encrypted.AsSpan(0x100 + 3 * 0x10, 64).SequenceEqual(decrypted.AsSpan(0, 64)));
        // On success, VerifySdat returns the plaintext's SHA-256 as uppercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(decrypted)), VfsPolicy.VerifySdat(sdat, plain, CancellationToken.None));

        var changed = (byte[])decrypted.Clone();
        changed[1500] ^= 1;
        // A one-bit change and a one-byte truncation are both refused, with the .dec path named.
        foreach (var wrong in new[] { changed, decrypted[..^1] })
        {
            File.WriteAllBytes(plain, wrong);
            Assert.Contains(plain, Assert.ThrowsAny<IOException>(() => VfsPolicy.VerifySdat(sdat, plain, CancellationToken.None)).Message);
        }
        File.WriteAllBytes(plain, decrypted);

        // Bit flips in the encrypted file make it foreign to the plaintext, and the message names
        // the .sdat path.
        foreach (var (offset, bit) in new[] { (0x83, 0x01), (0x00, 0x20) })
        {
            var foreign = (byte[])encrypted.Clone();
            foreign[offset] ^= (byte)bit;
            File.WriteAllBytes(sdat, foreign);
            Assert.Contains(sdat, Assert.ThrowsAny<IOException>(() => VfsPolicy.VerifySdat(sdat, plain, CancellationToken.None)).Message);
        }
    }

    [Fact]
    public async Task Runtime_made_plaintext_in_an_existing_profile_is_proven_against_its_sdat()
    {
        using var tree = new GameTree();
        var (encrypted, decrypted) = VfsPolicyTest.Fixture(2);
        File.WriteAllBytes(Path.Combine(tree.Source, "USRDIR", "chr", "fixture.sdat"), encrypted);
        await tree.Import();
        var existing = tree.CopyAsExisting();
        await Installation.PrepareExistingRuntimeProfile(existing, tree.Profile);
        var plain = Path.Combine(tree.Profile, "vfs", "PS3_GAME", "USRDIR", "chr", "fixture.sdat.dec");
        // The runtime writes the .dec next to its .sdat in the profile mirror, where it must be
        // proven, not refused.
        File.WriteAllBytes(plain, decrypted);
        Installation.VerifyPreparedExistingRuntimeVfs(existing, tree.Profile);

        // A changed plaintext must be refused with a message naming SDAT.
        decrypted[0] ^= 1;
        File.WriteAllBytes(plain, decrypted);
        Assert.Contains("SDAT", Assert.ThrowsAny<IOException>(() => Installation.VerifyPreparedExistingRuntimeVfs(existing, tree.Profile)).Message);
    }
}
