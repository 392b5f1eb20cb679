using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using DemonsSouls.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DemonsSouls.Launcher.Tests;

/// <summary>
/// A synthetic game tree in a temporary folder, as SelfTest builds it: PS3_GAME with a valid
/// PARAM.SFO for BLUS30443 01.00, a USRDIR with a few files of some MiB, the 64-byte big-endian
/// PowerPC64 ELF header and a 2048-byte runtime. Disposing it removes the folder.
/// </summary>
public sealed class GameTree : IDisposable
{
    /// <summary>Every file the tests or the launcher write (its data, locks and temp files) stays under one folder, removed at exit.</summary>
    [ModuleInitializer]
    internal static void IsolateTestData()
    {
        // This runs before any test. The root is taken from the real temp folder before TMPDIR is
        // redirected below.
        var root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("DEMONS_SOULS_LAUNCHER_HOME", Path.Combine(root, "home"));
        // On Unix, Path.GetTempPath follows TMPDIR, so later temp paths, GameTree included, land
        // under this root.
        Environment.SetEnvironmentVariable("TMPDIR", root);
        Environment.SetEnvironmentVariable("HOME", root);
        // Only IOException is ignored at exit. Files still open may keep the folder from being
        // removed.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }

    public GameTree()
    {
        // This is under the isolated root set by IsolateTestData wherever Path.GetTempPath honours
        // TMPDIR.
        Root = Path.Combine(Path.GetTempPath(), "tree-" + Guid.NewGuid().ToString("N"));
        Source = Path.Combine(Root, "source", "PS3_GAME");
        Dest = Path.Combine(Root, "installed");
        Elf = Path.Combine(Root, "test.elf");
        Runtime = Path.Combine(Root, "test.exe");
        Directory.CreateDirectory(Path.Combine(Source, "USRDIR", "map"));
        Directory.CreateDirectory(Path.Combine(Source, "USRDIR", "chr"));
        // An empty folder leaves no file behind, so it tests that the manifest records directories
        // too.
        Directory.CreateDirectory(Path.Combine(Source, "USRDIR", "empty"));
        File.WriteAllBytes(Path.Combine(Source, "PARAM.SFO"), Sfo(("TITLE_ID", "BLUS30443"), ("APP_VER", "01.00"), ("VERSION", "01.00")));
        // This text is 32 bytes, which the inventory size check relies on.
        File.WriteAllText(Path.Combine(Source, "USRDIR", "EBOOT.BIN"), "synthetic, not a game executable");
        var asset = new byte[3 * 1024 * 1024];
        // The fixed seed makes the asset identical on every run.
        new Random(7).NextBytes(asset);
        File.WriteAllBytes(Asset, asset);
        // model.bin is the first 1 MiB of the 3 MiB asset, so the USRDIR data totals exactly 4
        // MiB.
        File.WriteAllBytes(Path.Combine(Source, "USRDIR", "chr", "model.bin"), asset[..(1024 * 1024)]);
        var elf = new byte[64];
        // Byte 4 = 2 marks a 64-bit ELF and byte 5 = 2 marks big-endian, per the ELF header
        // layout.
        new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F', 2, 2 }.CopyTo(elf, 0);
        // In big-endian order, bytes 17 and 19 are the low bytes of the type and machine fields.
        elf[17] = 2;
        elf[19] = 21;
        File.WriteAllBytes(Elf, elf);
        File.WriteAllBytes(Runtime, new byte[2048]);
    }

    public string Root { get; }
    public string Source { get; }
    public string Dest { get; }
    public string Elf { get; }
    public string Runtime { get; }
    public string Asset => Path.Combine(Source, "USRDIR", "map", "synthetic.asset");
    public string Profile => Path.Combine(Root, "profile");

    public Task Import(IProgress<Transfer>? progress = null, CancellationToken ct = default) => Installation.Import(Source, Dest, Elf, Runtime, progress, ct);

    /// <summary>A copy of the imported installation whose manifest is not synthetic, as an existing install.</summary>
    public string CopyAsExisting()
    {
        var existing = Path.Combine(Root, "existing");
        // Only vfs and runtime files are copied. installation.json is written anew below with
        // Synthetic cleared.
        foreach (var file in Installation.Inventory(Dest).Where(file => file.Relative.StartsWith("vfs") || file.Relative.StartsWith("runtime")))
        {
            var target = Path.Combine(existing, file.Relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file.AbsolutePath, target);
        }
        // Empty directories hold no files for Inventory to return, so they are recreated from the
        // manifest.
        foreach (var directory in Installation.Load(Dest).Directories) Directory.CreateDirectory(Path.Combine(existing, directory));
        var manifest = Installation.Load(Dest);
        manifest.Synthetic = false;
        Installation.Save(Path.Combine(existing, "installation.json"), manifest);
        return existing;
    }

    public static byte[] Sfo(params (string Key, string Value)[] entries)
    {
        var keys = Encoding.UTF8.GetBytes(string.Concat(entries.Select(e => e.Key + '\0')));
        var values = Encoding.UTF8.GetBytes(string.Concat(entries.Select(e => e.Value + '\0')));
        // The header is 20 bytes and each entry 16. For three entries the key table starts at 20 +
        // 3 * 16 = 68.
        var keyTable = 20 + entries.Length * 16;
        var sfo = new byte[keyTable + keys.Length + values.Length];
        // Byte 0 stays zero, so the file opens with a zero byte followed by "PSF".
        sfo[1] = (byte)'P'; sfo[2] = (byte)'S'; sfo[3] = (byte)'F';
        BinaryPrimitives.WriteUInt32LittleEndian(sfo.AsSpan(8), (uint)keyTable);
        BinaryPrimitives.WriteUInt32LittleEndian(sfo.AsSpan(12), (uint)(keyTable + keys.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(sfo.AsSpan(16), (uint)entries.Length);
        int keyOffset = 0, valueOffset = 0;
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = sfo.AsSpan(20 + i * 16);
            // Value lengths count the terminating zero: "BLUS30443" takes 10 bytes.
            var length = (uint)Encoding.UTF8.GetByteCount(entries[i].Value) + 1;
            BinaryPrimitives.WriteUInt16LittleEndian(entry, (ushort)keyOffset);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[2..], 0x0204);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], length);
            // The same length is written to both length fields, so no value has padding.
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], length);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)valueOffset);
            keyOffset += Encoding.UTF8.GetByteCount(entries[i].Key) + 1;
            valueOffset += (int)length;
        }
        keys.CopyTo(sfo, keyTable);
        values.CopyTo(sfo, keyTable + keys.Length);
        return sfo;
    }

    public void Dispose()
    {
        // Cleanup failure is ignored so it cannot hide the test's own result.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Reports straight to the callback on the reporting thread.</summary>
public sealed class Reports(Action<Transfer>? onReport = null) : IProgress<Transfer>
{
    public List<Transfer> Seen { get; } = new();
    /// <summary>
    /// The lock guards Seen against reports arriving from several threads. The callback runs
    /// outside it, on the reporting thread.
    /// </summary>
    public void Report(Transfer value) { lock (Seen) Seen.Add(value); onReport?.Invoke(value); }
}
