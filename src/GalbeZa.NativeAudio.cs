/*
 * Streams raw 16-bit little-endian PCM through winmm waveOut using a ring of five unmanaged
 * buffers of about 50 ms each. The constructor opens the default device as 16-bit stereo,
 * allocates and prepares every header and data block, then queues the first chunks. The owner must
 * keep calling Pump, which refills each buffer the driver has marked done, and poll Finished to
 * learn when playback has drained. Dispose resets, unprepares, closes and frees in that order.
 * SevenAudioMix turns mono or multichannel input into stereo while ramping the per-side gain
 * across each chunk.
 */
using BepInEx;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using RoR2;
using RoR2.Audio;
using RoR2.Stats;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Diagnostics;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using EntityStates;
using RoR2.Achievements;
using RoR2.UI;

namespace GalbeZa {
/// <summary>Streams 16-bit PCM to the default output device through winmm waveOut, mixed to stereo with per-side gain.</summary>
internal sealed class NativeAudio:IDisposable{
 [DllImport("winmm.dll",EntryPoint="waveOutOpen")] static extern uint waveOutOpen(out IntPtr handle,uint device,ref WaveFormat format,IntPtr callback,IntPtr instance,uint flags);
 [DllImport("winmm.dll",EntryPoint="waveOutPrepareHeader")] static extern uint waveOutPrepareHeader(IntPtr handle,IntPtr header,uint size);
 [DllImport("winmm.dll",EntryPoint="waveOutWrite")] static extern uint waveOutWrite(IntPtr handle,IntPtr header,uint size);
 [DllImport("winmm.dll",EntryPoint="waveOutUnprepareHeader")] static extern uint waveOutUnprepareHeader(IntPtr handle,IntPtr header,uint size);
 [DllImport("winmm.dll",EntryPoint="waveOutReset")] static extern uint waveOutReset(IntPtr handle);
 [DllImport("winmm.dll",EntryPoint="waveOutClose")] static extern uint waveOutClose(IntPtr handle);
 /// <summary>
 /// Mirrors the WAVEFORMATEX layout; with Pack=2 the seven fields occupy 18 bytes with no padding.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Pack=2)] struct WaveFormat{internal ushort format,channels;internal uint rate,bytesPerSecond;internal ushort blockAlign,bits,extra;}
 struct WaveHeader{internal IntPtr data;internal uint length,recorded;internal IntPtr user;internal uint flags,loops;internal IntPtr next,reserved;}
 /// <summary>
 /// Done is the flag bit the driver sets in a header when it has finished with that buffer. At
 /// 48000 Hz, 0.05 s gives 2400 frames per chunk, so five buffers queue about 250 ms.
 /// </summary>
 const uint Done=1;internal const int Buffers=5;internal const float ChunkSeconds=.05f;
 static readonly uint HeaderSize=(uint)Marshal.SizeOf<WaveHeader>();
 IntPtr handle;readonly IntPtr[] headers=new IntPtr[Buffers],data=new IntPtr[Buffers];readonly bool[] queued=new bool[Buffers];
 readonly byte[] pcm;readonly short[] chunk;readonly int channels,frames,chunkFrames;readonly float volume;readonly bool loop;int position,next;bool ended;float left,right;
 internal NativeAudio(byte[] pcm,int channels,int rate,float volume,bool loop,float left,float right){
  this.pcm=pcm;this.channels=Mathf. Max(1,channels);this.loop=loop;this.volume=Mathf. Min(1,Mathf. Max(0,volume));this.left=left;this.right=right;
  // One frame holds one 16-bit sample per channel, so 96000 bytes of stereo input gives 24000
  // frames. Chunks are never shorter than 64 frames, and chunk holds interleaved left and right
  // samples.
  frames=pcm.Length/(2*this.channels);chunkFrames=Mathf. Max(64,(int)(rate*ChunkSeconds));chunk=new short[chunkFrames*2];
  // uint.MaxValue selects the wave mapper; no callback is passed, so completion is detected only
  // by polling header flags.
  try{WaveFormat format=new WaveFormat{format=1,channels=2,rate=(uint)rate,bytesPerSecond=(uint)(rate*4),blockAlign=4,bits=16};Check(waveOutOpen(out handle,uint.MaxValue,ref format,IntPtr.Zero,IntPtr.Zero,0),"open");
   // Each data block is chunkFrames*4 bytes (two 16-bit channels), and its header is prepared once
   // and reused for every later write.
   for(int i=0;i<Buffers;i++){data[i]=Marshal.AllocHGlobal(chunkFrames*4);headers[i]=Marshal.AllocHGlobal((int)HeaderSize);Marshal.StructureToPtr(new WaveHeader{data=data[i],length=(uint)(chunkFrames*4)},headers[i],false);Check(waveOutPrepareHeader(handle,headers[i],HeaderSize),"prepare");}
   Pump(left,right);
  }catch{Dispose();throw;}
 }
 static void Check(uint result,string stage){if(result!=0)throw new InvalidOperationException("Seven waveOut "+stage+" failed: "+result);}
 /// <summary>
 /// A buffer can be refilled if it was never queued or if the driver has set Done on it.
 /// </summary>
 bool IsFree(int i)=>!queued[i]||(Marshal.PtrToStructure<WaveHeader>(headers[i]).flags&Done)!=0;
 internal void Pump(float targetLeft,float targetRight){
  if(handle==IntPtr.Zero)return;
  while(!ended&&IsFree(next)){
   // Fill ramps from the previous gains to the new targets, and the targets become the starting
   // gains for the next chunk, so a gain change moves smoothly instead of jumping.
   int written=SevenAudioMix.Fill(pcm,channels,frames,loop,ref position,chunk,chunkFrames,volume,left,right,targetLeft,targetRight);left=targetLeft;right=targetRight;
   // Zero frames come back only when a non-looping source is exhausted or the source has no
   // frames; ended then stops further queuing.
   if(written==0){ended=true;break;}
   // The length is set to the bytes actually filled, and Done is cleared before the write so
   // IsFree cannot hand the buffer out again while the driver still owns it. next moves round the
   // ring, so buffers are always written in order.
   Marshal.Copy(chunk,0,data[next],written*2);WaveHeader header=Marshal.PtrToStructure<WaveHeader>(headers[next]);header.length=(uint)(written*4);header.flags&=~Done;Marshal.StructureToPtr(header,headers[next],false);Check(waveOutWrite(handle,headers[next],HeaderSize),"write");queued[next]=true;next=(next+1)%Buffers;
  }
 }
 /// <summary>
 /// True when the device was never opened or has been disposed, or once the source has ended and
 /// the driver has returned every buffer.
 /// </summary>
 internal bool Finished{get{if(handle==IntPtr.Zero)return true;if(!ended)return false;for(int i=0;i<Buffers;i++)if(!IsFree(i))return false;return true;}}
 public void Dispose(){
  // Reset makes the driver hand back all queued buffers, so that unprepare and close can follow.
  if(handle!=IntPtr.Zero){waveOutReset(handle);for(int i=0;i<Buffers;i++)if(headers[i]!=IntPtr.Zero)waveOutUnprepareHeader(handle,headers[i],HeaderSize);waveOutClose(handle);handle=IntPtr.Zero;}
  // Frees whatever blocks exist even after a partial constructor failure; zeroing the pointers
  // makes a repeated Dispose a no-op.
  for(int i=0;i<Buffers;i++){if(headers[i]!=IntPtr.Zero){Marshal.FreeHGlobal(headers[i]);headers[i]=IntPtr.Zero;}if(data[i]!=IntPtr.Zero){Marshal.FreeHGlobal(data[i]);data[i]=IntPtr.Zero;}}
 }
}
internal static class SevenAudioMix {
 /// <summary>
 /// The gain ramps linearly from the first frame to the last. For example, with 3 frames, fromLeft
 /// 0 and toLeft 1, the left gains are 0, 0.5 and 1. Mono input copies its left sample to the right
 /// side, and any channels past the second are skipped. A looping source wraps position back to 0
 /// mid-chunk.
 /// </summary>
 internal static int Fill(byte[] pcm,int channels,int frames,bool loop,ref int position,short[] output,int chunkFrames,float volume,float fromLeft,float fromRight,float toLeft,float toRight){
  if(frames<=0)return 0;int written=0;
  for(;written<chunkFrames;written++){
   if(position>=frames){if(!loop)break;position=0;}
   float ramp=chunkFrames>1?(float)written/(chunkFrames-1):1f;
   float l=(fromLeft+(toLeft-fromLeft)*ramp)*volume,r=(fromRight+(toRight-fromRight)*ramp)*volume;
   int offset=position*channels*2;float leftSample=(short)(pcm[offset]|pcm[offset+1]<<8),rightSample=channels>1?(short)(pcm[offset+2]|pcm[offset+3]<<8):leftSample;
   output[written*2]=Clip(leftSample*l);output[written*2+1]=Clip(rightSample*r);position++;
  }
  return written;
 }
 /// <summary>
 /// Rounds to the nearest value, then clamps into the 16-bit range, so loud gains saturate instead
 /// of wrapping.
 /// </summary>
 static short Clip(float v)=>(short)Math.Max(short.MinValue,Math.Min(short.MaxValue,Math.Round(v)));
}
}
