// Stand-in for the Arduino with its DK Motor Shield, written from MotorBridge.cs as its caller. It
// is not the firmware: it serves a pseudo-terminal linked as COMn in the working folder, answers
// only the commands MotorBridge sends, and prints the four outputs each time they change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
class Arduino
{
[DllImport("libc")] private static extern int posix_openpt(int flags);
[DllImport("libc")] private static extern int grantpt(int fd);
[DllImport("libc")] private static extern int unlockpt(int fd);
[DllImport("libc")] private static extern IntPtr ptsname(int fd);
private static FileStream held;
private static byte Crc(byte[] bytes)
    {
int c = 0;
foreach (byte b in bytes)
{
c ^= b;
for (int i = 0; i < 8; i++)
{
c = ((c & 0x80) != 0 ? ((c << 1) ^ 0xD5) : c << 1) & 0xFF;
}
}
return (byte)c;
    }
private static byte[] Lines(byte[] head, string text)
    {
// A line block is 6, a count, that many bytes ending in a newline, then 0x20.
List<byte> block = new List<byte>(head); block.AddRange(Encoding.ASCII.GetBytes(text + "\n"));
block.Insert(0, (byte)block.Count); block.Insert(0, 6); block.Add(0x20); return block.ToArray();
    }
static int Main(string[] args)
    {
if (args.Length < 1) { Console.Error.WriteLine("Arduino COMn [identity]"); return 1; }
string identity = args.Length > 1 ? args[1] : "DK-0001";
// 0x102 is O_RDWR | O_NOCTTY. The slave side stays open here too, so the master never reads an end
// between two MotorBridge runs.
int master = posix_openpt(0x102);
if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new Exception("Geen pseudo-terminal");
string slave = Marshal.PtrToStringAnsi(ptsname(master));
held = new FileStream(slave, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
File.Delete(args[0]); File.CreateSymbolicLink(args[0], slave);
FileStream device = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
Console.WriteLine("Arduino met DK Motor Shield klaar op " + args[0] + " (" + slave + ")");
string outputs = "0,0,0,0";
while (true)
{
// A frame is 1, 1, sequence, length, payload and a checksum over sequence, length and payload; the
// payload is 3 and the command's ASCII.
if (device.ReadByte() != 1 || device.ReadByte() != 1) continue;
int seq = device.ReadByte(), length = device.ReadByte();
byte[] body = new byte[length + 2]; body[0] = (byte)seq; body[1] = (byte)length;
for (int i = 2; i < body.Length; i++) body[i] = (byte)device.ReadByte();
string command = length > 0 && body[2] == 3 ? Encoding.ASCII.GetString(body, 3, length - 1) : "";
List<byte> reply = new List<byte>(); reply.Add(3); reply.Add((byte)seq);
bool good = device.ReadByte() == Crc(body);
if (good && command == "1 ") { reply.Add(8); reply.Add((byte)'j'); }
else if (good && command == "N") reply.AddRange(Lines(new byte[0], "Arduino Uno"));
else if (good && command == "I") reply.AddRange(Lines(new byte[0], identity));
else if (good && command == "VC") reply.AddRange(Lines(new byte[] { 0xFF, 4 }, "DK Motor Shield 1.0"));
else if (good && command.StartsWith("VS") && length == 7)
{
string next = body[5] + "," + body[6] + "," + body[7] + "," + body[8];
if (next != outputs) { outputs = next; Console.WriteLine(outputs); Console.Out.Flush(); }
}
// A refusal is 4 and two bytes: the sequence and the reason.
else reply = new List<byte>(new byte[] { 4, (byte)seq, (byte)(good ? 2 : 1) });
device.Write(reply.ToArray(), 0, reply.Count); device.Flush();
}
    }
}
