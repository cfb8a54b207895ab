/*
 * Passes speed values typed on the console to a four-output motor controller over a serial link.
 * Main opens the port, tries two baud rates, and checks the firmware, name, identity and version
 * replies. It then starts a background reader that parses speed lines into a shared array under a
 * lock. The main loop resends the latest values about every 15 ms and writes JSON status lines to
 * standard output. Each request goes through Send, which frames it and waits for an
 * acknowledgement echoing its sequence byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
class MotorBridge
{
private static SerialPort port;
/// <summary>
/// Send puts this in each frame and advances it only after a complete reply, wrapping from anything
/// above 127 to 0, so the first success moves 255 to 0.
/// </summary>
private static byte seq = 255;
private static bool verified = false;
private static bool quit = false;
private static object gate = new object();
private static byte[] requested = new byte[4];
private static Stopwatch clock = Stopwatch.StartNew();
private static long lastInput;
private static void Status(string state, string message)
    {
// Backslashes are escaped before quotes so the quote escapes are not doubled, and CR/LF become
// spaces to keep each status on one line.
Console.WriteLine("{\"state\":\"" + state + "\",\"message\":\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"}");
Console.Out.Flush();
    }
private static byte Crc(byte[] bytes)
    {
int c = 0;
foreach (byte b in bytes)
{
c ^= b;
for (int i = 0; i < 8; i++)
{
// This is a bitwise CRC-8 with polynomial 0xD5 that processes the most significant bit first from
// an initial 0, and the mask keeps c within a byte.
c = ((c & 0x80) != 0 ? ((c << 1) ^ 0xD5) : c << 1) & 0xFF;
}
}
return (byte)c;
    }
private static byte[] Send(byte[] payload, int expected, bool line)
    {
byte sequence = seq;
List<byte> body = new List<byte>(); body.Add(sequence); body.Add((byte)payload.Length); body.AddRange(payload);
// Frame layout is two bytes of 1, then the sequence, the payload length, the payload, and a CRC
// that covers only the sequence, length and payload.
List<byte> packet = new List<byte>(); packet.Add(1); packet.Add(1); packet.AddRange(body); packet.Add(Crc(body.ToArray()));
port.Write(packet.ToArray(), 0, packet.Count);
// ReadTimeout is 100 ms, so a read timeout just retries until this 450 ms deadline runs out.
bool confirmed = false; List<byte> data = new List<byte>(); long deadline = clock.ElapsedMilliseconds + 450;
while (clock.ElapsedMilliseconds < deadline)
{
int b;
    try { b = port.ReadByte(); }
    catch (TimeoutException)
    {
        continue;
    }
// Reply codes work as follows: 3 is an acknowledgement followed by the echoed sequence, and 4 is a
// refusal with two more bytes. 8 carries one data byte, 6 carries a counted block ending in 0x20,
// and 9 carries a counted block that is discarded.
if (b == 3)
{
if (port.ReadByte() != sequence) throw new Exception("Onverwacht antwoord van controller");
confirmed = true;
}
else if (b == 4)
{
port.ReadByte(); port.ReadByte();
throw new Exception("Controller heeft opdracht geweigerd");
}
else if (b == 8)
{
data.Add((byte)port.ReadByte());
}
else if (b == 6)
{
int count = port.ReadByte();
for (int i = 0; i < count; i++) data.Add((byte)port.ReadByte());
if (port.ReadByte() != 0x20) throw new Exception("Ongeldig antwoord");
}
else if (b == 9)
{
port.ReadByte();
int count = port.ReadByte();
for (int i = 0; i < count; i++) port.ReadByte();
}
else
{
throw new Exception("Onbekend protocolantwoord");
}
// In line mode the reply is complete once a byte of value 10 arrives. Otherwise it needs expected
// bytes, so Motors, which passes 0, finishes on the acknowledgement alone.
if (confirmed && (line ? data.Contains(10) : data.Count >= expected))
{
    seq = sequence > 127 ? (byte)0 : (byte)(sequence + 1); return data.ToArray();
}
    }
throw new Exception("Geen tijdige bevestiging van controller");
    }
private static byte[] Cmd(string command)
    {
List<byte> p = new List<byte>(); p.Add(3); p.AddRange(Encoding.ASCII.GetBytes(command)); return p.ToArray();
    }
private static void Motors(byte[] values)
    {
List<byte> p = new List<byte>(Cmd("VS")); p.AddRange(values); Send(p.ToArray(), 0, false);
    }
private static void Input()
    {
try
{
string line;
while ((line = Console.ReadLine()) != null)
{
if (line == "STOP") break;
string[] parts = line.Split(',');
byte[] next = new byte[4];
// A line like "10,20,30,300" fails TryParse and leaves the previous request in place.
if (parts.Length != 4) continue;
bool valid = true;
for (int i = 0; i < 4; i++) if (!byte.TryParse(parts[i], out next[i])) { valid = false; break; }
if (valid) lock (gate) { requested = next; lastInput = clock.ElapsedMilliseconds; }
}
}
finally
{
// This runs on STOP, at the end of input or on an error, so the main loop exits and the request is
// cleared.
lock (gate) { quit = true; requested = new byte[4]; }
}
    }
static int Main(string[] args)
    {
try
{
if (args.Length == 1 && args[0] == "--ports")
{
foreach (string name in SerialPort.GetPortNames()) Console.WriteLine(name);
return 0;
}
if (args.Length < 1 || !Regex.IsMatch(args[0], "^COM[1-9][0-9]{0,3}$")) throw new Exception("Kies een geldige COM-poort");
port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One); port.ReadTimeout = 100; port.WriteTimeout = 200; port.DtrEnable = false; port.RtsEnable = false;
// Bytes received during the 1.8 s wait are dropped so they are not read as replies.
port.Open(); Thread.Sleep(1800); port.DiscardInBuffer();
string firmware = ""; Exception failed = null;
foreach (int rate in new int[] { 115200, 19200 })
{
port.BaudRate = rate; Thread.Sleep(500); port.DiscardInBuffer(); seq = 255;
try { firmware = Encoding.ASCII.GetString(Send(Cmd("1 "), 1, false)); failed = null; break; }
catch (Exception err) { failed = err; }
}
if (failed != null) throw new Exception("Arduino antwoordt niet op 115200 of 19200 baud");
if (firmware != "j") throw new Exception("Dit type Arduino-firmware wordt nog niet ondersteund");
string device = Encoding.ASCII.GetString(Send(Cmd("N"), 0, true)).Trim();
string identity = Encoding.ASCII.GetString(Send(Cmd("I"), 0, true)).Trim();
if (args.Length > 1 && args[1].Length > 0 && args[1] != identity) throw new Exception("Andere controller aangesloten; kies opnieuw de verbinding");
byte[] version = Send(Cmd("VC"), 0, true);
string versionText = Encoding.ASCII.GetString(version);
if (version.Length < 3 || version[0] != 0xFF || version[1] != 4 || versionText.Contains("DK Motor Shield") == false) throw new Exception("Alleen de DK Motor Shield met vier uitgangen wordt ondersteund");
// verified is set before the first Motors call so the final zeroing in finally only happens once
// every check has passed.
verified = true; Motors(new byte[] { 0, 0, 0, 0 });
Status("connected", device + " - " + args[0] + " - DK Motor Shield");
Console.WriteLine("{\"identity\":\"" + identity + "\"}");
Console.Out.Flush();
Thread input = new Thread(Input); input.IsBackground = true; input.Start();
long heartbeat = 0;
while (true)
{
bool stop; byte[] values;
// Values older than 500 ms become zeros, so the motors stop if input stalls. Zeros are also sent
// before the first line arrives, because lastInput is still 0.
lock (gate) { stop = quit; values = clock.ElapsedMilliseconds - lastInput < 500 ? (byte[])requested.Clone() : new byte[] { 0, 0, 0, 0 }; }
if (stop) break;
Motors(values);
if (clock.ElapsedMilliseconds - heartbeat > 500) { Status("connected", "Controller bevestigt opdrachten"); heartbeat = clock.ElapsedMilliseconds; }
Thread.Sleep(15);
}
return 0;
}
catch (Exception err)
{
Status("error", err is UnauthorizedAccessException ? "USB-poort bezet of geen toegang. Sluit andere hardwareprogramma's." : err.Message);
return 1;
}
finally
{
if (port != null)
{
// Errors from the final zeroing are swallowed so that Close still runs.
if (verified && port.IsOpen) { try { Motors(new byte[] { 0, 0, 0, 0 }); } catch { } }
try { port.Close(); } catch { }
}
}
    }
}
