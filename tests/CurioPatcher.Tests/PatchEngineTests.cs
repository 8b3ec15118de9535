/*
 * Runs PatchEngine end to end against a local PatchServer and an empty temp install folder, then
 * checks the installed files, the engine's Status and flags, the requests the server saw and the
 * version TargetCache.xml records. Each test publishes a version of three seeded random files, or
 * nothing, and then patches through the Patch helper. Every test gets its own server and install
 * folder, and Dispose deletes both.
 */
using Xunit;

namespace CurioPatcher.Tests;

public sealed class PatchEngineTests : IDisposable
{
    private readonly PatchServer _server = new();
    private readonly string _install = Directory.CreateTempSubdirectory().FullName;
    private readonly Dictionary<string, byte[]> _files = new()
    {
        ["Curio.exe"] = Data(1, 200_000),
        ["Curio_Data/level0"] = Data(2, 3_000),
        ["Curio_Data/Managed/Game.dll"] = Data(3, 70_000),
    };

    /// <summary>
    /// A fixed seed gives the same bytes on every call, so Data(2, 3_000) here can be compared byte
    /// for byte with the file the engine installs.
    /// </summary>
    private static byte[] Data(int seed, int length)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private string Installed(string path) => Path.Combine(_install, path);

    // As MainWindow.RunTasks drives it.
    private PatchEngine Patch(bool force = false)
    {
        // The handler is attached before Initialize and Start, so it is in place wherever the
        // engine signals completion; the wait is bounded at 60 seconds so a hung patch fails
        // instead of blocking.
        var engine = new PatchEngine(_server.BaseUri, "live", _install, force);
        using var done = new ManualResetEventSlim();
        engine.PatchComplete += (_, _) => done.Set();
        engine.Initialize();
        engine.Start();
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the patch did not complete");
        return engine;
    }

    /// <summary>
    /// Covers each packing the server produces: null leaves out the compression attribute for the
    /// lzma default, gzip serves .gz files, and vww serves encrypted .dat files.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("gzip")]
    [InlineData("vww")]
    public void PatchBringsTheInstallToTheManifest(string? compression)
    {
        _server.Publish("1.0", compression, _files);
        // A stale Curio.exe must be replaced, while extra.txt and OldData/Sub are not in the
        // manifest and must be removed.
        File.WriteAllText(Installed("Curio.exe"), "stale");
        File.WriteAllText(Installed("extra.txt"), "extra");
        Directory.CreateDirectory(Installed("OldData/Sub"));
        // The log file, the gui folder and the timestamp-named folder are left in place by the
        // patch, as the asserts below check.
        File.WriteAllText(Installed("output_log.txt"), "log");
        Directory.CreateDirectory(Installed("gui"));
        Directory.CreateDirectory(Installed("2024-01-01_120000"));

        var engine = Patch();

        Assert.True(engine.Succeeded);
        Assert.Equal("Software is up to date", engine.Status);
        foreach (var (path, bytes) in _files)
            Assert.Equal(bytes, File.ReadAllBytes(Installed(path)));
        Assert.False(File.Exists(Installed("extra.txt")));
        Assert.False(Directory.Exists(Installed("OldData")));
        Assert.True(File.Exists(Installed("output_log.txt")));
        Assert.True(Directory.Exists(Installed("gui")));
        Assert.True(Directory.Exists(Installed("2024-01-01_120000")));
        Assert.Equal("1.0", new TargetCache(Installed("TargetCache.xml")).CurrentVersion);
    }

    [Fact]
    public void CacheSkipsAnUpToDateInstallAndForceFetchesAChangedFile()
    {
        _server.Publish("1.0", "gzip", _files);
        Patch();
        // Clearing the queue means only the second run's requests are counted.
        _server.Requests.Clear();

        var again = Patch();
        Assert.False(again.PatchNeeded);
        Assert.True(again.Succeeded);
        Assert.Equal(new[] { "live/Manifest.xml" }, _server.Requests);

        // The changed level0 is written after the cache has recorded 1.0; with force the engine
        // fetches only that file, at patch/1.0/Curio_Data/level0.gz.
        File.WriteAllText(Installed("Curio_Data/level0"), "changed");
        _server.Requests.Clear();
        var forced = Patch(force: true);
        Assert.True(forced.Succeeded);
        Assert.Equal(new[] { "live/Manifest.xml", "patch/1.0/Curio_Data/level0.gz" }, _server.Requests);
        Assert.Equal(_files["Curio_Data/level0"], File.ReadAllBytes(Installed("Curio_Data/level0")));
    }

    [Fact]
    public void FailedDownloadKeepsTheOldVersion()
    {
        _server.Publish("1.0", "gzip", _files);
        // Deleting one packed file makes the server answer 404 for it, so one of the three
        // downloads fails.
        File.Delete(Path.Combine(_server.Root, "patch/1.0/Curio_Data/level0.gz"));

        var engine = Patch();

        Assert.False(engine.Succeeded);
        Assert.Equal("Some update downloads failed", engine.Status);
        Assert.NotEqual("1.0", new TargetCache(Installed("TargetCache.xml")).CurrentVersion);
    }

    [Fact]
    public void MissingManifestFailsThePatch()
    {
        // Nothing is published, so the manifest request gets a 404.
        var engine = Patch();
        Assert.True(engine.PatchNeeded);
        Assert.False(engine.Succeeded);
        Assert.Equal("Failed to load manifest", engine.Status);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_install, true);
    }
}
