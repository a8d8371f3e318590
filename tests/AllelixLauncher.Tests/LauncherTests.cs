/*
 * Each test gets its own pack folder holding the launcher's build output, the otclient_gl.exe from
 * stubs and a valid data.zip, plus its own APPDATA folder; both are deleted in Dispose. Because
 * xUnit creates a new class instance for every test, no state is shared between tests. Each test
 * then changes the pack, runs the launcher once and checks the exit code, standard error, the log,
 * init.lua and started.txt.
 */
using System.Diagnostics;
using Xunit;

// Runs the built launcher under mono in a fresh pack folder beside the stand-in client, APPDATA in a temporary folder.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Goes five levels up from the test output directory to reach the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly string pack = Directory.CreateTempSubdirectory("allelix-pack").FullName;
    readonly string appData = Directory.CreateTempSubdirectory("allelix-appdata").FullName;

    string InPack(string name) => Path.Combine(pack, name);

    public LauncherTests()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "src/tools/allelix-launcher/bin/Debug/net48")))
            File.Copy(file, InPack(Path.GetFileName(file)));
        File.Copy(Path.Combine(Root, "stubs/otclient_gl.exe"), InPack("otclient_gl.exe"));
        // The default archive is valid, so each test case changes only one condition.
        WriteArchive(1024, header: true);
    }

    public void Dispose()
    {
        Directory.Delete(pack, true);
        Directory.Delete(appData, true);
    }

    void WriteArchive(int size, bool header)
    {
        var bytes = new byte[size];
        // These are the zip local-file-header signature bytes; the rest of the file stays zero.
        if (header) new byte[] { 0x50, 0x4b, 0x03, 0x04 }.CopyTo(bytes, 0);
        File.WriteAllBytes(InPack("data.zip"), bytes);
    }

    (int Code, string Error) Run()
    {
        var start = new ProcessStartInfo("mono", InPack("AllelixLauncher.exe")) { RedirectStandardError = true };
        // With APPDATA redirected, the OTClientV8/Allelix profile the launcher touches is inside
        // the temporary folder.
        start.Environment["APPDATA"] = appData;
        using var process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd(); // ends once the started client has ended too
        // Standard error is read to the end before waiting, so a full pipe cannot block the child
        // process.
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Fact]
    public void CompletePackMovesLooseInitAsideAndStartsClient()
    {
        string profile = Directory.CreateDirectory(Path.Combine(appData, "OTClientV8", "Allelix")).FullName;
        // Each init.lua holds its own folder's path, so each backup can be matched to the folder
        // it came from.
        foreach (var folder in new[] { pack, profile })
            File.WriteAllText(Path.Combine(folder, "init.lua"), folder);

        Assert.Equal(0, Run().Code);
        foreach (var folder in new[] { pack, profile })
        {
            Assert.False(File.Exists(Path.Combine(folder, "init.lua")));
            Assert.Equal(folder, File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "init.lua.before-data-zip-*.bak"))));
        }
        Assert.Equal(pack, File.ReadAllText(InPack("started.txt")).Trim());
    }

    [Theory]
    [InlineData(false, 1024, true, "Brak otclient_gl.exe")]
    [InlineData(true, -1, true, "Brak poprawnego data.zip")]
    [InlineData(true, 1023, true, "Brak poprawnego data.zip")]
    [InlineData(true, 1024, false, "Brak poprawnego data.zip")]
    public void IncompletePackIsRefused(bool client, int archiveSize, bool header, string message)
    {
        if (!client) File.Delete(InPack("otclient_gl.exe"));
        if (archiveSize < 0) File.Delete(InPack("data.zip"));
        else WriteArchive(archiveSize, header);
        // init.lua must still be there afterwards, which shows that a refused pack is left
        // unchanged.
        File.WriteAllText(InPack("init.lua"), "");

        var (code, error) = Run();
        Assert.Equal(1, code);
        Assert.StartsWith(message, error);
        Assert.Contains("ERROR " + message, File.ReadAllText(InPack("Allelix-launcher.log")));
        Assert.True(File.Exists(InPack("init.lua")));
        Assert.False(File.Exists(InPack("started.txt")));
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void ClientThatCannotStartIsReported()
    {
        // Without the execute bit, the client cannot be started.
        File.SetUnixFileMode(InPack("otclient_gl.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var (code, error) = Run();
        Assert.Equal(1, code);
        Assert.StartsWith("Nie mozna przygotowac klienta:", error);
        Assert.False(File.Exists(InPack("started.txt")));
    }
}
