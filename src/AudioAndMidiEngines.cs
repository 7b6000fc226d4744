/*
 * Two device engines drive sound and MIDI hardware through NAudio. AudioEngine picks a WASAPI or
 * ASIO output, decodes each track file fully into memory, hands the tracks to a
 * BeltetroMixerProvider and opens the output lazily on the first Play. Its timer thread sends
 * queued stop events and position updates through Protocol.Write. MidiEngine keeps MIDI output
 * ports open by device index and forwards channel messages from one input as events. It also sends
 * single events, panic messages and a 512-slot value block mapped onto controller changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;
using NAudio.Wave.SampleProviders;
using NAudio.Midi;

namespace Beltetro.HardwareHelper;

/// <summary>
/// Calls that change the device or the output run under gate. The PlaybackStopped callback and the
/// timer callback read shared state outside it, so they pass their results through a queue and
/// volatile flags.
/// </summary>
internal sealed class AudioEngine : IDisposable {
    readonly object gate=new();
    readonly Timer telemetry;
    /// <summary>
    /// Set to 1 while a Telemetry call is running, so that a timer tick that overlaps it returns at
    /// once.
    /// </summary>
    int telemetryActive;
    /// <summary>
    /// Filled by the PlaybackStopped handler and emptied only by Telemetry, so stop events are
    /// written from the timer thread.
    /// </summary>
    readonly ConcurrentQueue<object> playbackEvents=new();
    BeltetroMixerProvider provider=new(48000,2);
    IWavePlayer? output; string? deviceId,deviceName,asioDriverName; string backend="wasapi";
    int sampleRate=48000,outputChannels=2,maxOutputChannels=2; volatile bool playing,manualStop;
    /// <summary>
    /// The first tick fires after 100 ms and later ticks follow every 20 ms, even while nothing is
    /// playing.
    /// </summary>
    public AudioEngine(){ telemetry=new(_=>Telemetry(),null,100,20); }

    public object ListDevices(){
        var items=new List<object>(); string? defaultWasapiId=null;
        try{
            using var enumerator=new MMDeviceEnumerator();
            using var wasapiDefault=enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia);
            defaultWasapiId=wasapiDefault?.ID;
            foreach(var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render,DeviceState.Active)){
                // A WASAPI device is listed with its shared mix format. If its audio client cannot
                // be created, it is still listed with zero channels and the reason.
                try{ using var client=d.CreateAudioClient(); var fmt=client.MixFormat; items.Add(new{id="wasapi:"+d.ID,name=d.FriendlyName,backend="WASAPI",supportsAsioPanel=false,maxChannels=fmt.Channels,sampleRate=fmt.SampleRate,selected=d.ID==defaultWasapiId}); }
                catch(Exception ex){ items.Add(new{id="wasapi:"+d.ID,name=d.FriendlyName,backend="WASAPI",supportsAsioPanel=false,maxChannels=0,unavailableReason=ex.Message}); }
            }
        }catch{}
        // The empty catch above means a failed WASAPI enumeration still yields the ASIO part of
        // the list.
        string[] asio; try{asio=AsioOut.GetDriverNames();}catch{asio=[];}
        // Names are inserted at index 0 in reverse, so the ASIO drivers keep their own order ahead
        // of the WASAPI devices. For example, drivers A and B end up as A, B, then the WASAPI
        // devices.
        foreach(var name in asio.Reverse()) items.Insert(0,new{id="asio:"+name,name,backend="ASIO",supportsAsioPanel=true,maxChannels=(int?)null,sampleRate=(int?)null,exclusive=true});
        return new{items,defaultId=defaultWasapiId==null?null:"wasapi:"+defaultWasapiId,asioDrivers=asio.Select(name=>new{id="asio:"+name,name,backend="ASIO",supportsAsioPanel=true,maxChannels=(int?)null,sampleRate=(int?)null,exclusive=true}).ToArray(),asioAvailable=asio.Length>0};
    }
    /// <summary>
    /// The device is opened only long enough to read its channel count. An id with neither prefix
    /// falls back to the default render endpoint.
    /// </summary>
    public object Probe(JsonElement p){
        var id=Protocol.S(p,"deviceId","");
        if(id.StartsWith("asio:",StringComparison.OrdinalIgnoreCase)){ var name=id[5..];if(string.IsNullOrWhiteSpace(name))throw new InvalidOperationException("ASIO driver is not selected.");using var test=new AsioOut(name);return new{id,maxChannels=test.DriverOutputChannelCount,backend="ASIO"};}
        using var enumerator=new MMDeviceEnumerator();
        using var d=id.StartsWith("wasapi:",StringComparison.OrdinalIgnoreCase)?enumerator.GetDevice(id[7..]):enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia);
        using var client=d.CreateAudioClient(); return new{id="wasapi:"+d.ID,maxChannels=client.MixFormat.Channels,backend="WASAPI"};
    }
    public object Configure(JsonElement p){
        // The rate is clamped to 8000–192000 and the channel count to 1–64. The open output is
        // closed before the new device is checked, so a failed Configure leaves nothing open.
        lock(gate){ var id=Protocol.S(p,"deviceId",""); var rate=Math.Clamp(Protocol.I(p,"sampleRate",48000),8000,192000); var requested=Math.Clamp(Protocol.I(p,"outputChannels",2),1,64); CloseOutput();
            // The channel request is capped at what the driver reports, so 8 requested on a
            // 4-output driver becomes 4. Only ASIO checks the sample rate here.
            if(id.StartsWith("asio:",StringComparison.OrdinalIgnoreCase)){ var name=id[5..];if(string.IsNullOrWhiteSpace(name))throw new InvalidOperationException("ASIO driver is not selected.");using var test=new AsioOut(name); var max=test.DriverOutputChannelCount;if(max<1)throw new InvalidOperationException("ASIO driver has no usable outputs.");requested=Math.Min(requested,max);if(!test.IsSampleRateSupported(rate))throw new InvalidOperationException($"ASIO driver does not support {rate} Hz.");backend="asio";asioDriverName=name;deviceId=id;deviceName=name;maxOutputChannels=max; }
            else { using var enumerator=new MMDeviceEnumerator(); MMDevice d=id.StartsWith("wasapi:",StringComparison.OrdinalIgnoreCase)?enumerator.GetDevice(id[7..]):enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia); using(d){using var client=d.CreateAudioClient();var fmt=client.MixFormat;if(fmt.Channels<1)throw new InvalidOperationException("Windows device has no usable outputs.");requested=Math.Min(requested,fmt.Channels);backend="wasapi";asioDriverName=null;deviceId="wasapi:"+d.ID;deviceName=d.FriendlyName;maxOutputChannels=fmt.Channels;} }
            // The stored device fields change only after all checks pass, and the provider is
            // reconfigured to the accepted rate and channel count.
            sampleRate=rate;outputChannels=requested;provider.Configure(rate,requested); return Status(); }
    }
    /// <summary>
    /// The result is interleaved float samples, resampled when the file rate differs. The read
    /// buffer holds at least 8192 samples or 4096 frames. Each read is copied out because the
    /// buffer is reused.
    /// </summary>
    static float[] ReadAllSamples(string path,int requestedSampleRate,out int channels){
        using var reader=new AudioFileReader(path); ISampleProvider source=reader;
        if(reader.WaveFormat.SampleRate!=requestedSampleRate)source=new WdlResamplingSampleProvider(source,requestedSampleRate);
        channels=source.WaveFormat.Channels; var chunks=new List<float[]>(); int total=0; var buffer=new float[Math.Max(8192,channels*4096)];
        while(true){ int read=source.Read(buffer.AsSpan()); if(read<=0)break; var chunk=new float[read]; Array.Copy(buffer,chunk,read); chunks.Add(chunk); total+=read; }
        var all=new float[total]; int position=0;
        foreach(var chunk in chunks){ Array.Copy(chunk,0,all,position,chunk.Length); position+=chunk.Length; }
        return all;
    }
    public static object VerifyAudioFile(string path){
        // Decoding is checked at a fixed 48000 Hz. For example, 96000 stereo samples report 48000
        // frames.
        var samples=ReadAllSamples(path,48000,out var channels);
        if(channels<1||samples.Length==0)throw new InvalidOperationException("Cached audio could not be decoded.");
        return new{decoded=true,channels,frames=samples.Length/channels,sampleRate=48000};
    }
    public object Load(JsonElement p){
        // With no device chosen yet, Configure with an empty element selects the default WASAPI
        // endpoint. A missing file throws before provider.Load, so the song that was loaded before
        // stays in place.
        lock(gate){ if(deviceId==null)Configure(default); var loaded=new List<TrackState>();
            if(p.TryGetProperty("tracks",out var trackArray)&&trackArray.ValueKind==JsonValueKind.Array)foreach(var t in trackArray.EnumerateArray()){ var path=Protocol.S(t,"path","");if(!File.Exists(path))throw new FileNotFoundException(path); var samples=ReadAllSamples(path,sampleRate,out var channels);
                var frames=channels>0?samples.LongLength/channels:0;
                // Without explicit routing, source channel n goes to output n when it exists and
                // is dropped otherwise. A stereo track on a mono output maps channel 0 to [0] and
                // channel 1 to nothing.
                var routing=t.TryGetProperty("routing",out var r)?BeltetroMixerProvider.ParseRouting(r,channels,outputChannels):Enumerable.Range(0,channels).Select(ch=>ch<outputChannels?new[]{ch}:Array.Empty<int>()).ToList();
                // Seconds become frames at the configured rate, so a 1.5 s offset at 48000 Hz is
                // 72000 frames. The earliest time is floored at 0 first.
                loaded.Add(new TrackState{Id=Protocol.S(t,"id",Path.GetFileName(path)),Samples=samples,Channels=channels,Frames=frames,OffsetFrames=(long)Math.Round(Protocol.D(t,"offsetSeconds",0)*sampleRate),
                    EarliestFrames=(long)Math.Round(Math.Max(0,Protocol.D(t,"earliestSeconds",0))*sampleRate),CanonicalGainDb=(float)Protocol.D(t,"gainDb",0),LocalGainDb=(float)Protocol.D(t,"localGainDb",0),
                    Mute=Protocol.B(t,"mute",false),Solo=Protocol.B(t,"solo",false),Pan=(float)Math.Clamp(Protocol.D(t,"pan",0),-1,1),Routing=routing});}
            provider.Load(Protocol.S(p,"songId",""),Protocol.D(p,"durationSeconds",0),loaded); return new{songId=provider.SongId,durationSeconds=provider.DurationSeconds,tracks=loaded.Select(t=>new{t.Id,t.Channels,t.Frames})};
        }
    }
    /// <summary>
    /// The output is built once and reused until CloseOutput. WASAPI opens in shared mode with
    /// event sync and 30 ms latency.
    /// </summary>
    void EnsureOutput(){ if(output!=null)return; if(backend=="asio"){ if(string.IsNullOrWhiteSpace(asioDriverName))throw new InvalidOperationException("ASIO is not configured."); var asio=new AsioOut(asioDriverName){ChannelOffset=0}; output=asio; }
        else { using var enumerator=new MMDeviceEnumerator(); var device=deviceId!=null&&deviceId.StartsWith("wasapi:",StringComparison.OrdinalIgnoreCase)?enumerator.GetDevice(deviceId[7..]):enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia); output=new WasapiOut(device,AudioClientShareMode.Shared,true,30); }
        // A stop counts as a natural end when it was not requested and the position is within 1 ms
        // of the duration. An error, or an unrequested stop while playing that is not a natural
        // end, is queued as an audioStatus event.
        output.PlaybackStopped+=(_,e)=>{bool wasPlaying=playing;playing=false;double duration=provider.DurationSeconds,position=provider.PositionSeconds;bool naturalEnd=!manualStop&&duration>0&&position>=duration-0.001;if(naturalEnd)playbackEvents.Enqueue(new{eventType="audioFinished",songId=provider.SongId,durationSeconds=duration,backend});if(e.Exception!=null||wasPlaying&&!manualStop&&!naturalEnd)playbackEvents.Enqueue(new{eventType="audioStatus",status=e.Exception==null?"playback-stopped-early":"playback-error",message=e.Exception?.Message??"Windows audio output stopped before the song ended.",songId=provider.SongId,position,duration,backend,deviceId,deviceName,sampleRate,outputChannels,bufferReads=provider.BufferReadCount,lastBufferAgeMs=provider.LastBufferAgeMs});};
        // If Init fails, the half-built output is discarded, so the next Play builds a new one.
        try{output.Init(provider);}catch{CloseOutput();throw;}
    }
    /// <summary>
    /// A Play at or past the end rewinds to 0 first. manualStop is cleared before starting, so a
    /// later stop is judged afresh.
    /// </summary>
    public object Play(JsonElement p){ lock(gate){ if(p.ValueKind==JsonValueKind.Object&&p.TryGetProperty("position",out var pos)&&pos.ValueKind==JsonValueKind.Number&&pos.TryGetDouble(out var sp))provider.Seek(sp); if(provider.PositionSeconds>=provider.DurationSeconds-0.001)provider.Seek(0);EnsureOutput();manualStop=false;output!.Play();playing=true;return Status(); } }
    /// <summary>
    /// manualStop is set before pausing, so the stop callback does not report an early stop.
    /// </summary>
    public object Pause(){ lock(gate){if(output!=null&&playing){manualStop=true;output.Pause();} playing=false;return Status();} }
    public object Stop(){ lock(gate){manualStop=true;output?.Stop();playing=false;provider.Seek(0);return Status();} }
    /// <summary>
    /// A seek during playback pauses, moves and resumes. manualStop is raised during the pause and
    /// cleared before resuming.
    /// </summary>
    public object Seek(JsonElement p){ lock(gate){var resume=playing;if(resume){manualStop=true;output?.Pause();playing=false;}provider.Seek(Protocol.D(p,"position",0));if(resume){manualStop=false;EnsureOutput();output!.Play();playing=true;}return Status();} }
    /// <summary>
    /// Runs without gate and passes the element straight to the provider.
    /// </summary>
    public object Update(JsonElement p){provider.Update(p);return new{ok=true,id=Protocol.S(p,"id","")};}
    /// <summary>
    /// A separate short-lived AsioOut instance opens the driver panel and is disposed when the call
    /// returns.
    /// </summary>
    public object ControlPanel(){ lock(gate){ if(backend!="asio"||string.IsNullOrWhiteSpace(asioDriverName))throw new InvalidOperationException("ASIO driver is not selected."); using var asio=new AsioOut(asioDriverName); asio.ShowControlPanel(); return new{ok=true}; } }
    public object Status()=>new{ready=deviceId!=null,backend,deviceId,deviceName,kind=backend=="asio"?"ASIO":"WASAPI",supportsAsioPanel=backend=="asio",sampleRate,outputChannels,maxOutputChannels,playing,position=provider.PositionSeconds,duration=provider.DurationSeconds,songId=provider.SongId,bufferReads=provider.BufferReadCount,lastBufferAgeMs=provider.LastBufferAgeMs};
    /// <summary>
    /// Queued events are written even when paused. Position and peaks are sent only while playing.
    /// Exceptions are swallowed, so the timer keeps running.
    /// </summary>
    void Telemetry(){ if(Interlocked.Exchange(ref telemetryActive,1)!=0)return; try{while(playbackEvents.TryDequeue(out var e))Protocol.Write(e); bool isPlaying;lock(gate)isPlaying=playing;if(!isPlaying)return; Protocol.Write(new{eventType="audioPosition",songId=provider.SongId,position=provider.PositionSeconds,duration=provider.DurationSeconds,playing=true,peaks=provider.Peaks,backend});}catch{}finally{Volatile.Write(ref telemetryActive,0);} }
    /// <summary>
    /// manualStop is raised before Stop, so the stop callback does not report the close as an
    /// error.
    /// </summary>
    void CloseOutput(){ manualStop=true;try{output?.Stop();}catch{}try{(output as IDisposable)?.Dispose();}catch{}output=null;playing=false; }
    /// <summary>
    /// The timer is disposed first, so no tick runs against a closed output.
    /// </summary>
    public void Dispose(){telemetry.Dispose();lock(gate)CloseOutput();}
}

internal sealed class MidiEngine : IDisposable {
    readonly object gate=new();
    /// <summary>
    /// Ports are opened on first use by Port and stay open until Dispose, which also limits Panic
    /// to the ports used so far.
    /// </summary>
    readonly Dictionary<int,MidiOut> outputs=new();
    MidiIn? input;
    int? inputDevice;
    /// <summary>
    /// Holds the last controller value sent for each of the 512 slots. A null slot forces a resend.
    /// </summary>
    int?[] filRougeLast=new int?[512];
    int? filRougeDevice;
    /// <summary>
    /// Accepts "midi:N", "midi:N:suffix" or a bare number. For example, "midi:2:Synth" gives 2.
    /// </summary>
    static int ParseDevice(string id){if(id.StartsWith("midi:",StringComparison.OrdinalIgnoreCase)&&int.TryParse(id[5..].Split(':')[0],out var n))return n;if(int.TryParse(id,out n))return n;throw new InvalidOperationException("MIDI output is not selected.");}
    static int ParseInput(string id){if(id.StartsWith("midi-in:",StringComparison.OrdinalIgnoreCase)&&int.TryParse(id[8..].Split(':')[0],out var n))return n;if(int.TryParse(id,out n))return n;throw new InvalidOperationException("MIDI input is not selected.");}
    /// <summary>
    /// The index is checked against the current device count on every call, including for ports
    /// that are already cached.
    /// </summary>
    MidiOut Port(string id){int d=ParseDevice(id);lock(gate){if(d<0||d>=MidiOut.NumberOfDevices)throw new InvalidOperationException("Selected MIDI output is unavailable.");if(!outputs.TryGetValue(d,out var p)){p=new MidiOut(d);outputs[d]=p;}return p;}}
    public object ListDevices(){var o=new List<object>();for(int i=0;i<MidiOut.NumberOfDevices;i++){var c=MidiOut.DeviceInfo(i);o.Add(new{id=$"midi:{i}",index=i,name=c.ProductName});}var inputs=new List<object>();for(int i=0;i<MidiIn.NumberOfDevices;i++){var c=MidiIn.DeviceInfo(i);inputs.Add(new{id=$"midi-in:{i}",index=i,name=c.ProductName});}return new{outputs=o,inputs};}
    /// <summary>
    /// An empty id closes the input, and reselecting the open device returns without reopening it.
    /// Only status bytes from 0x80 to 0xE0 are forwarded. For example, raw 0x403C90 gives command
    /// 0x90, channel 1, data1 60 and data2 64.
    /// </summary>
    public object ConfigureInput(JsonElement p){var id=Protocol.S(p,"input","");lock(gate){if(string.IsNullOrWhiteSpace(id)){CloseInputLocked();return new{input=(string?)null,ok=false};}int device=ParseInput(id);if(device<0||device>=MidiIn.NumberOfDevices)throw new InvalidOperationException("Selected MIDI input is unavailable.");if(input!=null&&inputDevice==device)return new{input=$"midi-in:{device}",ok=true};CloseInputLocked();var name=MidiIn.DeviceInfo(device).ProductName;var next=new MidiIn(device);next.MessageReceived+=(_,e)=>{var raw=e.RawMessage;int status=raw&0xFF;int command=status&0xF0;if(command<0x80||command>0xE0)return;Protocol.Write(new{eventType="midiInput",input=$"midi-in:{device}",inputName=name,status=command,channel=(status&0x0F)+1,data1=(raw>>8)&0x7F,data2=(raw>>16)&0x7F,rawMessage=raw,timestamp=e.Timestamp});};next.ErrorReceived+=(_,e)=>Protocol.Write(new{eventType="midiInputError",input=$"midi-in:{device}",inputName=name,status="MIDI input receive error",rawMessage=e.RawMessage,timestamp=e.Timestamp});next.Start();input=next;inputDevice=device;return new{input=$"midi-in:{device}",inputName=name,ok=true};}}
    public object CloseInput(){lock(gate){CloseInputLocked();return new{ok=true};}}
    void CloseInputLocked(){try{input?.Stop();}catch{}try{input?.Dispose();}catch{}input=null;inputDevice=null;}
    /// <summary>
    /// A top-level channel overrides the event's own channel, and the result is clamped to 1–16.
    /// The controller number falls back to "controller", and note_on velocity defaults to 127.
    /// </summary>
    public object Send(JsonElement p){var output=Protocol.S(p,"output","");var ev=p.TryGetProperty("event",out var e)?e:default;int channel=Math.Clamp(Protocol.I(p,"channel",Protocol.I(ev,"channel",1)),1,16);var type=Protocol.S(ev,"type","").ToLowerInvariant();MidiMessage msg=type switch{"program_change" or "program"=>MidiMessage.ChangePatch(Math.Clamp(Protocol.I(ev,"program",0),0,127),channel),"cc" or "control_change"=>MidiMessage.ChangeControl(Math.Clamp(Protocol.I(ev,"control",Protocol.I(ev,"controller",0)),0,127),Math.Clamp(Protocol.I(ev,"value",0),0,127),channel),"note_on"=>MidiMessage.StartNote(Math.Clamp(Protocol.I(ev,"note",0),0,127),Math.Clamp(Protocol.I(ev,"velocity",127),0,127),channel),"note_off"=>MidiMessage.StopNote(Math.Clamp(Protocol.I(ev,"note",0),0,127),Math.Clamp(Protocol.I(ev,"velocity",0),0,127),channel),_=>throw new InvalidOperationException("Unsupported MIDI event type: "+type)};Port(output).Send(msg.RawData);return new{sent=true};}
    /// <summary>
    /// CC 123 (all notes off) and CC 120 (all sound off) go to all 16 channels of each opened port.
    /// Each send's failure is ignored so the rest still go out.
    /// </summary>
    public object Panic(){lock(gate){foreach(var o in outputs.Values)for(int ch=1;ch<=16;ch++){try{o.Send(MidiMessage.ChangeControl(123,0,ch).RawData);}catch{}try{o.Send(MidiMessage.ChangeControl(120,0,ch).RawData);}catch{}}}return new{ok=true};}
    /// <summary>
    /// Up to 512 values from 0 to 255 are scaled to 0–127. Non-numbers become 0, and a short list
    /// is padded with 0. Slot i maps to channel i/128+1 and controller i%128, so slot 300 is
    /// channel 3, controller 44. A value of 128 becomes 64. Only changed values are sent, and
    /// switching device clears the cache.
    /// </summary>
    public object FilRouge(JsonElement p){string output=Protocol.S(p,"output","");int device=ParseDevice(output);var port=Port(output);if(filRougeDevice!=device){Array.Fill(filRougeLast,null);filRougeDevice=device;}var values=p.TryGetProperty("values",out var arr)&&arr.ValueKind==JsonValueKind.Array?arr.EnumerateArray().Select(v=>v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var n)?Math.Clamp(n,0,255):0).Take(512).ToList():new List<int>();while(values.Count<512)values.Add(0);int changed=0;for(int i=0;i<512;i++){int midiValue=(int)Math.Round(values[i]*127.0/255.0);if(filRougeLast[i]==midiValue)continue;int channel=i/128+1;int controller=i%128;port.Send(MidiMessage.ChangeControl(controller,midiValue,channel).RawData);filRougeLast[i]=midiValue;changed++;}return new{sent=changed};}
    /// <summary>
    /// Clearing the cache makes the next FilRouge call resend all 512 values.
    /// </summary>
    public object CloseFilRouge(){filRougeDevice=null;Array.Fill(filRougeLast,null);return new{ok=true};}
    /// <summary>
    /// Closes the input and disposes every cached output, ignoring each failure so the rest are
    /// still released.
    /// </summary>
    public void Dispose(){lock(gate){CloseInputLocked();foreach(var o in outputs.Values)try{o.Dispose();}catch{}outputs.Clear();}}
}
