/*
 * Locates the one HID interface whose device path carries a fixed vendor/product match, and opens
 * it only if it reports 57-byte input and 65-byte output reports. It reads input reports whose
 * bytes 13 to 52 hold 40 setting values. Main prints one report as JSON, streams reports with
 * --watch, or with --apply writes new settings read from stdin. The write happens only if the
 * device still holds the expected settings, and succeeds once three consecutive reads echo the new
 * values. Every failure becomes a message on stderr and exit code 1.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
class Program
{
 [StructLayout(LayoutKind.Sequential)] struct Caps{public ushort Usage,UsagePage,Input,Output,Feature;[MarshalAs(UnmanagedType.ByValArray,SizeConst=17)]public ushort[]Reserved;public ushort NumberLinkCollectionNodes,NumberInputButtonCaps,NumberInputValueCaps,NumberInputDataIndices,NumberOutputButtonCaps,NumberOutputValueCaps,NumberOutputDataIndices,NumberFeatureButtonCaps,NumberFeatureValueCaps,NumberFeatureDataIndices;}
 [StructLayout(LayoutKind.Sequential)] struct Interface{public int Size;public Guid Guid;public int Flags;public nint Reserved;}
 [DllImport("hid.dll")]static extern void HidD_GetHidGuid(out Guid guid);
 [DllImport("hid.dll")]static extern bool HidD_GetPreparsedData(SafeFileHandle h,out nint p);
 [DllImport("hid.dll")]static extern bool HidD_FreePreparsedData(nint p);
 [DllImport("hid.dll")]static extern int HidP_GetCaps(nint p,out Caps caps);
 [DllImport("setupapi.dll",CharSet=CharSet.Unicode)]static extern nint SetupDiGetClassDevs(ref Guid guid,nint e,nint parent,int flags);
 [DllImport("setupapi.dll")]static extern bool SetupDiEnumDeviceInterfaces(nint set,nint info,ref Guid guid,int index,ref Interface data);
 [DllImport("setupapi.dll",CharSet=CharSet.Unicode)]static extern bool SetupDiGetDeviceInterfaceDetail(nint set,ref Interface data,nint detail,int size,out int required,nint info);
 [DllImport("setupapi.dll")]static extern bool SetupDiDestroyDeviceInfoList(nint set);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern SafeFileHandle CreateFile(string path,uint access,uint share,nint sec,uint creation,uint flags,nint template);
 static SafeFileHandle Open(bool write)
 {
  // Flags 0x12 request only present devices that expose the HID device interface class.
  HidD_GetHidGuid(out var guid);var set=SetupDiGetClassDevs(ref guid,0,0,0x12);var paths=new List<string>();
  // The first detail call only reports the needed buffer size. The buffer's size field must be 8
  // on 64-bit and 6 on 32-bit, and the path string starts after that 4-byte field.
  try{for(int i=0;;i++){var info=new Interface{Size=Marshal.SizeOf<Interface>(),Guid=guid};if(!SetupDiEnumDeviceInterfaces(set,0,ref guid,i,ref info))break;SetupDiGetDeviceInterfaceDetail(set,ref info,0,0,out int needed,0);if(needed>0){nint detail=Marshal.AllocHGlobal(needed);try{Marshal.WriteInt32(detail,IntPtr.Size==8?8:6);if(SetupDiGetDeviceInterfaceDetail(set,ref info,detail,needed,out _,0)){string p=Marshal.PtrToStringUni(IntPtr.Add(detail,4))??"";if(p.Contains("vid_0444&pid_20dc",StringComparison.OrdinalIgnoreCase))paths.Add(p);}}finally{Marshal.FreeHGlobal(detail);}}}}
  finally{SetupDiDestroyDeviceInfoList(set);}
  // Exactly one match is required, so a write never goes to an ambiguous device.
  if(paths.Count!=1)throw new Exception(paths.Count==0?"DC2 niet aangesloten":"Meer dan een DC2-interface gevonden; kies een enkele pedaalset");
  // 0x40000000 opens the handle overlapped, which the asynchronous FileStream in Main requires.
  var h=CreateFile(paths[0],write?0xC0000000u:0x80000000u,3,0,3,0x40000000,0); if(h.IsInvalid)throw new Exception("DC2 kon niet worden geopend. Sluit de DC-software.");
  if(!HidD_GetPreparsedData(h,out var pre)){h.Dispose();throw new Exception("DC2-descriptor ontbreekt");}
  // 0x110000 is HIDP_STATUS_SUCCESS; any other status or report lengths close the handle and
  // reject the device.
  try{var status=HidP_GetCaps(pre,out var caps);if(status!=0x110000||caps.Input!=57||caps.Output!=65){h.Dispose();throw new Exception("Onbekende DC2-interface; schrijven geblokkeerd");}}finally{HidD_FreePreparsedData(pre);}
  return h;
 }
 static async Task<byte[]> Read(FileStream s)
 {
  // If no report arrives within 2000 ms the read is cancelled, and Main prints the
  // no-timely-response message.
  var b=new byte[57];using var cts=new CancellationTokenSource(2000);
  // Byte 0 is the report ID and must be 0; only the settings are validated, not the analog fields.
  if(await s.ReadAsync(b,cts.Token)!=57||b[0]!=0)throw new Exception("Onverwacht DC2-bericht");Validate(b[13..53]);
  return b;
 }
 /// <summary>
 /// The first 39 settings must each be 0 to 100, and the last byte may use only its low four bits.
 /// </summary>
 static void Validate(byte[] b){if(b.Length!=40||b.Take(39).Any(x=>x>100)||(b[39]&0xF0)!=0)throw new Exception("Onbekende DC2-instellingen; schrijven geblokkeerd");}
 /// <summary>
 /// The three analog values are 16-bit, at offsets 1, 3 and 5, in machine byte order.
 /// </summary>
 static void Emit(byte[] b,bool applied=false)=>Console.WriteLine(JsonSerializer.Serialize(new{settings=b[13..53].Select(x=>(int)x),analog=new[]{BitConverter.ToUInt16(b,1),BitConverter.ToUInt16(b,3),BitConverter.ToUInt16(b,5)},applied}));
 static async Task<int> Main(string[] args)
 {
  try{bool apply=args.Contains("--apply");using var handle=Open(apply);using var stream=new FileStream(handle,apply?FileAccess.ReadWrite:FileAccess.Read,65,true);
   if(apply){
    // The checked cast makes values outside 0 to 255 throw instead of wrapping.
    var input=await Console.In.ReadToEndAsync();using var doc=JsonDocument.Parse(input);var desired=doc.RootElement.GetProperty("settings").EnumerateArray().Select(x=>checked((byte)x.GetInt32())).ToArray();var expected=doc.RootElement.GetProperty("expected").EnumerateArray().Select(x=>checked((byte)x.GetInt32())).ToArray();
    Validate(desired);Validate(expected);
    // If the pedals changed since expected was read, nothing is sent.
    var before=await Read(stream);if(!before[13..53].SequenceEqual(expected))throw new Exception("Pedaalinstellingen zijn intussen gewijzigd. Lees de pedalen opnieuw uit.");
    // Byte 0 stays 0 as report ID, byte 1 is command 7, bytes 2 to 41 carry the settings and byte
    // 42 their XOR. For example, settings starting 10, 20 with the rest 0 give 10 ^ 20 = 30.
    var report=new byte[65];report[1]=7;desired.CopyTo(report,2);foreach(var x in desired)report[42]^=x;
    using(var cts=new CancellationTokenSource(2000))await stream.WriteAsync(report,cts.Token);
    var until=DateTime.UtcNow.AddSeconds(4);int matches=0;
    // Any mismatching read resets the counter, so three consecutive matching reports are needed
    // before the deadline. A single read may still wait up to two seconds past it.
    while(DateTime.UtcNow<until){var b=await Read(stream);matches=b[13..53].SequenceEqual(desired)?matches+1:0;if(matches>=3){Emit(b,true);return 0;}   }
    throw new Exception("Opdracht verstuurd, maar teruggelezen instellingen wijken af. Gebruik herstel en controleer de pedalen.");}
   // Prints at most one line per 50 ms. Because emitted starts at 0, the first report prints at
   // once.
   if(args.Contains("--watch")){long emitted=0;while(true){var b=await Read(stream);long now=Environment.TickCount64;if(now-emitted>=50){Emit(b);emitted=now;}}}
   Emit(await Read(stream));return 0;
  }catch(Exception e){Console.Error.WriteLine(e is OperationCanceledException?"Geen tijdige reactie van DC2":e.Message);return 1;}
 }
}
