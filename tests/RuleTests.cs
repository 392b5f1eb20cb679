using System.Text.Json;
using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("../escape")]
    [InlineData("vfs/file:ads")]
    [InlineData("vfs/CON.txt")]
    public void Child_refuses_escapes_streams_and_device_names(string relative)
    {
        using var tree = new GameTree();
        Assert.ThrowsAny<IOException>(() => Installation.Child(tree.Dest, relative));
    }

    [Fact]
    public void CheckElf_accepts_the_header_and_demands_the_approved_build_outside_fixtures()
    {
        using var tree = new GameTree();
        // The fixture header passes the header check, and with both flags set it passes as well.
        Installation.CheckElf(tree.Elf, false, false);
        Installation.CheckElf(tree.Elf, true, true);
        // With only the second flag set, the header alone is not enough and the approved identity
        // is demanded.
        Assert.Contains("identidade", Assert.ThrowsAny<IOException>(() => Installation.CheckElf(tree.Elf, false, true)).Message);
        // The zero-filled runtime has no ELF header and is refused.
        Assert.ThrowsAny<IOException>(() => Installation.CheckElf(tree.Runtime, true, false));
    }

    [Fact]
    public void Preferences_refuse_a_frame_rate_other_than_60()
    {
        using var tree = new GameTree();
        var path = Path.Combine(tree.Root, "settings.json");
        File.WriteAllText(path, "{\"FrameRate\":45}");
        Assert.Throws<InvalidDataException>(() => Preferences.Read(path));
    }

    [Fact]
    public void RequireSourceImage_is_optional_but_must_name_an_existing_file()
    {
        using var tree = new GameTree();
        // Lookups return only the fallback, so arguments alone decide the result.
        string Get(string key, string? fallback) => fallback ?? "";
        // Without --source-image the result is null; other options do not count.
        Assert.Null(Program.RequireSourceImage(new[] { "--source", "x" }, Get));
        Assert.Equal(tree.Elf, Program.RequireSourceImage(new[] { "--source-image", tree.Elf }, Get));
        Assert.Contains("--source-image", Assert.Throws<FileNotFoundException>(() => Program.RequireSourceImage(new[] { "--source-image", tree.Elf + "-ausente" }, Get)).Message);
        // The flag with no value after it is an argument error, not a missing file.
        Assert.Throws<ArgumentException>(() => Program.RequireSourceImage(new[] { "--source-image" }, Get));
    }

    [Fact]
    public async Task OperationTrace_logs_phases_activities_failures_and_separate_counters()
    {
        using var tree = new GameTree();
        var data = Path.Combine(tree.Root, "data.bin");
        File.WriteAllBytes(data, new byte[] { 1, 2, 3 });
        string log;
        using (var trace = OperationTrace.Start("teste"))
        {
            log = trace.LogPath;
            using (trace.Activate())
            {
                // The file count 2 and the byte count 17 must appear in phase_finished.
                using (var phase = OperationTrace.Measure("fase", 2, 17)) phase!.Complete();
                for (var i = 0; i < 3; i++)
                    using (OperationTrace.MeasureActivity("auxiliar")) OperationTrace.ReadAuxiliaryBytes(data);
                // Hashing the 3-byte file counts 3 bytes both as content read and as content
                // hashed.
                await Installation.Hash(data, CancellationToken.None);
            }
            Assert.Equal((3L, 3L, 9L), (trace.ContentBytesRead, trace.ContentBytesHashed, trace.AuxiliaryBytesRead));
            trace.Complete();
        }
        // With no active trace, Measure returns null instead of a phase.
        Assert.Null(OperationTrace.Measure("sem rastreamento", 1));
        var lines = File.ReadAllLines(log);
        Assert.Contains(lines, line => line.Contains("\"phase_started\""));
        Assert.Contains(lines, line => line.Contains("\"phase_finished\"") && line.Contains("\"files\":2") && line.Contains("\"bytes\":17"));
        // The finishing record must be the last line of the log.
        Assert.Contains("\"operation_finished\"", lines[^1]);
        using (var activity = JsonDocument.Parse(lines.Single(line => line.Contains("\"activity\":\"auxiliar\""))))
            Assert.Equal((3, 9), (activity.RootElement.GetProperty("calls").GetInt32(), activity.RootElement.GetProperty("auxiliaryBytesRead").GetInt32()));

        using (var failed = OperationTrace.Start("falha"))
        {
            log = failed.LogPath;
            // Fail writes the exception message as the error of the final record.
            failed.Fail(new IOException("falha sintética"));
        }
        using var last = JsonDocument.Parse(File.ReadLines(log).Last());
        Assert.Equal("falha sintética", last.RootElement.GetProperty("error").GetString());
    }
}
