/*
 * Each test builds a throwaway install root, starts the built Stub there as a child process, and
 * then checks both its exit code and the files left behind. The constructor copies the Stub's
 * build output into the root. The test body then lays out Host executables with their control
 * files (exitcode.txt, update.txt), the version pointers current.txt and previous.txt,
 * state/failures.txt and update.cfg. Run points XDG_DATA_HOME into the root and waits for the
 * Stub. Assertions read the args.txt lines each Host launch leaves in its folder, plus the Stub's
 * log, pointers and failure count, before Dispose deletes the whole root.
 */
using System.Diagnostics;
using Xunit;

namespace SynoZo.Stub.Tests;

/// <summary>
/// Each test lays a temporary root as an install looks (a copy of the built Stub, versions/ with the
/// stand-in Host from stubs/) and starts the Stub there as a real process.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class StubTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("stub-").FullName;

    public StubTests()
    {
        // Copying these four files lets the Stub run as a framework-dependent app whose own folder
        // is the root, so versions/ sits beside the executable.
        foreach (var name in new[] { "SynoZo.Stub", "SynoZo.Stub.dll", "SynoZo.Stub.runtimeconfig.json", "SynoZo.Stub.deps.json" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(_root, name));
        }

        // The local application-data folder of the child process; it must exist to be used.
        Directory.CreateDirectory(Path.Combine(_root, "data"));
    }

    /// <summary>
    /// The recursive delete also removes whatever the Stub and Host created under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void LaunchesTheCurrentVersionAndReturnsItsExitCode()
    {
        var app = Host("versions/1.0", exitCode: 7);
        Write("versions/current.txt", "1.0");
        Write("update.cfg", "base=http://localhost/u/\napi=http://localhost/api/\n");

        Assert.Equal(7, Run());
        Assert.Equal($"--app {app} --version 1.0 --root {_root} --manifest http://localhost/u/manifest.json --api http://localhost/api\n",
            Read("versions/1.0/args.txt"));
    }

    [Theory]
    [InlineData("# note\n\napi=http://localhost/api/\nhttp://localhost/m.json\n", "http://localhost/m.json", "http://localhost/api")]
    [InlineData(null, "", "")]
    public void UpdateCfgSkipsBlankCommentAndApiLinesForTheManifest(string? cfg, string manifest, string api)
    {
        Host("versions/1.0");
        Write("versions/current.txt", "1.0");
        if (cfg is not null)
        {
            Write("update.cfg", cfg);
        }

        Assert.Equal(0, Run());
        Assert.EndsWith($"--manifest {manifest} --api {api}\n", Read("versions/1.0/args.txt"));
        Assert.Equal(cfg is null, Read("logs/stub.log").Contains("（未配置）"));
    }

    /// <summary>
    /// An empty current.txt, or a current version whose folder has no Host (2.0 here), falls back
    /// to the version named in previous.txt.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("2.0")]
    public void EmptyOrIncompleteCurrentFallsBackToPrevious(string current)
    {
        Host("versions/1.0");
        Directory.CreateDirectory(Path.Combine(_root, "versions", "2.0"));
        Write("versions/current.txt", current);
        Write("versions/previous.txt", "1.0");

        Assert.Equal(0, Run());
        Assert.Contains("--version 1.0 ", Read("versions/1.0/args.txt"));
    }

    /// <summary>
    /// Version 9.9 has no folder and there is no previous.txt, so the Stub exits with 2. Once app/
    /// holds a Host, that Host runs with the version reported as dev.
    /// </summary>
    [Fact]
    public void WithoutUsablePointerTheDevelopmentLayoutRunsElseExit2()
    {
        Write("versions/current.txt", "9.9");
        Assert.Equal(2, Run());

        var app = Host("app");
        Assert.Equal(0, Run());
        Assert.StartsWith($"--app {app} --version dev ", Read("app/args.txt"));
    }

    [Fact]
    public void RelaunchRunsTheVersionTheHostSwitchedTo()
    {
        // Exit code 100 together with update.txt asks for a relaunch, and the relaunch runs 2.0.
        // Each Host therefore runs exactly once, and 2.0's exit code 5 is what the Stub returns.
        Host("versions/1.0", exitCode: 100, update: "2.0");
        Host("versions/2.0", exitCode: 5);
        Write("versions/current.txt", "1.0");

        Assert.Equal(5, Run());
        Assert.Single(Lines("versions/1.0/args.txt"));
        Assert.Single(Lines("versions/2.0/args.txt"));
    }

    [Fact]
    public void ThreeRelaunchesAreAllowedThenTheStubStopsWithoutCounting()
    {
        Host("versions/1.0", exitCode: 100);
        Write("versions/current.txt", "1.0");
        Write("state/failures.txt", "2");

        Assert.Equal(0, Run());
        // The four launches are the first one plus three relaunches. The count stays at 2 because
        // exit code 100 is never counted as a crash.
        Assert.Equal(4, Lines("versions/1.0/args.txt").Length);
        Assert.Equal("2", Read("state/failures.txt"));
    }

    [Fact]
    public void CrashCountsUpAndCleanExitClearsIt()
    {
        var app = Host("versions/1.0", exitCode: 3);
        Write("versions/current.txt", "1.0");

        Assert.Equal(3, Run());
        // Two runs that each exit with 3 raise the count from nothing to 2.
        Assert.Equal(3, Run());
        Assert.Equal("2", Read("state/failures.txt"));

        // Without exitcode.txt the Host exits with 0, and that clean exit deletes failures.txt.
        File.Delete(Path.Combine(app, "exitcode.txt"));
        Assert.Equal(0, Run());
        Assert.False(File.Exists(Path.Combine(_root, "state", "failures.txt")));
    }

    [Fact]
    public void ThirdCrashInARowSwapsCurrentAndPrevious()
    {
        Host("versions/1.0");
        Host("versions/2.0", exitCode: 3);
        Write("versions/current.txt", "2.0");
        Write("versions/previous.txt", "1.0");
        Write("state/failures.txt", "2");

        // A stored count of 2 plus this crash makes three in a row. That swaps the two pointers
        // and clears the count, while the crash's own exit code is still returned.
        Assert.Equal(3, Run());
        Assert.Equal("1.0", Read("versions/current.txt"));
        Assert.Equal("2.0", Read("versions/previous.txt"));
        Assert.False(File.Exists(Path.Combine(_root, "state", "failures.txt")));
    }

    [Theory]
    [InlineData(null)]  // no previous.txt
    [InlineData("2.0")] // previous is current
    [InlineData("1.0")] // previous has no Host
    public void WithoutUsablePreviousNothingIsSwappedButTheCountIsCleared(string? previous)
    {
        Host("versions/2.0", exitCode: 3);
        Write("versions/current.txt", "2.0");
        if (previous is not null)
        {
            Write("versions/previous.txt", previous);
        }

        Write("state/failures.txt", "2");

        Assert.Equal(3, Run());
        Assert.Equal("2.0", Read("versions/current.txt"));
        Assert.False(File.Exists(Path.Combine(_root, "state", "failures.txt")));
    }

    [Fact]
    public void WithoutVersionsBesideTheExeTheRootIsTheLocalDataFolder()
    {
        // With no versions/ folder beside the executable, the root moves to lorvoLix inside the
        // local data folder that Run points at root/data.
        var root = Path.Combine(_root, "data", "lorvoLix");

        Assert.Equal(2, Run());
        Assert.Contains("root=" + root, File.ReadAllText(Path.Combine(root, "logs", "stub.log")));
        Assert.True(Directory.Exists(Path.Combine(root, "state")));
    }

    [Fact]
    public void HostThatCannotStartIsFatal()
    {
        // Leaving out the execute bit makes the Host fail to start, so the Stub exits with 1 and
        // logs the marker text.
        Host("versions/1.0", runnable: false);
        Write("versions/current.txt", "1.0");

        Assert.Equal(1, Run());
        Assert.Contains("致命异常", Read("logs/stub.log"));
    }

    private int Run()
    {
        var info = new ProcessStartInfo(Path.Combine(_root, "SynoZo.Stub"));
        // On Unix, .NET resolves the local application-data folder from XDG_DATA_HOME, which keeps
        // the child process inside the temporary root.
        info.Environment["XDG_DATA_HOME"] = Path.Combine(_root, "data");
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Lays the stand-in Host in <paramref name="folder"/> with the exit code and update it is to give.</summary>
    private string Host(string folder, int? exitCode = null, string? update = null, bool runnable = true)
    {
        var dir = Path.Combine(_root, folder);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "lorvoLix.Host.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "lorvoLix.Host.exe"), exe);
        // Only the owner bits are set, so runnable false leaves the file with no execute
        // permission at all.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite
            | (runnable ? UnixFileMode.UserExecute : UnixFileMode.None));
        if (exitCode is not null)
        {
            Write(folder + "/exitcode.txt", exitCode.Value.ToString());
        }

        if (update is not null)
        {
            Write(folder + "/update.txt", update);
        }

        return dir;
    }

    private void Write(string path, string text)
    {
        var file = Path.Combine(_root, path);
        // Parent folders such as state/ or versions/ are created on demand, so tests can write any
        // path directly.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(_root, path));

    /// <summary>
    /// Dropping empty entries keeps the trailing newline of args.txt from counting as an extra
    /// launch.
    /// </summary>
    private string[] Lines(string path) => Read(path).Split('\n', StringSplitOptions.RemoveEmptyEntries);
}
