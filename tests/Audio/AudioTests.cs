/*
 * Unit tests for the audio code: the A-law and mu-law codecs, the voice activity detector, the
 * frame level history, automatic gain control, and extracting PCM from WAV files. Each test builds
 * its input with the Pcm helpers: 16-bit little-endian mono sine frames, or temporary WAV files
 * that the test deletes. A frame of 160 samples (320 bytes) lasts 20 ms at 8000 Hz, and the VAD,
 * history and AGC tests count time in those frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FenviVo.Audio;
using Xunit;

namespace FenviVo.Tests.Audio
{
	/// <summary>Frames and WAV files the tests make: 8000 Hz 16-bit mono PCM.</summary>
	internal static class Pcm
	{
		/// <summary>
		/// Returns samples * 2 bytes. For example, 160 samples give a 320-byte, 20 ms frame.
		/// </summary>
		public static byte[] Sine(int samples, int amplitude, double hz)
		{
			byte[] frame = new byte[samples * 2];
			for (int i = 0; i < samples; i++)
			{
				// At 400 Hz a cycle is 8000 / 400 = 20 samples, so sample 5 falls on the crest and
				// the frame's peak equals the amplitude exactly.
				short s = (short)(amplitude * Math.Sin(2 * Math.PI * hz * i / 8000));
				// Low byte first, then high byte (little-endian), which is how the code under test
				// reads the frame.
				frame[2 * i] = (byte)s;
				frame[2 * i + 1] = (byte)(s >> 8);
			}
			return frame;
		}

		public static string Wav(byte[] data)
		{
			string file = Path.GetTempFileName();
			using (BinaryWriter w = new BinaryWriter(File.Create(file)))
			{
				// Writes the 44-byte PCM header: the RIFF size is 36 plus the data length, the fmt
				// chunk is 16 bytes, and the byte rate is 8000 samples × 2 bytes = 16000.
				w.Write(new char[] { 'R', 'I', 'F', 'F' }); w.Write(36 + data.Length);
				w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
				w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000);
				w.Write((short)2); w.Write((short)16);
				w.Write(new char[] { 'd', 'a', 't', 'a' }); w.Write(data.Length);
				w.Write(data);
			}
			return file;
		}
	}

	public class CodecTests
	{
		[Theory]
		[InlineData(0, 0xD5, 8)]
		[InlineData(-1, 0x55, -8)]
		[InlineData(1000, 0xFA, 1008)]
		[InlineData(32767, 0xAA, 32256)]
		[InlineData(-32768, 0x2A, -32256)]
		public void ALawKnownCodes(int pcm, int code, int decoded)
		{
			Assert.Equal((byte)code, ALawEncoder.ALawEncode(pcm));
			Assert.Equal((short)decoded, ALawDecoder.ALawDecode((byte)code));
		}

		[Fact]
		public void ALawRoundTripOfEverySampleStaysWithinHalfAStep()
		{
			// Every 16-bit pattern once. Casting i to short later covers -32768 through 32767.
			byte[] pcm = new byte[65536 * 2];
			for (int i = 0; i < 65536; i++)
			{
				pcm[2 * i] = (byte)i;
				pcm[2 * i + 1] = (byte)(i >> 8);
			}
			byte[] decoded;
			ALawDecoder.ALawDecode(ALawEncoder.ALawEncode(pcm), out decoded);

			for (int i = 0; i < 65536; i++)
			{
				int x = (short)i, y = (short)(decoded[2 * i] | decoded[2 * i + 1] << 8);
				// The allowed error is at least 8 and grows with the magnitude. For x = 1000 it is
				// 1000 / 32 = 31; for x = 100 it is 8.
				Assert.True(Math.Abs(x - y) <= Math.Max(8, Math.Abs(x) / 32), x + " -> " + y);
			}
		}

		[Theory]
		[InlineData(0xFF, 0)]
		[InlineData(0x7F, 0)]
		[InlineData(0x80, 32124)]
		[InlineData(0x00, -32124)]
		[InlineData(0x8F, 16764)]
		[InlineData(0xF0, 120)]
		[InlineData(0x6F, -132)]
		public void MuLawKnownCodes(int code, int pcm)
		{
			byte[] decoded;
			MuLawDecoder.MuLawDecode(new byte[] { (byte)code }, out decoded);
			// Checks that the single-byte decoder and the array decoder give the same sample.
			Assert.Equal((short)pcm, MuLawDecoder.MuLawDecode((byte)code));
			Assert.Equal((short)pcm, BitConverter.ToInt16(decoded, 0));
		}
	}

	public class LevelTests
	{
		[Fact]
		public void VadHoldsActivityThroughItsHangoverAndDropsAtOnceOnZeros()
		{
			VAD vad = new VAD(8000);
			byte[] loud = Pcm.Sine(160, 10000, 400), quiet = Pcm.Sine(160, 5, 400);
			Assert.Equal(eAudioActivity.aActive, vad.Process(loud, 0f));

			// 20 ms frames: quiet ones stay active until 0.7 s of quiet has built up.
			for (int i = 1; i <= 35; i++)
			{
				Assert.Equal(eAudioActivity.aActive, vad.Process(quiet, 0f));
				Assert.Equal(eAudioActivity.aSilent, vad.PureActivity);
			}
			// The 36th quiet frame (720 ms of quiet) is past the hangover.
			Assert.Equal(eAudioActivity.aSilent, vad.Process(quiet, 0f));

			Assert.Equal(eAudioActivity.aActive, vad.Process(loud, 0f));
			// An all-zero frame drops to silent straight after a loud one, with no hangover.
			Assert.Equal(eAudioActivity.aSilent, vad.Process(new byte[320], 0f));
		}

		[Fact]
		public void NewVadUsesTheStaticThresholdWhileNoValleyIsKnown()
		{
			// No valley is known yet (it starts at short.MaxValue), so the threshold is 132.
			Assert.Equal(eAudioActivity.aSilent, new VAD(8000).Process(new byte[320], 0.5f));
		}

		[Fact]
		public void FrameHistoryPeakExpiresAndAverageForgetsFramesPastItsSpan()
		{
			FrameHistory history = new FrameHistory(2.0, 8000);
			history.UpdateHistory(new Frame { lengthBytes = 320, maxLevel = 1000, activity = eAudioActivity.aActive });
			// Twenty quiet 20 ms frames follow, so the peak frame is 400 ms old.
			for (int i = 1; i <= 20; i++)
				history.UpdateHistory(new Frame { lengthBytes = 320, maxLevel = 100, activity = eAudioActivity.aSilent });
			// The peak is 400 ms old: it lasts until older than 20% of the 2 s span.
			Assert.Equal(1000, history.RecentPeakLevel);
			history.UpdateHistory(new Frame { lengthBytes = 320, maxLevel = 100, activity = eAudioActivity.aSilent });
			Assert.Equal(100, history.RecentPeakLevel);
			// (1000 + 21 × 100) / 22 frames.
			Assert.Equal(3100.0 / 22, history.RecentAverageLevel, 6);
			Assert.Equal(140, history.RecentValleyLevel);
			// 21 silent frames × 20 ms.
			Assert.Equal(TimeSpan.FromMilliseconds(420), history.TimeSinceLastActiveFrame);

			// 100 frames fill the 2 s span, so the loud first frame leaves the average.
			for (int i = 22; i < 100; i++)
				history.UpdateHistory(new Frame { lengthBytes = 320, maxLevel = 100, activity = eAudioActivity.aSilent });
			// The loop above adds 78 frames, bringing the total to 100.
			Assert.Equal(100.0, history.RecentAverageLevel, 6);
		}

		[Fact]
		public void AgcRaisesQuietFramesTowardsTheNormalizedLevelWithoutPassingIt()
		{
			AGC agc = new AGC(320, 8000);
			agc.RecordingVolume = 32768;
			agc.Enabled = true;
			byte[] quiet = Pcm.Sine(160, 1000, 400);

			int last = 0;
			for (int i = 0; i < 12; i++)
			{
				int peak = VAD.GetBuffMaxLevel(agc.Process(quiet));
				// The peak must rise on every frame and never go above NormalizedLevel.
				Assert.InRange(peak, last + 1, agc.NormalizedLevel);
				last = peak;
			}
			Assert.InRange(last, 24000, 25000);
			// The factor falls at once for a loud frame, so its peak is not pushed past the level.
			Assert.InRange(VAD.GetBuffMaxLevel(agc.Process(Pcm.Sine(160, 30000, 400))), 20000, 25000);

			agc.Enabled = false;
			agc.VADEnabled = true;
			// With AGC off and VAD on, a silent frame gives null instead of a buffer.
			Assert.Null(agc.Process(new byte[320]));
		}
	}

	public class WaveFileTests
	{
		[Fact]
		public void ExtractPcmDataStripsTheHeader()
		{
			byte[] data = { 1, 2, 3, 4, 5 };
			string wav = Pcm.Wav(data), headerOnly = Pcm.Wav(new byte[0]), shortFile = Path.GetTempFileName();
			// 43 bytes is one byte short of the 44-byte header, so extraction gives null here. A
			// header with no data gives an empty array instead.
			File.WriteAllBytes(shortFile, new byte[43]);
			try
			{
				Assert.Equal(data, WavePlayerRecorder.ExtractPcmData(wav));
				Assert.Empty(WavePlayerRecorder.ExtractPcmData(headerOnly));
				Assert.Null(WavePlayerRecorder.ExtractPcmData(shortFile));
				Assert.Null(WavePlayerRecorder.ExtractPcmData(shortFile + ".missing"));
			}
			finally
			{
				File.Delete(wav);
				File.Delete(headerOnly);
				File.Delete(shortFile);
			}
		}
	}
}
