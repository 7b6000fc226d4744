/*
 * Serves a line-based JSON request protocol on standard input and routes each request to audio,
 * MIDI or USB-DMX hardware engines. Main reads one JSON object per line, picks a handler by
 * "method" and passes the result, tagged with the request id, to Protocol.Write. UsbDmxEngine
 * keeps one serial port and one 513-byte frame under a single lock. In openDmx mode a background
 * thread keeps resending the latest frame, while dmxUsbPro mode writes a framed message on every
 * Send. The --self-test and --verify-audio-file arguments run one check each and exit.
 */
using System.Collections;using System.Collections.Concurrent;using System.Diagnostics;
using System.Globalization;using System.Runtime.InteropServices;
using System.Text;using System.Text.Json;using NAudio.Wave;using NAudio.Wave.Asio;
using NAudio.CoreAudioApi;using NAudio.Midi;using System.IO.Ports;

namespace Beltetro.HardwareHelper;

sealed class UsbDmxEngine:IDisposable{
 /// <summary>
 /// The gate guards port, portName, mode, frame and lastError, and the open-DMX thread takes it as
 /// well.
 /// </summary>
 private readonly object gate=new();private SerialPort? port;private string? portName;private string mode="openDmx";private Thread? openThread;
 /// <summary>
 /// Slot 0 holds the start code, which stays 0, and slots 1 to 512 hold the channel levels.
 /// </summary>
 private CancellationTokenSource? openCancel;private byte[] frame=new byte[513];private string? lastError;
 /// <summary>
 /// SerialPort only exposes names, so the manufacturer and serial number fields repeat the port
 /// name.
 /// </summary>
 public object ListPorts()=>new{ports=SerialPort.GetPortNames().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Select(name=>new{path=name,manufacturer=name,serialNumber=name}).ToArray()};
 /// <summary>
 /// Any mode other than the two known ones falls back to openDmx.
 /// </summary>
 public object Configure(JsonElement p){var name=p.S("port","");var protocol=p.S("mode","openDmx");if(protocol!="openDmx"&&protocol!="dmxUsbPro")protocol="openDmx";
  lock(gate){if(string.IsNullOrWhiteSpace(name)){CloseLocked();return new{ok=false,mode=protocol};}
   // Asking again for the same port (case-insensitive) and mode keeps the open port and its
   // running thread instead of reopening.
   if(port?.IsOpen==true&&string.Equals(portName,name,StringComparison.OrdinalIgnoreCase)&&mode==protocol)return new{ok=true,port=portName,mode,error=lastError};
   CloseLocked();mode=protocol;portName=name;lastError=null;
   // openDmx drives the DMX line itself at 250000 baud 8N2, while dmxUsbPro talks to the interface
   // at 57600 8N1.
   port=mode=="openDmx"
    ?new SerialPort(name,250000,Parity.None,8,StopBits.Two)
    :new SerialPort(name,57600,Parity.None,8,StopBits.One);
   port.Handshake=Handshake.None;port.ReadTimeout=100;port.WriteTimeout=200;port.DtrEnable=false;port.RtsEnable=false;port.Open();if(mode=="openDmx")StartOpenLoopLocked();return new{ok=true,port=portName,mode,error=lastError};}}
 /// <summary>
 /// Each pass copies the frame under the lock, holds a break for about 1 ms, releases it, writes
 /// all 513 bytes and pauses 3 ms. A write error is stored in lastError and retried after 100 ms.
 /// The loop ends on cancellation or once the port is null or closed.
 /// </summary>
 private void StartOpenLoopLocked(){openCancel=new CancellationTokenSource();var token=openCancel.Token;openThread=new Thread(()=>{while(!token.IsCancellationRequested){try{byte[] data;SerialPort? current;lock(gate){data=(byte[])frame.Clone();current=port;}if(current is null||!current.IsOpen)break;current.BreakState=true;Thread.Sleep(1);current.BreakState=false;Thread.Sleep(1);current.Write(data,0,data.Length);Thread.Sleep(3);}catch(Exception ex){lock(gate)lastError=ex.Message;Thread.Sleep(100);}}}){IsBackground=true,Name="beltetro-open-dmx"};openThread.Start();}
 public object Send(JsonElement p){var name=p.S("port","");var protocol=p.S("mode","openDmx");lock(gate){
  // Configure is called while the gate is already held, which works because Monitor locks are
  // reentrant. An empty port name keeps whatever port is current.
  if(port is null||!port.IsOpen||(!string.IsNullOrWhiteSpace(name)&&!string.Equals(portName,name,StringComparison.OrdinalIgnoreCase))||mode!=protocol)Configure(p);
  // Entries that are not integers become 0, and values are clamped to 0..255. For example,
  // [300,-5,"x"] gives 255,0,0, and anything past 512 entries is dropped.
  var values=p.TryGetProperty("values",out var arr)&&arr.ValueKind==JsonValueKind.Array?arr.EnumerateArray().Select(v=>v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var n)?Math.Clamp(n,0,255):0).Take(512).ToList():new List<int>();
  // Channels past the supplied values stay 0, so sending fewer values blacks out the rest.
  var packet=new byte[513];packet[0]=0;for(int i=0;i<Math.Min(values.Count,512);i++)packet[i+1]=(byte)values[i];frame=packet;
  if(mode=="dmxUsbPro")
  {if(port is null||!port.IsOpen)throw new InvalidOperationException("USB-DMX port is not configured.");
   // The message is 0x7E, label 6, the payload length in little-endian order (513 gives
   // 0x01,0x02), the 513 bytes, then 0xE7.
   int n=packet.Length;var wire=new byte[5+n];wire[0]=0x7E;wire[1]=6;wire[2]=(byte)(n&0xFF);wire[3]=(byte)((n>>8)&0xFF);Buffer.BlockCopy(packet,0,wire,4,n);wire[^1]=0xE7;port.Write(wire,0,wire.Length);
  }
  // The bytes field reports 512 however many values were supplied.
  return new{bytes=512,port=portName,mode,error=lastError};}}
 public object Close(){lock(gate){CloseLocked();return new{ok=true};}}
 /// <summary>
 /// The fields are cleared and the port closed before the join, so the thread finds a null or
 /// closed port and leaves its loop.
 /// </summary>
 private void CloseLocked(){try{openCancel?.Cancel();}catch{}var thread=openThread;openThread=null;openCancel=null;try{port?.Close();}catch{}try{port?.Dispose();}catch{}port=null;portName=null;
  // Join runs with the gate released because the open-DMX thread takes the same lock to copy the
  // frame; holding it would stall the join for its full 300 ms. Every hold is undone and taken back,
  // since Send reaches here through Configure with the gate held twice.
  if(thread is not null&&thread.IsAlive){int held=0;while(Monitor.IsEntered(gate)){Monitor.Exit(gate);held++;}try{thread.Join(300);}catch{}finally{while(held-->0)Monitor.Enter(gate);}}}
 public void Dispose(){lock(gate)CloseLocked();}
}

