/*
 * Presents this managed object to a native host as a fixed-layout effect record whose function
 * pointers route dispatch, parameter access and audio processing back into this instance.
 * Parameters sit in a float array that the host, GUI and audio threads share through volatile
 * element access, without locks. At the start of each block the audio thread copies them and
 * configures the engine and stems from that copy. Loudness analysis is driven by a request flag:
 * the GUI raises it, Process consumes it and accumulates measurements, ApplyMagic turns the result
 * into a Drive edit, and UndoMagic can revert that edit.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
namespace ArkMaster {
/// Host boundary.  Every call from the host passes here.
internal sealed partial class VstPlugin {
  /// <summary>
  /// Each chunk id pairs with one exact parameter count in the load case below. Only StateId is
  /// ever written; the other ids are accepted only on load, each restoring a shorter leading run of
  /// parameters while the rest reset to defaults.
  /// </summary>
  private const int PreviousStateId=0x41524D01,StereoStateId=0x41524D02,StemStateId=0x41524D03,MagicStateId=0x41524D04,PrecisionStateId=0x41524D05,StateId=0x41524D06;
  internal const int Version=600;
  internal const string Release="0.6.0";
  internal static readonly string[] StemNames={"Voz","Bateria","Baixo","Instrumentos"};
  /// <summary>
  /// The delegate instances built from these signatures are kept in readonly fields, so the garbage
  /// collector keeps them alive while the host holds their function pointers.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  internal delegate IntPtr Dispatch(IntPtr effect,int opcode,int index,IntPtr value,IntPtr ptr,float opt);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void Setter(IntPtr effect,int index,float value);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate float Getter(IntPtr effect,int index);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private unsafe delegate void Render(IntPtr effect,float** input,float** output,int frames);
  /// <summary>
  /// Sequential layout matches the record the host reads directly, so the order and size of fields
  /// must not change.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private unsafe struct Layout {
    internal int Magic; internal IntPtr Dispatcher,Process,SetParam,GetParam;
    internal int Programs,Parameters,Inputs,Outputs,Flags;
    internal IntPtr Reserved1,Reserved2;
    internal int Delay,RealQualities,OfflineQualities;
    internal float IoRatio; internal IntPtr Instance,User;
    internal int Id,Version; internal IntPtr Replacing,DoubleReplacing;
    internal fixed byte Future[56];
  }
  internal IntPtr Effect{get;private set;}
  private readonly Dispatch host,dispatcher;
  private readonly Setter setter;
  private readonly Getter getter;
  private readonly Render replacing,additive;
  /// <summary>
  /// Each element is read and written on its own with Volatile, so one block may see old values for
  /// some indices and new values for others.
  /// </summary>
  private readonly float[] parameters=(float[])MasterEngine.Defaults.Clone();
  /// <summary>
  /// Only the audio thread uses this array: it is refilled once per block, so configuration never
  /// changes in the middle of a block.
  /// </summary>
  private readonly float[] targets=new float[MasterEngine.Defaults.Length];
  /// <summary>
  /// The host is given the addresses of these buffers. rect holds four 16-bit editor bounds; state
  /// holds a 4-byte id plus one float per parameter. Both are freed only in the close case.
  /// </summary>
  private readonly IntPtr rect=Marshal.AllocHGlobal(8),state=Marshal.AllocHGlobal(4+4*MasterEngine.Defaults.Length);
  private readonly StemChannel[] stems=new StemChannel[StemNames.Length];
  /// <summary>
  /// lifetime keeps this instance reachable through the record's Instance field until the close
  /// case frees it.
  /// </summary>
  private GCHandle lifetime;private MasterEditor editor;private MasterEngine engine;private MasterMeter meter;private MasterMeter captureMeter;
  private TonalProfile comparisonTone;private volatile bool comparingReference;
  internal volatile bool MonitorBands;private int meterReset;private bool meterWasOriginal;
  private double rate=44100;private volatile bool bypass;
  /// <summary>
  /// captureRequest is 1 to start, -1 to stop and 0 when nothing is pending; Process clears it and
  /// applies it to captureActive.
  /// </summary>
  private int captureRequest,captureActive;private long frames;private int capturedFrames;
  private volatile float captureLoudness=float.NegativeInfinity,capturePeak=float.NegativeInfinity;private float previousDrive,suggestedDrive;
  private bool canUndo;
  internal string MagicReport{get;private set;}
  internal volatile float MeterPeak=-160,MeterReduction,MeterDeEss;
  /// <summary>
  /// These references are read with Volatile because they are not readonly and can be swapped while
  /// another thread polls them.
  /// </summary>
  internal MasterMeter Meter{get{return Volatile.Read(ref meter);}}
  internal StemChannel StemMeter(int stem){return Volatile.Read(ref stems[stem]);}
  internal float BandReduction(int band){return Volatile.Read(ref engine).Bands.GetReduction(band);}
  internal float BandLevel(int band){return Volatile.Read(ref engine).Bands.GetLevel(band);}
  /// <summary>
  /// Several reset requests made before the next block collapse into one, because Process clears
  /// the flag with Exchange.
  /// </summary>
  internal void ResetMeter(){Interlocked.Exchange(ref meterReset,1);}
  internal bool MeterResetPending{get{return Interlocked.CompareExchange(ref meterReset,0,0)!=0;}}
  internal bool ReadComparisonTone(float[] bands){return Volatile.Read(ref comparisonTone).Read(bands);}
  internal void CompareReference(bool enabled){
    // Clear shared integrators before exposing the changed mode.  This prevents
    // the GUI from comparing its first frame against stale data from the other mode.
    if(enabled)ResetMeter();comparingReference=enabled;
  }
  /// <summary>
  /// The delegates are created before their function pointers are taken. Inputs is the main pair
  /// plus one stereo pair per stem, 2+4*2=10. Process points at the additive path and Replacing at
  /// the overwriting one.
  /// </summary>
  internal unsafe VstPlugin(Dispatch host){
    this.host=host;dispatcher=Handle;setter=(e,i,v)=>Set(i,v);
    getter=(e,i)=>Get(i);replacing=(e,i,o,n)=>Process(i,o,n,false);additive=(e,i,o,n)=>Process(i,o,n,true);
    lifetime=GCHandle.Alloc(this);
    Effect=Marshal.AllocHGlobal(sizeof(Layout));
    *(Layout*)Effect=new Layout{Magic=0x56737450,Dispatcher=Pointer(dispatcher),Process=Pointer(additive),
      SetParam=Pointer(setter),GetParam=Pointer(getter),Replacing=Pointer(replacing),Programs=1,
      Parameters=parameters.Length,Inputs=2+StemNames.Length*2,Outputs=2,
      Flags=1|16|32,Instance=GCHandle.ToIntPtr(lifetime),Id=0x41524D53,Version=Version,IoRatio=1f};
    // Writes the editor bounds as 16-bit values at offsets 0, 2, 4 and 6: zero, zero, 690 and 760.
    Marshal.WriteInt16(rect,0,0);Marshal.WriteInt16(rect,2,0);Marshal.WriteInt16(rect,4,MasterEditor.ViewHeight);Marshal.WriteInt16(rect,6,MasterEditor.ViewWidth);Prepare();
  }
  private static IntPtr Pointer(Delegate callback){return Marshal.GetFunctionPointerForDelegate(callback);}
  /// <summary>
  /// Host callback opcodes the plug-in sends; in VST 2 the version query is 1.
  /// </summary>
  internal enum Host{Version=1}
  /// <summary>
  /// Rebuilds, for the current rate, what Process and the editor read, publishing each swapped
  /// reference with Volatile, and reports the engine's look-ahead to the host as the record's Delay.
  /// A running capture starts its frame count again with its new meter.
  /// </summary>
  private unsafe void Prepare(){
    MasterEngine next=new MasterEngine(rate);captureMeter=new MasterMeter(rate);frames=0;Volatile.Write(ref capturedFrames,0);
    Volatile.Write(ref meter,new MasterMeter(rate));Volatile.Write(ref comparisonTone,new TonalProfile(rate));
    for(int i=0;i<stems.Length;i++)Volatile.Write(ref stems[i],new StemChannel(rate));
    Volatile.Write(ref engine,next);((Layout*)Effect)->Delay=next.Latency;
  }
  /// <summary>
  /// The unsigned cast rejects negative and oversized indices in a single test, and such reads
  /// return 0.
  /// </summary>
  internal float Get(int i){return (uint)i>=(uint)parameters.Length?0:Volatile.Read(ref parameters[i]);}
  /// <summary>
  /// NaN is ignored and the old value stays. Every other value is clamped, infinities included: 1.4
  /// stores 1 and -3 stores 0.
  /// </summary>
  private void Set(int i,float value){if((uint)i<(uint)parameters.Length&&!float.IsNaN(value))Volatile.Write(ref parameters[i],value<0?0:value>1?1:value);}
  // Mouse and keyboard edits in a native host:
  // mutate our atomic value, then notify the host around the change.
  internal void Edit(int i,float value){
    Set(i,value);host.Invoke(Effect,43,i,IntPtr.Zero,IntPtr.Zero,0);
    // The host receives the value reread with Get, so it gets the clamped value and not the raw
    // argument.
    host.Invoke(Effect,0,i,IntPtr.Zero,IntPtr.Zero,Get(i));
    host.Invoke(Effect,44,i,IntPtr.Zero,IntPtr.Zero,0);
  }
  internal string ApplyMagic(){
    int frames=Volatile.Read(ref capturedFrames);float loudness=captureLoudness,peak=capturePeak;
    // At 44100 Hz three seconds is 132300 captured frames. On failure the prompt is returned and
    // capture keeps running.
    if(frames<rate*3||float.IsInfinity(loudness)||loudness<-55)return "Reproduza pelo menos 3 s de música audível antes de aplicar.";
    // Stops capture so the measurement behind the gain no longer changes.
    Interlocked.Exchange(ref captureRequest,-1);
    float elevation=Get(11)>=0.5f?MasterEngine.TruePeakMargin:0f;
    float threshold=MasterEngine.Value(4,Get(4))-elevation;
    // Magia sets an explicit closed-loop loudness target. The fixed +6 dB cap
    // is only a guard against implausible corrections from an incorrect report;
    // it is not an aggressiveness preset.
    float target=MasterEngine.Value(MasterEngine.LoudnessTarget,Get(MasterEngine.LoudnessTarget));
    float requestedGain=target-loudness;
    // Example: with target -14, loudness -20, threshold -1 and peak -3, requestedGain is 6 and
    // maxPeak is -1+2+3=4, so drive is 4; the result is always clamped to -12..+6.
    float maxPeak=threshold+2-peak,drive=Math.Max(-12,Math.Min(6,Math.Min(requestedGain,maxPeak)));
    // Repeated applies keep the Drive value from before the first apply, unless that Drive has
    // since been changed by hand.
    if(!canUndo||Get(0)!=suggestedDrive)previousDrive=Get(0);
    // Maps -12..+12 dB onto 0..1, so 4 dB gives 16/24≈0.667. The +6 clamp keeps this at or below
    // 0.75.
    suggestedDrive=(drive+12)/24f;
    Edit(0,suggestedDrive);
    canUndo=true;
    // With the example, -3+4+1=2 dB, which is above 1.5 and selects the warning about drum attack.
    float predictedPeak=Math.Max(0,peak+drive-threshold);
    // Any shortfall above 0.25 dB is labelled: as peak-limited when maxPeak is 6 or less, and
    // otherwise as the gain cap.
    string constraint=drive<requestedGain-.25f?(maxPeak<=6?"  |  limitado pelos picos":"  |  ganho máximo"):"";
    MagicReport=string.Format(
      "Trecho medido antes do Drive    {0:0.0} s\nLoudness integrado    {1:0.0} LUFS\nTrue peak    {2:0.0} dBTP\nDiferença entre pico e loudness (PLR)    {3:0.0} dB\n\nMeta da Magia    {4:0.0} LUFS\nGanho para alcançar a meta, antes da limitação    {5:+0.0;-0.0;0.0} dB\nDrive aplicado    {6:+0.0;-0.0;0.0} dB\nPico acima do teto interno após o ganho    {7:0.0} dB estimados\n\n",
      frames/rate,loudness,peak,peak-loudness,target,requestedGain,drive,predictedPeak)+(predictedPeak>1.5f?"Escute se a bateria perde ataque nos picos. Se isso acontecer, recue o Drive ou escolha uma meta mais baixa.":"Reproduza a faixa processada inteira e confira LUFS I e dBTP de saída. Use o A/B para decidir pelo som.");
    return string.Format("Drive {0:+0.0;-0.0;0.0} dB  |  {1:0.0} → {2:0.0} LUFS previstos{3}",drive,loudness,loudness+drive,constraint);
  }
  internal string UndoMagic(){
    Interlocked.Exchange(ref captureRequest,-1);
    if(!canUndo)return "Análise encerrada.";
    // Never discard a deliberate manual editorial change.  Magia-owned Drive changes
    // are restored.
    if(Get(0)==suggestedDrive){Edit(0,previousDrive);canUndo=false;MagicReport=null;return "Drive restaurado.";}
    canUndo=false;return "Drive editado manualmente e preservado.";
  }
  internal string CaptureStatus{get{float loudness=captureLoudness;double seconds=Volatile.Read(ref capturedFrames)/rate;
    return float.IsInfinity(loudness)?"Escutando a mix. Reproduza a música, incluindo a parte mais forte.":string.Format(
      "Analisando {0:0.0} s  |  {1:0.0} LUFS I  |  {2:0.0} dBTP antes do Drive",seconds,loudness,capturePeak);}}
  /// <summary>
  /// Results are cleared before the request is raised, so the status shows the listening prompt
  /// until Process publishes new values.
  /// </summary>
  internal void StartMagic(){captureLoudness=capturePeak=float.NegativeInfinity;MagicReport=null;Volatile.Write(ref capturedFrames,0);Interlocked.Exchange(ref captureRequest,1);}
  /// <summary>
  /// Also runs after a chunk load, because the restored Drive no longer relates to previousDrive.
  /// </summary>
  internal void InvalidateMagic(){Interlocked.Exchange(ref captureRequest,-1);Volatile.Write(ref capturedFrames,0);canUndo=false;MagicReport=null;}
  /// <summary>
  /// Non-finite samples and magnitudes under 1e-25 become 0, and the rest are clamped to ±1e6
  /// before they reach the engine and meters.
  /// </summary>
  private static float Clean(float sample){return float.IsNaN(sample)||float.IsInfinity(sample)||Math.Abs(sample)<1e-25f?0:Math.Max(-1e6f,Math.Min(1e6f,sample));}
  private unsafe void Process(float** input,float** output,int count,bool add){
    int request=Interlocked.Exchange(ref captureRequest,0);
    // A request is consumed once per block. A positive request restarts the meter and the frame
    // count; a negative one stops capture. capturedFrames is zeroed in both cases, so ApplyMagic
    // cannot reuse an old count.
    if(request!=0){captureActive=request>0?1:0;frames=0;if(captureActive!=0)captureMeter.Reset();Volatile.Write(ref capturedFrames,0);}
    for(int i=0;i<targets.Length;i++)targets[i]=Get(i);
    // An offline render (the host answers 4 to opcode 23) turns parameter 12's matched compare off.
    bool linked=targets[12]>=.5f&&((long)host.Invoke(Effect,23,0,IntPtr.Zero,IntPtr.Zero,0)==4);
    engine.Configure(targets,bypass,linked,MonitorBands);
    bool stemsActive=targets[10]>=.5f;
    // Each stem reads three parameters starting at 13; stem 2, for example, uses 19 to 21.
    if(stemsActive)for(int i=0;i<stems.Length;i++)stems[i].Configure(targets,MasterEngine.StemStart+i*3);
    // Use a coherent snapshot while analysing this block; the GUI may publish a new instance next block.
    MasterMeter leftRightMeter=Meter;TonalProfile tone=Volatile.Read(ref comparisonTone);bool compare=comparingReference;
    // While Original Mode bypasses the chain, keep the reduction meter at unity
    // and reset the meters whenever the mode changes.
    bool original=targets[5]>=.5f||bypass;
    if(Interlocked.Exchange(ref meterReset,0)!=0||original!=meterWasOriginal){
      leftRightMeter.Reset();tone.Reset();MeterPeak=-160;MeterReduction=0;meterWasOriginal=original;
    }
    // Over the block the loop keeps the largest output magnitude and the smallest limiter gain.
    float instantPeak=0,instantGain=1;
    for(int s=0;s<count;s++){
      float outL=ReadSample(input[0],s),outR=ReadSample(input[1],s),foldL=outL,foldR=outR;
      // Stem i is read from pins 2+2i and 3+2i. Its raw samples go into the fold sum, while
      // stems[i].Add mixes it into the output pair.
      if(stemsActive)for(int i=0;i<stems.Length;i++){int pin=2+i*2;float l=ReadSample(input[pin],s),r=ReadSample(input[pin+1],s);
        foldL+=l;foldR+=r;stems[i].Add(l,r,ref outL,ref outR);}
      float left,right;engine.Process(outL,outR,foldL,foldR,out left,out right);
      // Capture measures the engine's analysis signal rather than the output, which the status
      // text reports as the level before the Drive.
      if(captureActive!=0){captureMeter.Push(engine.AnalysisLeft,engine.AnalysisRight);frames++;}
      leftRightMeter.Push(left,right);if(compare)tone.Push(left,right);
      instantPeak=Math.Max(instantPeak,Math.Max(Math.Abs(left),Math.Abs(right)));
      // In original mode the gain stays at 1, so the reduction meter decays toward 0 dB.
      if(!original)instantGain=Math.Min(instantGain,engine.LimiterGain);
      output[0][s]=add?output[0][s]+left:left;
      output[1][s]=add?output[1][s]+right:right;
    }
    if(captureActive!=0&&frames>0){captureLoudness=captureMeter.Integrated;capturePeak=captureMeter.CurrentPeak;
      // Do not overwrite a newly requested analysis that arrived after this
      // block's entry flag read but before completion was published.
      if(Volatile.Read(ref captureRequest)==0)Volatile.Write(ref capturedFrames,(int)Math.Min(frames,int.MaxValue));}
    // Meters fall at 30 dB per second, so a 512-frame block at 44100 Hz decays them by about 0.35
    // dB. A new peak above the decayed value replaces it.
    if(count>0){float seconds=(float)(count*30/rate);MeterPeak=Math.Max(MasterEngine.Db(instantPeak),MeterPeak-seconds);
      MeterReduction=Math.Max(-MasterEngine.Db(instantGain),MeterReduction-seconds);
      MeterDeEss=original?0:engine.DeEssReduction;
      engine.Bands.Publish(seconds);for(int i=0;i<stems.Length;i++)stems[i].Publish(seconds,stemsActive);}
  }
  private static IntPtr Number(int value){return new IntPtr(value);}
  private static unsafe float ReadSample(float* buffer,int index){return buffer==null?0:Clean(buffer[index]);}
  /// <summary>
  /// Fills a 128-byte pin description: the name at offset 0, an int at 64 that is 3 for even
  /// indices and 1 for odd, and a short label at 72. Index 5, for example, gives "Bateria R" and
  /// "Bater R".
  /// </summary>
  private static unsafe IntPtr Pin(IntPtr ptr,int index,bool input){
    int count=input?2+StemNames.Length*2:2;
    if(ptr==IntPtr.Zero||(uint)index>=(uint)count)return IntPtr.Zero;
    for(int i=0;i<128;i++)((byte*)ptr)[i]=0;
    string bus=index<2?(input?"Principal":"Master"):StemNames[index/2-1],side=(index&1)==0?" L":" R";
    Write(ptr,bus+side,64);Marshal.WriteInt32(ptr,64,(index&1)==0?3:1);
    Write(IntPtr.Add(ptr,72),bus.Substring(0,Math.Min(5,bus.Length))+side,8);
    return Number(1);
  }
  private static IntPtr Write(IntPtr ptr,string value,int capacity){
    // Copies at most capacity-1 ASCII bytes and then a zero terminator, so long text is truncated.
    if(ptr==IntPtr.Zero)return IntPtr.Zero;byte[] bytes=System.Text.Encoding.ASCII.GetBytes(value);int n=Math.Min(capacity-1,bytes.Length);
    Marshal.Copy(bytes,0,ptr,n);Marshal.WriteByte(ptr,n,0);return Number(1);
  }
  private unsafe IntPtr Handle(IntPtr effect,int opcode,int index,IntPtr value,IntPtr ptr,float opt){
    // Every exception becomes a zero return, so no managed exception crosses into the host.
    try{switch(opcode){
      case 0:return Number(1);
      // Frees every unmanaged buffer and the instance handle, so the record must not be used after
      // this.
      case 1:CloseEditor();Marshal.FreeHGlobal(rect);Marshal.FreeHGlobal(state);Marshal.FreeHGlobal(Effect);Effect=IntPtr.Zero;lifetime.Free();return Number(1);
      case 5:
      case 29:return Write(ptr,"Master",24);
      case 6:return Write(ptr,index==4&&Get(11)>=.5f?"dBTP":MasterEngine.Unit(index),8);
      case 7:return Write(ptr,MasterEngine.Display(index,Get(index)),8);
      case 8:return (uint)index<(uint)parameters.Length?Write(ptr,MasterEngine.Names[index],8):IntPtr.Zero;
      // Rates outside 8000..384000 are ignored and the previous rate is kept.
      case 10:if(opt>=8000&&opt<=384000){rate=opt;Prepare();}return Number(1);
      case 11:return Number(1);
      case 12:if(value!=IntPtr.Zero)Prepare();return Number(1);
      case 13:if(ptr==IntPtr.Zero)return IntPtr.Zero;Marshal.WriteIntPtr(ptr,rect);return Number(1);
      case 14:if(ptr==IntPtr.Zero)return IntPtr.Zero;if(editor==null)editor=new MasterEditor(this,ptr);return Number(1);
      case 15:CloseEditor();return Number(1);
      case 23:
        if(ptr==IntPtr.Zero)return IntPtr.Zero;
        *(int*)state=StateId;for(int i=0;i<parameters.Length;i++)*((float*)state+1+i)=Get(i);
        Marshal.WriteIntPtr(ptr,state);return Number(4+parameters.Length*4);
      case 24:
        int bytes=value.ToInt32();
        if(ptr==IntPtr.Zero||bytes<4)return IntPtr.Zero;
        // The size must match the id exactly: a StemStateId chunk must be 4+25*4=104 bytes and
        // restores 25 parameters.
        int saved=*(int*)ptr,count=saved==PreviousStateId&&bytes==4+6*4?6:saved==StereoStateId&&bytes==4+10*4?10:saved==StemStateId&&bytes==4+25*4?25:saved==MagicStateId&&bytes==4+28*4?28:saved==PrecisionStateId&&bytes==4+44*4?44:0;
        if(saved==StateId&&bytes==4+parameters.Length*4)count=parameters.Length;
        // Reject chunks of unknown id or size.
        if(count==0)return IntPtr.Zero;
        // Values from the chunk still pass through the NaN check and the clamp in Set.
        for(int i=0;i<parameters.Length;i++)Set(i,i<count?*((float*)ptr+1+i):MasterEngine.Defaults[i]);
        InvalidateMagic();return Number(1);
      case 26:return Number((uint)index<(uint)parameters.Length?1:0);
      case 33:return Pin(ptr,index,true);
      case 34:return Pin(ptr,index,false);
      case 35:return Number(1);
      case 44:bypass=value!=IntPtr.Zero;return Number(1);
      case 45:return Write(ptr,"Ark Master",32);
      case 47:return Write(ptr,"BRASATO Softwares",64);
      case 48:return Write(ptr,"Ark Master",64);
      case 49:return Number(Version);
      case 51:return Number(Marshal.PtrToStringAnsi(ptr)=="bypass"?1:0);
      // Reports whatever latency the current engine instance exposes.
      case 52:return Number(engine.Latency);
      case 58:return Number(2400);
      case 71:
      case 72:return Number(1);
      default:return IntPtr.Zero;}}catch(Exception){return IntPtr.Zero;}
  }
  private void CloseEditor(){if(editor!=null){editor.Dispose();editor=null;}}
}
} // namespace
