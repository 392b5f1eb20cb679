using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace DemonsSouls.Launcher.Tests;

public class SessionHelperTests
{
    [Fact]
    public async Task NativeStart_runs_exactly_the_described_process_and_refuses_a_missing_one()
    {
        using var tree = new GameTree();
        var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, WorkingDirectory = tree.Root };
        foreach (var argument in new[] { "-c", "exit $DES_EXIT_CODE" }) info.ArgumentList.Add(argument);
        // The shell exits with this variable's value, so exit code 3 shows the environment reached
        // the child.
        info.Environment["DES_EXIT_CODE"] = "3";
        using var process = NativeStart.Start(info, tree.Root, "session");
        await process.WaitForExitAsync();
        Assert.Equal(3, process.ExitCode);
        // ThrowsAny also accepts any IOException subtype.
        Assert.ThrowsAny<IOException>(() => NativeStart.Start(new ProcessStartInfo(Path.Combine(tree.Root, "missing.exe")) { UseShellExecute = false }, tree.Root, "session"));
    }

    [Fact]
    public async Task HandleAudit_serializes_a_running_and_an_exited_process()
    {
        using var tree = new GameTree();
        var manifest = Path.Combine(tree.Root, "installation.json");
        File.WriteAllText(manifest, "{}");
        // Sleeping five seconds keeps the process alive for the first snapshot.
        using var process = Process.Start(new ProcessStartInfo("/bin/sleep", "5") { UseShellExecute = false })!;
        // Parsing the serialized JSON checks the property names as written.
        using (var running = JsonDocument.Parse(JsonSerializer.Serialize(HandleAudit.Snapshot(process, manifest))))
        {
            Assert.Equal(process.Id, running.RootElement.GetProperty("Pid").GetInt32());
            Assert.False(running.RootElement.GetProperty("Exited").GetBoolean());
            Assert.True(running.RootElement.GetProperty("ManifestExists").GetBoolean());
        }
        process.Kill();
        // Waiting after Kill lets the second snapshot see the process as exited.
        await process.WaitForExitAsync();
        using var exited = JsonDocument.Parse(JsonSerializer.Serialize(HandleAudit.Snapshot(process, manifest)));
        Assert.True(exited.RootElement.GetProperty("Exited").GetBoolean());
    }
}
