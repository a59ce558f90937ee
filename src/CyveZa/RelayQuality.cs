/*
 * Relays guest voice through a background Opus re-encoder at a lower bitrate, while the host's own
 * microphone bitrate is set separately. Tick runs on the main thread each frame and does several
 * jobs. It decides whether a worker should exist for the current bitrate, drains the worker's
 * error and result queues, and logs throughput. Submit hands jobs to the worker's bounded queue.
 * The worker thread owns one decoder/encoder Stream per name and connection pair, and returns
 * finished jobs through a concurrent queue. Errors come back the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
namespace CyveZa;
/// <summary>
/// Keeps host playback at voice wire Bitrate while guests stream the same voice with lower outbound traffic.
/// </summary>
internal static partial class RelayQuality
{
	/// <summary>
	/// Created and replaced only by Tick and Reset on the main thread; Submit reads it to decide
	/// whether jobs can be queued.
	/// </summary>
	private static Worker worker;
	/// <summary>
	/// Last bitrate Tick acted on; zero means not relaying, so Reset forces the next Tick to
	/// rebuild.
	/// </summary>
	private static int applied;
	private static volatile bool hosting;
	/// <summary>
	/// Set when loading the library or starting the worker threw, so Recompress reports false until
	/// the bitrate changes or Reset runs.
	/// </summary>
	private static bool unavailable;
	private static float nextWarning;
	private static float nextStatistics;
	private static long inputBytes;
	private static long outputBytes;
	private static int reencodedFrames;
	private static int fallbackFrames;
	internal static bool Recompress
	{
		get
		{
			return hosting && worker != null && !unavailable;
		}
	}
	internal static void Tick()
	{
		// hosting is volatile because Recompress may be read off the main thread; both come from
		// VoiceRoster.Enabled each frame.
		bool relaying = hosting = VoiceRoster.Enabled;
		Volatile.Write(ref microphoneBitrate, Plugin.HostVoiceBitrate);
		ApplyMicrophone();
		// Only a changed bitrate triggers any worker work, so a steady setting costs one
		// comparison per frame.
		int bitrate = relaying ? Plugin.VoiceBitrate : 0;
		if (bitrate != applied)
		{
			bool hadWorker = worker != null;
			// Bitrates from 1 to 16999 keep the existing worker and retune it in place; zero or
			// 17000 and above tear it down and relay original packets.
			if (worker != null && bitrate > 0 && bitrate < 17000)
			{
				worker.SetBitrate(bitrate);
			}
			else
			{
				worker?.Stop();
				worker = null;
				unavailable = false;
				// Example: a change from 0 to 12000 loads the library and starts a worker, while a
				// change to 20000 leaves worker null.
				if (bitrate > 0 && bitrate < 17000)
				{
					try
					{
						Native.Load(Path.Combine(Application.dataPath, "Plugins", "x86_64", "opus.dll"));
						worker = new Worker(bitrate);
					}
					catch (Exception exception)
					{
						unavailable = true;
						Plugin.Log.LogWarning($"[VOICE QUALITY] Guest recompression unavailable; preserving original packets: {exception.Message}");
					}
				}
			}
			bool hasWorker = worker != null;
			// Guest quality state resets only when relaying continues across the change but a
			// worker appeared or vanished. For example, going from 12000 with a worker to 20000
			// without one resets it.
			if (applied > 0 && bitrate > 0 && hadWorker != hasWorker)
			{
				VoiceRoster.ResetGuestQuality();
			}
			applied = bitrate;
			// Counters restart so the next statistics line covers only the new bitrate.
			inputBytes = outputBytes = 0;
			reencodedFrames = fallbackFrames = 0;
			nextStatistics = Time.unscaledTime + 10f;
			if (bitrate > 0)
			{
				Plugin.Log.LogInfo($"[VOICE QUALITY] Guest target {Plugin.VoicePercentage}% ({bitrate}bps); relay {(Recompress ? "background recompression" : "original packets")}.");
			}
		}
		if (worker == null)
		{
			return;
		}
		string error;
		// Every queued error is drained, but at most one is logged per 10 seconds and the rest are
		// discarded.
		while (worker.Errors.TryDequeue(out error))
		{
			if (Time.unscaledTime >= nextWarning)
			{
				nextWarning = Time.unscaledTime + 10f;
				Plugin.Log.LogWarning("[VOICE QUALITY] " + error);
			}
		}
		while (worker.Completed.TryDequeue(out var job))
		{
			inputBytes += job.AudioLength;
			// Frames that were not re-encoded count their original length as output, so the logged
			// ratio reflects what was actually sent.
			outputBytes += job.Reencoded ? job.OutputAudioLength : job.AudioLength;
			if (job.Reencoded)
			{
				reencodedFrames++;
			}
			else
			{
				fallbackFrames++;
			}
			VoiceRoster.FinishQuality(job);
		}
		// Statistics log at most every 10 seconds and only after at least one frame finished.
		if (Time.unscaledTime >= nextStatistics && reencodedFrames + fallbackFrames > 0)
		{
			nextStatistics = Time.unscaledTime + 10f;
			Plugin.Log.LogDebug($"[VOICE QUALITY] Payload bytes {inputBytes} -> {outputBytes}; reencoded={reencodedFrames}, original fallbacks={fallbackFrames}.");
			inputBytes = outputBytes = 0;
			reencodedFrames = fallbackFrames = 0;
		}
	}
	/// <summary>
	/// Returns false only when no worker exists, so the caller must forward the original packet
	/// itself.
	/// </summary>
	internal static bool Submit(Job job)
	{
		if (worker == null)
		{
			return false;
		}
		// Stamped with Stopwatch ticks so the worker can discard jobs older than 0.2 seconds.
		job.Submitted = Stopwatch.GetTimestamp();
		// TryAdd fails at once when 128 jobs are pending. The job is then dropped, yet true is
		// still returned so the caller does not also forward it.
		if (!worker.Input.TryAdd(job) && Time.unscaledTime >= nextWarning)
		{
			nextWarning = Time.unscaledTime + 10f;
			Plugin.Log.LogWarning("[VOICE QUALITY] Encoder queue full; dropping voice instead of building latency. Set quality to 100% to disable guest recompression.");
		}
		return true;
	}
	/// <summary>
	/// Also clears applied, so the next Tick with relaying on starts a fresh worker.
	/// </summary>
	internal static void Reset()
	{
		worker?.Stop();
		worker = null;
		applied = 0;
		hosting = false;
		unavailable = false;
	}
	internal sealed class Job
	{
		internal ushort Source;
		internal ushort Sequence;
		internal byte ChannelSession;
		internal string Name;
		internal nint Connection;
		internal uint Session;
		internal byte[] Data;
		internal int AudioOffset;
		internal int AudioLength;
		internal int Rate;
		internal int Samples;
		internal ushort[] Recipients;
		internal float At;
		internal float Loss;
		internal bool Fec;
		internal bool Reencoded;
		internal int OutputAudioLength;
		internal long Submitted;
	}
	/// <summary>
	/// Single consumer thread; streams and unsupported are touched only from Run, so they need no
	/// locking.
	/// </summary>
	private sealed class Worker
	{
		private int bitrate;
		private volatile bool stopped;
		internal readonly BlockingCollection<Job> Input = new BlockingCollection<Job>(128);
		internal readonly ConcurrentQueue<Job> Completed = new ConcurrentQueue<Job>();
		internal readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
		/// <summary>
		/// One codec state per name and connection pair, because each voice needs its own decoder
		/// and encoder history.
		/// </summary>
		private readonly Dictionary<(string Name, nint Connection), Stream> streams = new Dictionary<(string, nint), Stream>();
		/// <summary>
		/// Keys whose stream once threw stay pass-through for this worker's lifetime.
		/// </summary>
		private readonly HashSet<(string Name, nint Connection)> unsupported = new HashSet<(string, nint)>();
		internal Worker(int bitrate)
		{
			this.bitrate = bitrate;
			new Thread(Run)
			{
				// Background thread, so a pending queue cannot keep the process alive.
				IsBackground = true,
				Name = "Big Lobbies voice quality"
			}.Start();
		}
		internal void SetBitrate(int value)
		{
			// Run reads this with Volatile.Read for each job, so a new bitrate applies from the
			// next encoded frame.
			Volatile.Write(ref bitrate, value);
		}
		internal void Stop()
		{
			stopped = true;
			try
			{
				// Ends GetConsumingEnumerable in Run; ObjectDisposedException means Run already
				// finished and disposed Input.
				Input.CompleteAdding();
			}
			catch (ObjectDisposedException)
			{
			}
		}
		private void Run()
		{
			try
			{
				foreach (Job job in Input.GetConsumingEnumerable())
				{
					if (stopped)
					{
						break;
					}

					// Stale jobs are dropped without reaching Completed, so they are neither
					// re-encoded nor forwarded.
					if ((double)(Stopwatch.GetTimestamp() - job.Submitted) / Stopwatch.Frequency > 0.2)
					{
						continue;
					}
					var key = (job.Name, job.Connection);
					if (unsupported.Contains(key))
					{
						Completed.Enqueue(job);
						continue;
					}
					try
					{
						if (!streams.TryGetValue(key, out var stream))
						{
							streams[key] = stream = new Stream(job, bitrate);
						}
						// A false result leaves the job out of Completed, so that frame is not
						// delivered.
						if (stream.Encode(job, Volatile.Read(ref bitrate)))
						{
							Completed.Enqueue(job);
						}
					}
					catch (Exception ex)
					{
						// A single stream must never compromise another player, and any codec error falls back
						// to the original packet.
						if (streams.Remove(key, out var failed))
						{
							failed.Dispose();
						}
						unsupported.Add(key);
						if (Errors.IsEmpty)
						{
							Errors.Enqueue("Recompression failed for a voice stream; forwarding original frame: " + ex.Message);
						}
						Completed.Enqueue(job);
					}
					if (streams.Count <= 0)
					{
						continue;
					}
					// Keys are collected first because a Dictionary cannot be changed while it is
					// being enumerated.
					List<(string, nint)> idle = null;
					foreach (var entry in streams)
					{
						// Streams unused for more than 15 seconds of Stopwatch ticks, measured
						// against this job's timestamp, are disposed.
						if (job.Submitted - entry.Value.LastUsed > Stopwatch.Frequency * 15)
						{
							(idle ??= new List<(string, nint)>()).Add(entry.Key);
						}
					}
					if (idle == null)
					{
						continue;
					}
					foreach (var idleKey in idle)
					{
						streams[idleKey].Dispose();
						streams.Remove(idleKey);
					}
				}
			}
			finally
			{
				// Runs on the worker thread after Stop or a fault; it frees native codec handles,
				// discards unprocessed jobs and disposes the queue.
				foreach (Stream stream in streams.Values)
				{
					stream.Dispose();
				}
				streams.Clear();
				while (Input.TryTake(out _))
				{
				}
				Input.Dispose();
			}
		}
	}
	private sealed partial class Stream : IDisposable
	{
		private nint decoder;
		private nint encoder;
		private readonly int rate;
		private readonly int samples;
		private readonly float[] pcm;
		private ushort sequence;
		private byte channelSession;
		private bool started;
		private int appliedBitrate;
		internal long LastUsed;
		/// <summary>
		/// Output buffer of 1276 bytes, reused for every frame of this stream.
		/// </summary>
		private readonly byte[] encoded = new byte[1276];
		internal Stream(Job job, int bitrate)
		{
			rate = job.Rate;
			samples = job.Samples;
			// Only 48000 Hz frames of 1 to 5760 samples are accepted; anything else throws and
			// marks the key unsupported.
			if (rate != 48000 || samples <= 0 || samples > 5760)
			{
				throw new InvalidOperationException("Unsupported Opus frame format.");
			}
			pcm = new float[5760];
			try
			{
				decoder = Native.CreateDecoder(rate, 1, out var error);
				if (decoder == IntPtr.Zero || error != 0)
				{
					throw new InvalidOperationException("Opus decoder: " + error);
				}

				encoder = Native.CreateEncoder(rate, 1, 2048, out error);
				if (encoder == IntPtr.Zero || error != 0)
				{
					throw new InvalidOperationException("Opus encoder: " + error);
				}

				Check(Native.EncoderCtl(encoder, 4002, bitrate));
				appliedBitrate = bitrate;
				Check(Native.EncoderCtl(encoder, 4012, job.Fec ? 1 : 0));
			}
			catch
			{
				// Frees whichever handle was already created before rethrowing, so a half-built
				// stream does not leak.
				Dispose();
				throw;
			}
		}
		/// <summary>
		/// Negative native return codes become exceptions, which Run turns into the original-packet
		/// fallback.
		/// </summary>
		private static void Check(int result)
		{
			if (result < 0)
			{
				throw new InvalidOperationException("Opus error " + result);
			}
		}
	}
	private static partial class Native
	{
		private static nint library;
		internal static NewEncoder CreateEncoder;
		internal static NewDecoder CreateDecoder;
		internal static Destroy DestroyEncoder;
		internal static Destroy DestroyDecoder;
		internal static EncodeFrame Encode;
		internal static DecodeFrame Decode;
		internal static Control EncoderCtl;
		internal static Control DecoderCtl;
		internal static Channels PacketChannels;
		internal static Samples PacketSamples;
		/// <summary>
		/// Binds a named export of the loaded library to a Cdecl delegate of type T.
		/// </summary>
		internal static T Export<T>(string name, ref LibraryHandle source) where T : Delegate
		{
			return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(source.handle, name));
		}
		[StructLayout(LayoutKind.Auto)]
		internal struct LibraryHandle
		{
			public nint handle;
		}
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int Channels(nint packet);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int Control(nint handle, int request, int value);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int DecodeFrame(nint handle, nint input, int length, nint pcm, int capacity, int fec);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void Destroy(nint handle);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int EncodeFrame(nint handle, nint pcm, int samples, nint output, int capacity);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate nint NewDecoder(int rate, int channels, out int error);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate nint NewEncoder(int rate, int channels, int application, out int error);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int Samples(nint packet, int length, int rate);
	}

	/// <summary>
	/// Overwritten every Tick from Plugin.HostVoiceBitrate through Volatile.Write.
	/// </summary>
	private static int microphoneBitrate = 17000;

	private static Dissonance.Audio.Codecs.Opus.OpusNative.OpusEncoder microphone;

	private static nint appliedMicrophone;

	private static int originalMicBitrate;

	private static int lastMicBitrate;

	private static int microphoneWarning;

	private static float nextMicrophoneScan;
}
