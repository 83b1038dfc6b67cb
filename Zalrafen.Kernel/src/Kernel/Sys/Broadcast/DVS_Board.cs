/*
 * Drives a DVS video board as a broadcast output and, optionally, as a capture source. The
 * constructor opens the device and builds a video mode from the configured standard, rate and
 * operation mode, then sets it. It then creates and starts the output FIFO, plus an input
 * pass-through FIFO when keying internally, and finally configures the watchdog and genlock.
 * FrameDone copies each rendered surface into system memory and queues it on the output FIFO.
 * ReceiveInputs and UploadInputs walk the array built by InitializeInputs, so that method must run
 * before them. GetDvsMode is shared by the board and each nested DVS_Input, so capture uses the
 * same raster and rate as output.
 */
using System;
using System.Runtime.Remoting;
namespace Zalrafen.Kernel.Sys.Broadcast
{
internal class DVS_Board:BroadcastBoard
{
internal const string MODULE="DVS";
DVS_Configuration config;
DVS.DvsDevice dvs;
int boardIndex;
protected DVS.DvsFIFO videoOutFifo,videoThruFifo;
/// <summary>
/// True whenever any internal-key bit is set in the operation mode.
/// </summary>
protected override bool AlphaFullRange{get{return (this.Config.OperationMode&BoardOperationModes.InternalKeyMask)!=0;}}
public DVS_Board(BoardDescriptor bd,DVS_Configuration config,int index):base(bd,config)
{
this.config=config;
boardIndex=index;
dvs=new DVS.DvsDevice(DVS_Vendor.GetSetupString(boardIndex),DVS.DvsOpenProgram.Application,DVS.DvsOpenType.Default,4242);
try{
// Multi-channel input is requested only without internal keying and when licensed; a failure is
// logged and construction continues.
if(!InternalKey&&dvs.License[DVS.DvsLicensed.MultiDevice])
{
dvs.MultiChannel=DVS.DvsMultiChannel.Input;
}
}catch(Exception e){
VLog.Error(MODULE,"Couldn't activate MultiChannel mode on inputs",e,VPopup.Never);
}
DVS.DvsMode mode;
mode=DVS.DvsMode.PAL;
if(InternalKey)
{
mode|=DVS.DvsMode.AUDIO_8CHANNEL;
}
DVS.DvsMode format;
// An unsupported standard and rate pair aborts construction with InvalidOperationException.
if(GetDvsMode(out format))
{
mode|=format;
}
else
{
throw new System.InvalidOperationException(string.Format("unsupported video format",config.VideoFormat));
}
// Keyed modes add an alpha-carrying YUV 4:2:2 format. Internal keying also picks the on-board
// mixer: premultiplied for additive, plain AB for multiplicative.
switch(config.OperationMode)
{
case BoardOperationModes.Fullscreen:
mode=mode;
break;
case BoardOperationModes.InternalKeyMultiplicative:
mode=mode|DVS.DvsMode.COLOR_YUV422A;
dvs.AlphaMixer=DVS.DvsAlphaMixer.AB;
break;
case BoardOperationModes.ExternalKeyAdditive:
case BoardOperationModes.ExternalKeyMultiplicative:
mode=mode|DVS.DvsMode.COLOR_YUV422A;
break;
case BoardOperationModes.InternalKeyAdditive:
mode=mode|DVS.DvsMode.COLOR_YUV422A;
dvs.AlphaMixer=DVS.DvsAlphaMixer.AB_Premultiplied;
break;
}
// Frame storage is added here, so it applies in every operation mode.
dvs.SetVideoMode(mode|DVS.DvsMode.STORAGE_FRAME);
// With internal keying, a FIFO on the default input starts before the output FIFO, which writes to
// video channel B to match the AB mixer chosen above.
switch(config.OperationMode)
{
case BoardOperationModes.Fullscreen:
videoOutFifo=dvs.CreateFIFO(dvs.Jacks.DefaultOutput,DVS.DvsDmaMode.AutoDMA);
videoOutFifo.Start();
break;
case BoardOperationModes.ExternalKeyAdditive:
case BoardOperationModes.ExternalKeyMultiplicative:
videoOutFifo=dvs.CreateFIFO(dvs.Jacks.DefaultOutput,DVS.DvsDmaMode.AutoDMA);
videoOutFifo.Start();
dvs[DVS.DvsOption.IOMODE]=3;
dvs[DVS.DvsOption.OUTPUTPORT]=0;
break;
case BoardOperationModes.InternalKeyAdditive:
case BoardOperationModes.InternalKeyMultiplicative:
dvs[DVS.DvsOption.IOMODE]=3;
videoThruFifo=dvs.CreateFIFO(dvs.Jacks.DefaultInput,DVS.DvsDmaMode.AutoDMA);
videoThruFifo.Start();
videoOutFifo=dvs.CreateFIFO(dvs.Jacks.DefaultOutput,DVS.DvsDmaMode.AutoDMA,DVS.DvsFifoFlags.Video_B);
videoOutFifo.Start();
videoOutFifo.SetSanityLevel(DVS.DvsFifoSanityLevel.Fatal);
break;
}
// Disables the hardware watchdog; any failure to set these properties is ignored.
try{
dvs.HardwareWatchdogTrigger=DVS.DvsHardwareWatchdog.None;
dvs.HardwareWatchdogTimeout=0;
dvs.HardwareWatchdogAction=DVS.DvsHardwareWatchdog.None;
}catch{}
// Genlock failures are only logged as a warning, so construction still completes.
try{
dvs.SyncInput=(DVS.DvsSyncInput)config.GenlockSource.Value;
dvs.SyncHDelay=config.GenlockH;
dvs.SyncVDelay=config.GenlockV;
}catch(System.Exception e){
VLog.Warning(MODULE,"error setting up genlock source",e,VPopup.DesignOnly);
}
}
/// <summary>
/// Only withKey picks the shader pair; progressive is not consulted.
/// </summary>
protected override void GetShaderResourceNames(bool progressive,bool withKey,out string srcOutput,out string srcAlphaPreview)
{
if(withKey)
{
srcOutput="Broadcast.DVS.CSC_AV208ips.fx";
srcAlphaPreview="Broadcast.DVS.CSC_AV208ips_A.fx";
}
else
{
srcOutput="Broadcast.DVS.CSC_V208ips.fx";
srcAlphaPreview="Broadcast.DVS.CSC_V208ips_A.fx";
}
}
protected override void FrameDone(SlimDX.Direct3D9.Surface yuvkSurface)
{
// A failed sanity check stops and resets the FIFO, waits one vertical sync and drops this frame;
// the next call restarts it through Start.
if(!videoOutFifo.SanityCheck())
{
videoOutFifo.Stop(true);
videoOutFifo.Reset();
videoOutFifo.VSyncWait();
}
else
{
videoOutFifo.Start();
vDevice.Device.GetRenderTargetData(yuvkSurface,sysMemFrame);
var data=sysMemFrame.LockRectangle(SlimDX.Direct3D9.LockFlags.None);
try
{
// ReduceOutputDepth trims the queue towards config.BufferSize and returns the depth. When keying
// internally, a depth below 5 is topped up by sending this frame repeatedly, e.g. depth 3 gives
// 5-3+2 = 4 copies.
int count=1;
if(!InternalKey)
{
videoOutFifo.ReduceOutputDepth(config.BufferSize);
}
else
{
int depth=videoOutFifo.ReduceOutputDepth(config.BufferSize);
if(depth<5)
{
count=5-depth+2;
}
}
for(int i=0;i<count;i++)
{
DVS.DvsBuffer buffer;
if(!InternalKey)
{
buffer=videoOutFifo.GetBuffer(DVS.DvsFifoFlags.Video_A|DVS.DvsFifoFlags.Audio_1,true);
}
else
{
buffer=videoOutFifo.GetBuffer(DVS.DvsFifoFlags.Video_B|DVS.DvsFifoFlags.Key|DVS.DvsFifoFlags.KeyFill|DVS.DvsFifoFlags.ByPass,true);
}
// PutBuffer runs in finally, so the buffer goes back even if filling it throws. Plain output fills
// video A; keyed output fills video B with bypass and clears A.
try
{
if(!InternalKey)
{
buffer.SetVideoA(data.Data.DataPointer,data.Pitch*frameSize.Height);
buffer.SetVideoB(System.IntPtr.Zero,0);
buffer.ClearAudio();
}
else
{
buffer.ByPass(1,65535);
buffer.SetVideoA(System.IntPtr.Zero,0);
buffer.SetVideoB(data.Data.DataPointer,data.Pitch*frameSize.Height);
buffer.ClearAudio();
}
}
finally
{
buffer.PutBuffer();
}
}
}
finally
{
sysMemFrame.UnlockRectangle();
}
}
}
/// <summary>
/// Returns false for any pair not listed, leaving mode as PAL. Note that 1080i at 50.00 maps to the
/// 25I mode.
/// </summary>
bool GetDvsMode(out DVS.DvsMode mode)
{
VideoStandard streamFormat=config.VideoFormat.Standard;
VideoRate streamRate=config.VideoFormat.Rate;
mode=DVS.DvsMode.PAL;
if(streamFormat==VideoStandard.SD_PAL&&streamRate==VideoRate.R_50_00){
mode=DVS.DvsMode.PAL;
}else if(streamFormat==VideoStandard.SD_NTSC&&streamRate==VideoRate.R_59_94){
mode=DVS.DvsMode.NTSC;
}else if(streamFormat==VideoStandard.HD_720p&&streamRate==VideoRate.R_50_00){
mode=DVS.DvsMode.SMPTE296_50P;
}else if(streamFormat==VideoStandard.HD_720p&&streamRate==VideoRate.R_59_94){
mode=DVS.DvsMode.SMPTE296_59P;
}else if(streamFormat==VideoStandard.HD_720p&&streamRate==VideoRate.R_60_00){
mode=DVS.DvsMode.SMPTE296_60P;
}else if(streamFormat==VideoStandard.HD_1080i&&streamRate==VideoRate.R_50_00){
mode=DVS.DvsMode.SMPTE274_25I;
}else if(streamFormat==VideoStandard.HD_1080i&&streamRate==VideoRate.R_59_94){
mode=DVS.DvsMode.SMPTE274_29I;
}else if(streamFormat==VideoStandard.HD_1080i&&streamRate==VideoRate.R_60_00){
mode=DVS.DvsMode.SMPTE274_30I;
}else if(streamFormat==VideoStandard.HD_1080p&&streamRate==VideoRate.R_25_00){
mode=DVS.DvsMode.SMPTE274_25P;
}else if(streamFormat==VideoStandard.HD_1080p&&streamRate==VideoRate.R_29_97){
mode=DVS.DvsMode.SMPTE274_29P;
}else if(streamFormat==VideoStandard.HD_1080p&&streamRate==VideoRate.R_30_00){
mode=DVS.DvsMode.SMPTE274_30P;
}
else{
return false;
}
return true;
}
protected override BroadcastBoard.Input[] Inputs{get{return inputs;}}
DVS_Input[] inputs;
/// <summary>
/// One input exists when jack A is present, and two when jack B is also present and multi-device is
/// licensed. No input objects are created while keying internally, and a failed constructor is
/// logged and leaves its slot null.
/// </summary>
public override void InitializeInputs()
{
int count;
if(dvs.Jacks.InputA!=null)
count=1;
else
count=0;
if(count==1&&dvs.License[DVS.DvsLicensed.MultiDevice]&&dvs.Jacks.InputB!=null)count=2;
inputs=new DVS_Input[count];
for(int i=0;i<count;i++)
{
try
{
if(i==0&&InternalKey)continue;
if(InternalKey)continue;
inputs[i]=new DVS_Input(this,i);
}
catch(System.Exception e)
{
VLog.Error(MODULE,"Error initialising video input",e,VPopup.DesignOnly);
}
}
}
protected override void ReceiveInputs()
{
// Null slots are skipped, and errors are logged per input, so one failing input does not stop the
// rest.
for(int i=0;i<inputs.Length;i++)
{
try
{
if(inputs[i]!=null)
inputs[i].ReceiveFrame();
}
catch(System.Exception e)
{
VLog.Error(MODULE,"error receiving input frame",e,VPopup.Never);
}
}
}
protected override void UploadInputs()
{
for(int i=0;i<inputs.Length;i++)
{
try
{
if(inputs[i]!=null)inputs[i].ConvertYUV2RGB();
}
catch(System.Exception e)
{
VLog.Error(MODULE,"error receiving input frame",e,VPopup.Never);
}
}
}
/// <summary>
/// Captures from jack A (index 0) or B (index 1). The unique ID is, for example, "DVS,0,1" for
/// board 0, input 1.
/// </summary>
class DVS_Input:BroadcastBoard.Input
{
DVS_Board board;
DVS.DvsFIFO fifo;
int index;
bool running;
bool signal;
string uniqueID;
public override string UniqueID{get{return uniqueID;}}
public DVS_Input(DVS_Board board,int index):base(board)
{
this.board=board;
this.index=index;
uniqueID=String.Format("DVS,{0},{1}",board.boardIndex,index);
DVS.DvsMode mode;
// The result is ignored; the board constructor has already thrown for unsupported formats.
board.GetDvsMode(out mode);
mode=mode;
mode=mode|DVS.DvsMode.STORAGE_FRAME;
if(this.index==0)
{
board.dvs.Jacks.InputA[DVS.DvsOption.VIDEOMODE]=(int)mode;
board.dvs.Jacks.InputA[DVS.DvsOption.IOMODE]=0;
fifo=board.dvs.CreateFIFO(board.dvs.Jacks.InputA,DVS.DvsDmaMode.AutoDMA,DVS.DvsFifoFlags.None);
}
else if(this.index==1)
{
board.dvs.Jacks.InputB[DVS.DvsOption.VIDEOMODE]=(int)mode;
board.dvs.Jacks.InputB[DVS.DvsOption.IOMODE]=0;
fifo=board.dvs.CreateFIFO(board.dvs.Jacks.InputB,DVS.DvsDmaMode.AutoDMA,DVS.DvsFifoFlags.None);
}
else
{
throw new System.ArgumentException("invalid input index");
}
fifo.SetSanityLevel(DVS.DvsFifoSanityLevel.Fatal);
Continue();
}
/// <summary>
/// Pause and ReceiveFrame both lock the instance, so the FIFO is never stopped mid-transfer.
/// Continue only sets the flag; ReceiveFrame restarts the FIFO itself.
/// </summary>
public override void Pause()
{
if(running&&fifo!=null)
{
try
{
lock(this)
{
running=false;
fifo.Stop(true);
fifo.Reset();
}
}
catch{}
}
}
public override void Continue()
{
running=true;
}
public override NoneDirectShowVideoInputStatus Status
{
get
{
// Running is checked first, so a paused input reports Stopped even without a signal.
if(!running)return NoneDirectShowVideoInputStatus.Stopped;
if(!signal)return NoneDirectShowVideoInputStatus.NoSignal;
return NoneDirectShowVideoInputStatus.Running;
}
}
public override bool ReceiveFrame()
{
lock(this)
{
if(!running)return false;
try
{
if(!fifo.SanityCheck())
{
fifo.Stop(true);
fifo.Reset();
signal=false;
return false;
}
else
{
fifo.Start();
// Skips to the newest frame: it yields while the queue is empty, discards older buffers while more
// than one is queued and stops at exactly one. With 3 buffers available, two are dropped. An
// invalid discarded buffer counts as no signal.
while(true)
{
DVS.DvsFifoStatus status=fifo.GetStatus();
if(status.BuffersAvailable<1)
{
System.Threading.Thread.Sleep(0);
}
else if(status.BuffersAvailable==1)
{
break;
}
else
{
DVS.DvsBuffer dropped=fifo.GetBuffer(DVS.DvsFifoFlags.Video_A|DVS.DvsFifoFlags.Video_B,false);
if(!dropped.Valid)
{
signal=false;
return false;
}
dropped.SetVideoA(System.IntPtr.Zero,0);
dropped.PutBuffer();
}
}
bool more=false;
// The remaining buffer is transferred into the locked system-memory YUV surface, which is uploaded
// to the GPU surface after unlocking; only then is signal set.
var sysMem=sfMemYUV.LockRectangle(SlimDX.Direct3D9.LockFlags.None);
try
{
DVS.DvsBuffer buffer=fifo.GetBuffer(DVS.DvsFifoFlags.Video_A|DVS.DvsFifoFlags.Audio_1,false);
if(buffer.Valid)
{
try
{
buffer.SetVideoA(sysMem.Data.DataPointer,sysMem.Pitch*textureSize.Height);
more=true;
}
finally
{
buffer.PutBuffer();
}
}
}
finally
{
sfMemYUV.UnlockRectangle();
}
if(more)
{
vDevice.Device.UpdateSurface(sfMemYUV,sfGpuYUV);
signal=true;
return true;
}
}
}
catch(System.Exception e)
{
// Exceptions are logged and fall through to report no signal.
VLog.Warning(MODULE,"error receiving input frame",e,VPopup.Never);
}
signal=false;
return false;
}
}
}
}
}
