using System.Runtime.InteropServices;
namespace CyveZa;

internal static partial class RelayQuality
{
	private static void ApplyMicrophone()
	{
		if (!hosting)
		{
			// Leaving the host role gives the encoder back the bitrate it had before, and the next
			// hosting session looks for its encoder at once.
			if (microphone != null)
			{
				microphone.Bitrate = originalMicBitrate;
			}
			microphone = null;
			appliedMicrophone = IntPtr.Zero;
			lastMicBitrate = 0;
			nextMicrophoneScan = 0f;
			return;
		}
		// The capture pipeline can rebuild its encoder, so it is looked up again once a second.
		if (Time.unscaledTime >= nextMicrophoneScan)
		{
			nextMicrophoneScan = Time.unscaledTime + 1f;
			microphone = VoiceRoster.CaptureComms?._capture?._encoder?._encoder?.TryCast<Dissonance.Audio.Codecs.Opus.OpusEncoder>()?._encoder;
			if (microphone == null && Interlocked.Exchange(ref microphoneWarning, 1) == 0)
			{
				Plugin.Log.LogWarning("[VOICE QUALITY] Host microphone encoder not found; Host Voice Quality is not applied yet.");
			}
		}
		if (microphone == null)
		{
			return;
		}
		if (appliedMicrophone != microphone.Pointer)
		{
			appliedMicrophone = microphone.Pointer;
			originalMicBitrate = microphone.Bitrate;
			lastMicBitrate = 0;
		}
		int bitrate = Volatile.Read(ref microphoneBitrate);
		if (bitrate != lastMicBitrate)
		{
			microphone.Bitrate = bitrate;
			lastMicBitrate = bitrate;
		}
	}

	private sealed partial class Stream
	{
		internal unsafe bool Encode(Job job, int bitrate)
		{
			// Opus control 4028 resets the codec state, so a new speech session starts afresh.
			if (started && job.ChannelSession != channelSession)
			{
				Check(Native.DecoderCtl(decoder, 4028, 0));
				Check(Native.EncoderCtl(encoder, 4028, 0));
				started = false;
			}
			// The signed difference keeps the order across the 16-bit wrap of the sequence.
			if (started && (short)(job.Sequence - sequence) <= 0)
			{
				return false;
			}
			started = true;
			sequence = job.Sequence;
			channelSession = job.ChannelSession;
			if (bitrate != appliedBitrate)
			{
				Check(Native.EncoderCtl(encoder, 4002, bitrate));
				appliedBitrate = bitrate;
			}
			int length;
			fixed (byte* input = job.Data)
			{
				fixed (float* output = pcm)
				{
					fixed (byte* frame = encoded)
					{
						int decoded = Native.Decode(decoder, (nint)(input + job.AudioOffset), job.AudioLength, (nint)output, samples, 0);
						Check(decoded);
						length = Native.Encode(encoder, (nint)output, decoded, (nint)frame, encoded.Length);
						Check(length);
					}
				}
			}
			// The frame is the last field of the packet, so the new packet ends with it; its
			// big-endian length sits in the two bytes before it.
			byte[] packet = new byte[job.AudioOffset + length];
			Buffer.BlockCopy(job.Data, 0, packet, 0, job.AudioOffset);
			Buffer.BlockCopy(encoded, 0, packet, job.AudioOffset, length);
			packet[job.AudioOffset - 2] = (byte)(length >> 8);
			packet[job.AudioOffset - 1] = (byte)length;
			job.Data = packet;
			job.OutputAudioLength = length;
			job.Reencoded = true;
			LastUsed = job.Submitted;
			return true;
		}
		public void Dispose()
		{
			if (decoder != IntPtr.Zero)
			{
				Native.DestroyDecoder(decoder);
				decoder = IntPtr.Zero;
			}
			if (encoder != IntPtr.Zero)
			{
				Native.DestroyEncoder(encoder);
				encoder = IntPtr.Zero;
			}
		}
	}

	private static partial class Native
	{
		internal static void Load(string path)
		{
			if (library != IntPtr.Zero)
			{
				return;
			}
			LibraryHandle source = new LibraryHandle
			{
				handle = NativeLibrary.Load(path)
			};
			CreateEncoder = Export<NewEncoder>("opus_encoder_create", ref source);
			CreateDecoder = Export<NewDecoder>("opus_decoder_create", ref source);
			DestroyEncoder = Export<Destroy>("opus_encoder_destroy", ref source);
			DestroyDecoder = Export<Destroy>("opus_decoder_destroy", ref source);
			Encode = Export<EncodeFrame>("opus_encode_float", ref source);
			Decode = Export<DecodeFrame>("opus_decode_float", ref source);
			EncoderCtl = Export<Control>("opus_encoder_ctl", ref source);
			DecoderCtl = Export<Control>("opus_decoder_ctl", ref source);
			PacketChannels = Export<Channels>("opus_packet_get_nb_channels", ref source);
			PacketSamples = Export<Samples>("opus_packet_get_nb_samples", ref source);
			// The handle is kept only once every export resolved, so a broken library is tried again.
			library = source.handle;
		}
	}
}
