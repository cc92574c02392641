using System.Diagnostics;
using ObreVia.Platform;
using Xunit;

namespace ObreVia.Tests.Shell;

public sealed class SingleInstanceTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("obrevia-instance-").FullName;
    private readonly List<Process> _started = [];

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.Dispose();
        }
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task ASecondStartHandsItsRequestToTheRunningCopy()
    {
        // A private session bus and a virtual display; without them there is nothing to run this on.
        if (Start("dbus-daemon", null, "--session", "--nofork", "--print-address") is not { } daemon
            || daemon.StandardOutput.ReadLine() is not { Length: > 0 } address
            || !File.Exists("/usr/bin/xvfb-run"))
            return;
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address);
        await Bus.ConnectAsync();

        // The running copy: the app as a user starts it.
        var first = Start("xvfb-run", address, "-a", "dotnet", typeof(App).Assembly.Location)!;
        // It holds the name from the start, and is up once its first start has written the preferences.
        string preferences = Path.Combine(_home, "config", "ObreVia", "preferences.json");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!(await SingleInstance.IsRunningAsync() && File.Exists(preferences)) && DateTime.UtcNow < deadline)
            await Task.Delay(200);
        Assert.True(await SingleInstance.IsRunningAsync());

        // A second start asks it to quit: the request only works if it reaches the running copy.
        var second = Start("dotnet", address, typeof(App).Assembly.Location, "--quit")!;
        await second.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await first.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal((0, 0), (second.ExitCode, first.ExitCode));
        Assert.False(await SingleInstance.IsRunningAsync());
    }

    private Process? Start(string program, string? bus, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        if (bus is not null) start.Environment["DBUS_SESSION_BUS_ADDRESS"] = bus;
        // The copies keep their settings and logs here, not in the user's folders.
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(_home, "config");
        start.Environment["XDG_CACHE_HOME"] = Path.Combine(_home, "cache");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_home, "data");
        try
        {
            var process = Process.Start(start)!;
            _started.Add(process);
            return process;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
