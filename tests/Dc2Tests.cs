/*
 * Tests the helper's Validate, Read and Emit methods against a synthetic 57-byte report, checking
 * each method's result or its exact exception message. One builder makes the report, so every test
 * starts from the same bytes and changes only what it checks.
 */
using System.Reflection;
using System.Text.Json;

// The DC2 jobs need Windows HID and the pedal set, so these call the rules they rest on: the
// helper's own private static methods, through reflection.
public class Dc2Tests
{
    /// <summary>
    /// Unwraps TargetInvocationException so Assert.Throws sees the helper's own exception and
    /// message rather than the reflection wrapper.
    /// </summary>
    static object? Call(string name, params object[] args)
    {
        try { return Type.GetType("Program, Dc2")!.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// Byte 0 is the report id, bytes 1 to 6 hold 1, 2, 3, 0, 0, 255, and bytes 13 to 52 are forty
    /// settings running 100 down to 62, then 0x0F last.
    /// </summary>
    static byte[] Report(byte id)
    {
        var b = new byte[57];
        b[0] = id; b[1] = 1; b[2] = 2; b[3] = 3; b[6] = 255;
        for (int i = 0; i < 40; i++) b[13 + i] = (byte)(i < 39 ? 100 - i : 0x0F);
        return b;
    }

    [Fact]
    public void ValidateRefusesUnknownSettings()
    {
        var good = Report(0)[13..53];
        Call("Validate", good);
        byte[] over = (byte[])good.Clone(), high = (byte[])good.Clone();
        // Each bad input differs from good in one way: only 39 bytes, a setting of 101, or a last
        // byte of 0x1F instead of 0x0F.
        over[20] = 101; high[39] = 0x1F;
        foreach (var bad in new[] { good[..39], over, high })
            Assert.Equal("Onbekende DC2-instellingen; schrijven geblokkeerd", Assert.Throws<Exception>(() => Call("Validate", bad)).Message);
    }

    [Fact]
    public async Task ReadTakesOnlyReportZero()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Two reports back to back, so the first Read must stop after exactly 57 bytes and the
            // second must meet report id 1.
            File.WriteAllBytes(path, [.. Report(0), .. Report(1)]);
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65, true);
            Assert.Equal(Report(0), await (Task<byte[]>)Call("Read", s)!);
            Assert.Equal("Onverwacht DC2-bericht", (await Assert.ThrowsAsync<Exception>(() => (Task<byte[]>)Call("Read", s)!)).Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void EmitPrintsSettingsAnalogAndApplied()
    {
        var out0 = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { Call("Emit", Report(0), true); }
        finally { Console.SetOut(out0); }
        var line = text.ToString();
        // Output must be exactly one line, with a single trailing newline.
        Assert.Equal(line.TrimEnd() + Environment.NewLine, line);
        var json = JsonDocument.Parse(line).RootElement;
        Assert.Equal(Report(0)[13..53].Select(x => (int)x), json.GetProperty("settings").EnumerateArray().Select(x => x.GetInt32()));
        // These values are bytes 1 to 6 read as three little-endian pairs: 1 + 2·256 = 513, 3 +
        // 0·256 = 3, 0 + 255·256 = 65280.
        Assert.Equal([513, 3, 65280], json.GetProperty("analog").EnumerateArray().Select(x => x.GetInt32()));
        Assert.True(json.GetProperty("applied").GetBoolean());
    }
}
