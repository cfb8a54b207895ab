/*
 * Each test starts the stub Arduino and MotorBridge as separate dotnet processes in a fresh
 * temporary folder, then talks to them only through stdin and stdout. Every started process is
 * recorded, so Dispose can kill any still running and delete the folder. The stub must print its
 * ready line before MotorBridge starts, since COM7 only exists once that line is out.
 */
using System.Diagnostics;
using System.IO.Ports;

// MotorBridge runs as the host program runs it: arguments, JSON lines on stdout, speed lines on
// stdin; the stand-in Arduino from stubs/ serves its COM port in the test's own folder.
public class MotorBridgeTests : IDisposable
{
    const string Heartbeat = "{\"state\":\"connected\",\"message\":\"Controller bevestigt opdrachten\"}";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and COM7 link.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> started = [];

    Process Start(string program, string args)
    {
        // The working folder is the test folder, so the relative name COM7 resolves there for both
        // the stub and the bridge.
        var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, program)}.dll\" {args}")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        started.Add(p);
        return p;
    }

    static string? Line(Process p, int seconds = 10)
    {
        // A thread of its own, so a busy thread pool cannot hold a line back past the 500 ms speeds.
        var line = Task.Factory.StartNew(p.StandardOutput.ReadLine, TaskCreationOptions.LongRunning);
        Assert.True(line.Wait(TimeSpan.FromSeconds(seconds)), "no line in time");
        // Null means the process closed stdout.
        return line.Result;
    }

    static void Exits(Process p, int code)
    {
        Assert.True(p.WaitForExit(10000), "no exit in time");
        Assert.Equal(code, p.ExitCode);
    }

    Process Arduino(string identity)
    {
        // The stub prints this line only after making the COM7 link.
        var arduino = Start("Arduino", "COM7 " + identity);
        Assert.StartsWith("Arduino met DK Motor Shield klaar op COM7", Line(arduino));
        return arduino;
    }

    public void Dispose()
    {
        foreach (var p in started) { if (!p.HasExited) p.Kill(); p.Dispose(); }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DriveSendsSpeedsToTheOutputsUntilStop()
    {
        var arduino = Arduino("unit-7");
        var bridge = Start("MotorBridge", "COM7");
        Assert.Equal("{\"state\":\"connected\",\"message\":\"Arduino Uno - COM7 - DK Motor Shield\"}", Line(bridge));
        Assert.Equal("{\"identity\":\"unit-7\"}", Line(bridge));
        bridge.StandardInput.WriteLine("10,20,30,40");
        Assert.Equal("10,20,30,40", Line(arduino));
        // The test allows any number of zero lines after the bad speed line, ending at
        // 50,60,70,80.
        bridge.StandardInput.WriteLine("1,2,3,x");
        bridge.StandardInput.WriteLine("50,60,70,80");
        string? shown;
        while ((shown = Line(arduino)) != "50,60,70,80") Assert.Equal("0,0,0,0", shown);
        // Even with no new speed line, the outputs must fall back to zero within 2 seconds.
        Assert.Equal("0,0,0,0", Line(arduino, 2));
        Thread.Sleep(1000);
        bridge.StandardInput.WriteLine("5,5,5,5");
        Assert.Equal("5,5,5,5", Line(arduino));
        bridge.StandardInput.WriteLine("STOP");
        Exits(bridge, 0);
        Assert.Equal("0,0,0,0", Line(arduino));
        // After the handshake, everything the bridge printed over the run must be heartbeats, and
        // at least three of them.
        var beats = bridge.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(beats.Length >= 3, "too few heartbeats");
        Assert.All(beats, beat => Assert.Equal(Heartbeat, beat));
    }

    [Fact]
    public void ErrorsEndWithOneStatusLine()
    {
        // A name that is not COMn is refused before any port is opened.
        var bridge = Start("MotorBridge", "ttyS0");
        Assert.Equal("{\"state\":\"error\",\"message\":\"Kies een geldige COM-poort\"}", Line(bridge));
        Exits(bridge, 1);
        Arduino("unit-7");
        // The second argument is the identity the bridge expects, which differs from the stub's
        // unit-7.
        bridge = Start("MotorBridge", "COM7 other-identity");
        Assert.Equal("{\"state\":\"error\",\"message\":\"Andere controller aangesloten; kies opnieuw de verbinding\"}", Line(bridge));
        Exits(bridge, 1);
    }

    [Fact]
    public void PortsListsTheSerialPorts()
    {
        var bridge = Start("MotorBridge", "--ports");
        var names = bridge.StandardOutput.ReadToEnd();
        Exits(bridge, 0);
        // The output must match the system's port list in the same order.
        Assert.Equal(SerialPort.GetPortNames(), names.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }
}