internal sealed class HardwareEngine:IDisposable{
 public readonly AudioEngine Audio=new();
 public readonly MidiEngine Midi=new();
 public readonly UsbDmxEngine UsbDmx=new();
 /// <summary>
 /// Each call re-enumerates all three kinds of device.
 /// </summary>
 public object ListHardware()=>new{audio=Audio.ListDevices(),midi=Midi.ListDevices(),usbDmx=UsbDmx.ListPorts()};
 public void Dispose(){Audio.Dispose();Midi.Dispose();UsbDmx.Dispose();}
}

static class Program{
 [STAThread]
 static int Main(string[] args){
  // The audio file check runs before any engine is created.
  if(args.Length==2&&args[0]=="--verify-audio-file"){Protocol.Write(AudioEngine.VerifyAudioFile(args[1]));return 0;}
  using var engine=new HardwareEngine();
  if(args.Contains("--self-test")){
   var mixer=new BeltetroMixerProvider(48000,2);
   mixer.Load("selftest",1.0/12_000,[new TrackState{Id="mono",Samples=[1f,.5f,-.5f,-1f],Channels=1,Frames=4,Routing=[[0]]}]);
   var bytes=new byte[32];var read=mixer.Read(bytes);var values=MemoryMarshal.Cast<byte,float>(bytes);
   // The 32 bytes hold four stereo frames. A mono track routed only to output 0 must give 1 on the
   // left and 0 on the right.
   if(read!=bytes.Length||Math.Abs(values[0]-1)>.0001f||Math.Abs(values[1])>.0001f)throw new InvalidOperationException("Hardware mixer routing self-test failed.");
   var preroll=new BeltetroMixerProvider(48000,2);
   preroll.Load("preroll",5.0/48_000,[new TrackState{Id="trimmed-source",Samples=[.8f,.6f,.4f,.2f],Channels=1,Frames=4,OffsetFrames=1,EarliestFrames=2,Routing=[[0]]}]);
   var prerollBytes=new byte[32];preroll.Read(prerollBytes);var prerollValues=MemoryMarshal.Cast<byte,float>(prerollBytes);
   // The check requires frames 0 and 1 to be silent on the left, with .6 and .4 arriving on frames
   // 2 and 3.
   if(prerollValues[0]!=0||prerollValues[2]!=0||prerollValues[4]!=.6f||prerollValues[6]!=.4f)throw new InvalidOperationException("Count-in preroll must preserve source trimming and output routing.");
   using var offRoute=JsonDocument.Parse("[[0,8]]");
   var offRouting=BeltetroMixerProvider.ParseRouting(offRoute.RootElement,1,8);
   // The route [0,8] over 8 outputs must come out as just index 7, which drops the 0 entry.
   if(!offRouting[0].SequenceEqual([7]))throw new InvalidOperationException("An Off left route must preserve the selected right output.");
   foreach(var pan in new[]{-1f,0f,1f}){
    var monoOutput=new BeltetroMixerProvider(48000,8);
    using var doc=JsonDocument.Parse("[[7,8,7]]");
    monoOutput.Load("mono-pair",1.0/24_000,[new TrackState{Id="click",Samples=[.5f,-.25f],Channels=1,Frames=2,Pan=pan,
     Routing=BeltetroMixerProvider.ParseRouting(doc.RootElement,1,8)}]);
    var monoBytes=new byte[64];monoOutput.Read(monoBytes);var monoValues=MemoryMarshal.Cast<byte,float>(monoBytes);
    var left=pan==1?0:.5f;var right=pan==-1?0:.5f;
    // Frame 0 sits at indices 0–7 and frame 1 at 8–15. Outputs 6 and 7 must carry 0.5 each at
    // center, with the side opposite a hard pan silent and outputs 0–5 silent throughout.
    if(monoValues[6]!=left||monoValues[7]!=right||monoValues[14]!=-left/2||monoValues[15]!=-right/2||monoValues.Slice(0,6).ToArray().Any(value=>value!=0))
     throw new InvalidOperationException("Mono routing must center on two outputs and pan independently.");
   }
   Protocol.Write(new{ok=true,version="0.4.1",protocol=2,runtime=Environment.Version.ToString(),fixedClock=true,audio=engine.Audio.ListDevices(),midi=engine.Midi.ListDevices(),usbDmx=engine.UsbDmx.ListPorts()});return 0;}
  Protocol.Write(new{type="ready",version="0.4.1",protocol=2,runtime="windows-hardware"});
  // Each non-blank line is one request, and the loop ends when standard input closes.
  string? line;while((line=Console.ReadLine())!=null)if(!string.IsNullOrWhiteSpace(line)){object? id=null;try{using var doc=JsonDocument.Parse(line);var root=doc.RootElement;
   // A string id is echoed as a string and an integer id as a long; any other id becomes its JSON
   // text, and a missing id stays null.
   if(root.TryGetProperty("id",out var rawId))id=rawId.ValueKind==JsonValueKind.String?rawId.GetString():rawId.ValueKind==JsonValueKind.Number&&rawId.TryGetInt64(out var n)?(object)n:rawId.ToString();
   // A missing params field leaves a default JsonElement for the handler to deal with.
   var method=root.S("method","");var arguments=root.TryGetProperty("params",out var p)?p:default;
   object result=method switch{
    "ping"=>new{version="0.4.1",protocol=2,runtime="windows-hardware"},
    "hardware.list"=>engine.ListHardware(),
    "audio.devices"=>engine.Audio.ListDevices(),
    "audio.probe"=>engine.Audio.Probe(arguments),
    "audio.configure"=>engine.Audio.Configure(arguments),
    "audio.load"=>engine.Audio.Load(arguments),
    "audio.updateTrack"=>engine.Audio.Update(arguments),
    "audio.play"=>engine.Audio.Play(arguments),
    "audio.pause"=>engine.Audio.Pause(),
    "audio.stop"=>engine.Audio.Stop(),
    "audio.seek"=>engine.Audio.Seek(arguments),
    "audio.status"=>engine.Audio.Status(),
    "audio.controlPanel"=>engine.Audio.ControlPanel(),
    "midi.outputs"=>engine.Midi.ListDevices(),
    "midi.input.configure"=>engine.Midi.ConfigureInput(arguments),
    "midi.input.close"=>engine.Midi.CloseInput(),
    "midi.send"=>engine.Midi.Send(arguments),
    "midi.panic"=>engine.Midi.Panic(),
    "filrouge.send"=>engine.Midi.FilRouge(arguments),
    "filrouge.close"=>engine.Midi.CloseFilRouge(),
    "usbDmx.ports"=>engine.UsbDmx.ListPorts(),
    "usbDmx.configure"=>engine.UsbDmx.Configure(arguments),
    "usbDmx.send"=>engine.UsbDmx.Send(arguments),
    "usbDmx.close"=>engine.UsbDmx.Close(),
    _=>throw new InvalidOperationException("Unknown method: "+method)};
   // Any failure, including a parse error or unknown method, becomes an ok=false reply carrying
   // the message and exception type name. The full exception goes to stderr, and reading
   // continues.
   Protocol.Write(new{id,ok=true,result});}catch(Exception e){Protocol.Write(new{id,ok=false,error=e.Message,errorClass=e.GetType().Name});Console.Error.WriteLine(e);}}
  return 0;
 }
}
