/*
 * Exercises the audio layer with tests that each build their own objects: DTMF tone generation and
 * detection, sound-device listing, AudioManager recording and playback with its events, G.711
 * slicing of a played message, and mixer control levels. Tests that start a recorder or player
 * wait on reset events set from the manager's callbacks, each with a five-second limit. They stop
 * the device in a finally block, so a failed assertion still releases it. Lists shared with
 * callback threads are read and written only under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FenviVo.Audio;
using Xunit;

namespace FenviVo.Tests.Audio
{
	/// <summary>
	/// Device, mixer, codec and DTMF jobs, run through the AudioApi stand-in (stubs/AudioApi).
	/// Every recorder and player is stopped before its test ends.
	/// </summary>
	public class DeviceTests
	{
		[Fact]
		public void DtmfBuffersOfEveryKeyAreDetectedAsThatKeyOncePerHeldTone()
		{
			WavePlayerRecorder player = new WavePlayerRecorder(WavePlayerRecorder.eConfig.cPlayer);
			foreach (char key in "1234567890*#")
			{
				// A fresh detector for each key, because the detector keeps state between calls.
				DTMFDetector detector = new DTMFDetector();
				byte[] tone = player.GetDtmfBuffer(key, false);
				Assert.Equal(1600, tone.Length);
				Assert.Equal(key, detector.DetectTone(tone, 8000));
				// The same tone fed again gives '\0', so a held tone is reported once, not once
				// per buffer.
				Assert.Equal('\0', detector.DetectTone(tone, 8000));
				Assert.Equal('\0', detector.DetectTone(new byte[1600], 8000));
				// After a silent buffer the detector reports the key anew, and the buffer made
				// with the flag set still decodes to the same key.
				Assert.Equal(key, detector.DetectTone(player.GetDtmfBuffer(key, true), 8000));
			}
			// A character outside the twelve keys gets no buffer.
			Assert.Null(player.GetDtmfBuffer('x', false));
		}

		[Fact]
		public void QuerySoundDevicesListsTheDevicesItCounts()
		{
			string[] devices = null;
			// The names come back through the ref array and the count as the result, so the two
			// must agree.
			uint count = WavePlayerRecorder.QuerySoundDevices(WavePlayerRecorder.eConfig.cRecorder, ref devices);

			Assert.True(count > 0);
			Assert.Equal((int)count, devices.Length);
			WavePlayerRecorder recorder = new WavePlayerRecorder(WavePlayerRecorder.eConfig.cRecorder, devices[0]);
			Assert.Equal(devices[0], recorder.Name);
			// The stand-in opens its one device for any name, an empty one too.
			Assert.Equal(devices[0], new WavePlayerRecorder(WavePlayerRecorder.eConfig.cRecorder, "").Name);
		}

		/// <summary>
		/// Each expected length is traced from the flags: 320 mono bytes stay 320; 640 stereo bytes
		/// come back as 320 with or without AGC; with G711 the 320 is halved again to 160.
		/// </summary>
		[Theory]
		[InlineData(320, false, false, false, 320)]
		[InlineData(640, true, true, false, 320)]
		[InlineData(640, true, false, true, 160)]
		public void AudioManagerRecordsFramesAndRaisesItsFrameEvent(int frameLength, bool stereo, bool agc, bool g711, int expected)
		{
			AudioManager manager = new AudioManager();
			if (g711)
				manager.Codec = new G711();
			List<byte[]> frames = new List<byte[]>();
			ManualResetEvent started = new ManualResetEvent(false), gotFrames = new ManualResetEvent(false);
			manager.RecordingStarted += delegate { started.Set(); };
			// Runs on the recorder's thread, so the list is locked here and when it is read below.
			manager.FrameRecordFinished += delegate(byte[] frame)
			{
				lock (frames)
				{
					frames.Add(frame);
					// Signalling at the third frame guarantees three frames to check; more may
					// arrive before StopRecorder.
					if (frames.Count == 3)
						gotFrames.Set();
				}
			};
			manager.UseAGC = agc;
			try
			{
				Assert.True(manager.Record(frameLength, stereo));
				Assert.True(started.WaitOne(5000));
				Assert.True(gotFrames.WaitOne(5000));
				Assert.True(manager.IsActive(WavePlayerRecorder.eConfig.cRecorder));
			}
			finally
			{
				manager.StopRecorder();
			}
			Assert.False(manager.IsActive(WavePlayerRecorder.eConfig.cRecorder));
			lock (frames)
			{
				Assert.All(frames, f => Assert.Equal(expected, f.Length));
				// A nonzero peak in the third frame shows that the recorded device yields sound,
				// not only silence.
				Assert.True(VAD.GetBuffMaxLevel(frames[2]) > 0);
			}
		}

		[Fact]
		public void StopRecorderReturnsTrueWhenTheRecorderStops()
		{
			AudioManager manager = new AudioManager();
			Assert.True(manager.Record(320, false));
			Assert.True(manager.StopRecorder());
			Assert.False(manager.IsActive(WavePlayerRecorder.eConfig.cRecorder));
		}

		[Fact]
		public void AudioManagerPlaysAFileAndQueuedFramesAtTheFormatsPace()
		{
			AudioManager manager = new AudioManager();
			string wav = Pcm.Wav(new byte[1600]);
			ManualResetEvent fileDone = new ManualResetEvent(false), framesDone = new ManualResetEvent(false);
			List<uint> ids = new List<uint>();
			manager.FilePlayFinished += delegate { fileDone.Set(); };
			// Both file and frame playback raise this event with an id, and a file reports id 0.
			manager.FramePlayFinished += delegate(uint id)
			{
				lock (ids)
				{
					ids.Add(id);
					// Id 8 belongs to the second queued frame, so once it appears both frames have
					// played.
					if (ids.Contains(8))
						framesDone.Set();
				}
			};
			Stopwatch watch = Stopwatch.StartNew();
			try
			{
				Assert.True(manager.Play(wav));
				Assert.True(fileDone.WaitOne(5000));
				// 1600 bytes of 8000 Hz 16-bit mono last 100 ms.
				Assert.True(watch.ElapsedMilliseconds >= 90);
				// Two more 100 ms frames queued back to back bring the total to 300 ms, which is
				// checked as 280 to allow for timer slack.
				Assert.True(manager.Play(new byte[1600], 7));
				Assert.True(manager.Play(new byte[1600], 8));
				Assert.True(framesDone.WaitOne(5000));
				Assert.True(watch.ElapsedMilliseconds >= 280);
			}
			finally
			{
				manager.StopPlayer();
				File.Delete(wav);
			}
			lock (ids)
			{
				// The ids come in play order: the file's 0, then the frames in the order they were
				// queued.
				Assert.Equal(new uint[] { 0, 7, 8 }, ids.ToArray());
			}
		}

		[Fact]
		public void FilePlayFinishedIsRaisedForFilesOnlyWhicheverPlayMadeThePlayer()
		{
			AudioManager manager = new AudioManager();
			string wav = Pcm.Wav(new byte[800]);
			int files = 0;
			AutoResetEvent played = new AutoResetEvent(false);
			manager.FilePlayFinished += delegate { Interlocked.Increment(ref files); };
			// AutoResetEvent consumes each signal, so every WaitOne below waits for the play
			// started just before it.
			manager.FramePlayFinished += delegate { played.Set(); };
			try
			{
				Assert.True(manager.Play(new byte[800], 1));
				Assert.True(played.WaitOne(5000));
				Assert.True(manager.Play(wav));
				Assert.True(played.WaitOne(5000));
				Assert.True(manager.Play(new byte[800], 2));
				Assert.True(played.WaitOne(5000));
			}
			finally
			{
				// No callback runs after StopPlayer returns.
				manager.StopPlayer();
				File.Delete(wav);
			}
			// Of the three plays only the file raised FilePlayFinished, whether or not an earlier
			// frame play had already made the player.
			Assert.Equal(1, files);
		}

		[Fact]
		public void PlayMessageSendsTheFileAsCompressedSlicesInsteadOfRecordedFrames()
		{
			AudioManager manager = new AudioManager();
			manager.Codec = new G711();
			byte[] pcm = Pcm.Sine(500, 12000, 400);
			string wav = Pcm.Wav(pcm);
			List<byte[]> slices = new List<byte[]>();
			manager.FrameRecordFinished += delegate(byte[] frame) { slices.Add(frame); };
			try
			{
				// PlayMessage returns only after all slices are raised, since they are checked
				// without any wait.
				manager.PlayMessage(wav, 1);
			}
			finally
			{
				File.Delete(wav);
			}

			// 1000 bytes of PCM in 320-byte G.711 frames: three whole slices and a 40-byte rest.
			Assert.Equal(new[] { 160, 160, 160, 20 }, slices.ConvertAll(s => s.Length).ToArray());
			// The second slice covers PCM bytes 320 to 639; decoded, each sample stays within 512
			// of the source, which allows for A-law quantization.
			short[] decoded = ALawDecoder.ALawDecode(slices[1]);
			for (int i = 0; i < decoded.Length; i++)
				Assert.InRange(decoded[i] - BitConverter.ToInt16(pcm, 320 + 2 * i), -512, 512);
		}

		[Fact]
		public void MixerSetsControlsAsAFractionOfTheirMaximum()
		{
			const uint WAVEIN = 7, MICROPHONE = 0x1003, VOLUME = 0x50030001, MUTE = 0x20010002;
			Mixer mixer = new Mixer();
			// The microphone starts muted; setting its level switches the mute off.
			Mixer.EnableMixerControl(0, WAVEIN, MICROPHONE, MUTE, true);

			// Half of the 65535 maximum is 32767.5, stored truncated as 32767.
			Assert.True(mixer.SetControlValue(Mixer.eControl.cMic, 0.5));
			Assert.Equal(32767u, Mixer.GetMixerControlValue(0, WAVEIN, MICROPHONE, VOLUME));
			Assert.Equal(0u, Mixer.GetMixerControlValue(0, WAVEIN, MICROPHONE, MUTE));
			Assert.True(mixer.SetControlValue(Mixer.eControl.cVolume, 1.0));
			Assert.Equal(65535u, Mixer.GetMixerControlValue(0, Mixer.MIXERLINE_COMPONENTTYPE_DST_SPEAKERS, Mixer.NO_SOURCE, VOLUME));
			// A quarter of 65535 is 16383.75, stored as 16383.
			Assert.True(mixer.SetControlValue(Mixer.eControl.cWave, 0.25));
			Assert.Equal(16383u, Mixer.GetMixerControlValue(0, Mixer.MIXERLINE_COMPONENTTYPE_DST_SPEAKERS, Mixer.MIXERLINE_COMPONENTTYPE_SRC_WAVEOUT, VOLUME));
			Assert.False(mixer.EnableControl(Mixer.eControl.cWave, true));
			// A mixer built with Int32.MaxValue sets no control and reports false.
			Assert.False(new Mixer(Int32.MaxValue).SetControlValue(Mixer.eControl.cMic, 0.5));
		}
	}
}
