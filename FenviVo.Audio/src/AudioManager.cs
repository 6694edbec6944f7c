/*
 * Wraps one playback device and one recording device, each created on demand by
 * InitPlayerRecorder, and turns their device callbacks into this class's own events. Each recorded
 * frame goes through ProcessFrame: in stereo mode the channels are split, the left one is checked
 * for DTMF tones and echo-cancelled against the right. The frame then goes through optional gain
 * control or VAD and optional codec compression before FrameRecordFinished is raised, and
 * AudioActivityChanged fires only when activity flips. PlayMessage pushes a compressed file
 * through the same recorded-frame event at near real-time pace while live frames are suppressed.
 * Record must run after UseAGC or UseVAD is set, because it decides whether an AGC object exists
 * at all.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using FenviVo.Events;
using FenviVo.Generic;

namespace FenviVo.Audio
{
	//high-level audio manager
	public class AudioManager
	{
		//audio manager events
		public delegate void RecordStartHandler();
		public event RecordStartHandler RecordingStarted;

		public delegate void RecordFrameFinishHandler(byte[] frame);
		public event RecordFrameFinishHandler FrameRecordFinished;
	
		public delegate void PlayFrameFinishHandler(uint frameId);
		public event PlayFrameFinishHandler FramePlayFinished;
		
		public delegate void PlayFileFinishHandler();
		public event PlayFileFinishHandler FilePlayFinished;
		
		public delegate void AudioActivityHandler(eAudioActivity activity);
		public event AudioActivityHandler AudioActivityChanged;
		
		public delegate void DtmfDetectionHandler(char tone);
		public event DtmfDetectionHandler DtmfDetected;
		

		/// <summary>
		/// Both stay null until first use; Play creates the player lazily, while Record and the
		/// device-name setters always create a new device.
		/// </summary>
		private WavePlayerRecorder	_player			= null;
		private WavePlayerRecorder	_recorder		= null;
		private AGC					_agc			= null;
		private ICodec				_codec			= null;
		private bool				_loopedPlay		= false;
		/// <summary>
		/// The last activity reported to listeners, so that only changes raise
		/// AudioActivityChanged.
		/// </summary>
		private eAudioActivity		_lastFrameActivity = eAudioActivity.aSilent;

		private string _waveInDevName;
		private string _waveOutDevName;
		/// <summary>
		/// Set by Record; it selects the echo-cancelling path in ProcessFrame.
		/// </summary>
		private bool _stereo = false;

		private AEC _aec = null;
		private bool _vadEnabled = false;
		private bool _nrEnabled = false;
		private bool _agcEnabled = false;
		private DTMFDetector _dtmfDetector = null;

		public AudioManager(string waveInDeviceName, string waveOutDeviceName)
		{
			_waveInDevName = waveInDeviceName;
			_waveOutDevName = waveOutDeviceName;
			// One canceller, configured once for 8 kHz 16-bit mono, serves every stereo frame; the
			// 8000 passed to DTMF detection in RemoveEcho matches this rate.
			_aec = new AEC();
			AECOptions options = new AECOptions();
			options.algoType = eAlgorithmType.aSubband;
			options.echotail = 5;
			options.modes.adaptation = eAdaptation.aFullAdapt;
			options.modes.antiHowling = eAntiHowling.aDisabled;
			options.modes.nlp = eNLP.nDisabled;
			options.modes.toneDisabling = eToneDisabling.tDisabled;
			options.modes.zeroCoeff= eZeroCoeff.zDisabled;
			options.pcmType.channels=1;
			options.pcmType.bitsPerSample = 16;
			options.pcmType.sampleFrequency = 8000;
			_aec.SetOptions(options);
		}

		/// <summary>
		/// Uses the default device name for both input and output.
		/// </summary>
		public AudioManager()
			: this(WavePlayerRecorder.DEFAULT_AUDIO_DEVICE_NAME, WavePlayerRecorder.DEFAULT_AUDIO_DEVICE_NAME)
		{
		}

		~AudioManager()
		{
			StopPlayer();
			StopRecorder();
			_player = null;
			_recorder = null;
		}


		/*************************************************************************/
		/*					Player-recorder configuration init					 */
		/*************************************************************************/
		private void AddListeners(WavePlayerRecorder.eConfig config)
		{
			// The player gets only the per-frame finished handler; the recorder gets the started
			// and frame-finished handlers. InitPlayerRecorder calls this once for each new device.
			switch (config)
			{
				case WavePlayerRecorder.eConfig.cPlayer:
					_player.WaveOutPlayFrameFinished += new WaveOutDeviceEventHandler(OnPlayFrameFinishedEvent); 
					break;
				case WavePlayerRecorder.eConfig.cRecorder:
					_recorder.WaveInRecordStarted += new WaveInDeviceEventHandler(OnRecordStartedEvent);
					_recorder.WaveInRecordFrameFinished += new WaveInDeviceEventHandler(OnRecordFrameFinishedEvent);
					break;
			}
		}


		/// <summary>
		/// Removing a newly built delegate works because delegates with the same target and method
		/// compare equal.
		/// </summary>
		private void ResetEvents(WavePlayerRecorder.eConfig eventsType)
		{
			switch (eventsType)
			{
				case WavePlayerRecorder.eConfig.cPlayer:
					_player.WaveOutPlayFrameFinished -= new WaveOutDeviceEventHandler(OnPlayFrameFinishedEvent); 
					break;
				case WavePlayerRecorder.eConfig.cRecorder:
					_recorder.WaveInRecordStarted -= new WaveInDeviceEventHandler(OnRecordStartedEvent);
					_recorder.WaveInRecordFrameFinished -= new WaveInDeviceEventHandler(OnRecordFrameFinishedEvent);
					break;
			}
		}
	
		private void InitPlayer()
		{
			InitPlayerRecorder(WavePlayerRecorder.eConfig.cPlayer);
		}

		private void InitRecorder()
		{
			InitPlayerRecorder(WavePlayerRecorder.eConfig.cRecorder);
		}

		private void InitPlayerRecorder(WavePlayerRecorder.eConfig config)
		{
			// Any existing device of the same kind is closed before it is replaced.
			WavePlayerRecorder pr = GetPlayerRecorder(config);
			if (pr != null)
				pr.Close();

			string dev = null;
			switch (config)
			{
				case WavePlayerRecorder.eConfig.cPlayer: dev = _waveOutDevName; break;
				case WavePlayerRecorder.eConfig.cRecorder: dev = _waveInDevName;
	
					// Starting from silent means the first active frame of a new recording raises
					// AudioActivityChanged.
					_lastFrameActivity = eAudioActivity.aSilent;
						
					break;
			}
			pr = new WavePlayerRecorder(config, dev);

			switch (config)
			{
				case WavePlayerRecorder.eConfig.cPlayer: _player = pr; break;
				case WavePlayerRecorder.eConfig.cRecorder: _recorder = pr; break;
			}
				
			AddListeners(config);
		}

		/*************************************************************************/
		/*								Audio activity							 */
		/*************************************************************************/
		public bool Record(int frameLength, bool stereo)
		{
			bool retVal = true;

			// Every call builds a fresh recorder, so Record can be repeated with a different
			// stereo setting.
			InitRecorder();
			_recorder.SetPhoneAudioFormat(stereo);
			
			_stereo = stereo;
			if (_agcEnabled || _vadEnabled)
			{					
				// The AGC works on one channel, so a stereo frame length is halved: a frameLength
				// of 640 gives the AGC 320, matching the echo-cancelled frame size.
				_agc = new AGC(stereo ? frameLength/2 : frameLength, (int)_recorder.GetAudioFormat().nSamplesPerSec);
				_agc.Enabled = _agcEnabled;
				_agc.VADEnabled = _vadEnabled;
			}
			else
			{
				_agc = null;
			}


			if (!_recorder.Record(frameLength))
			{					
				retVal = false;
			}	
			if (retVal)
			{
				// A new detector starts with no remembered tone, so the first key pressed in a
				// recording is reported.
				_dtmfDetector = new DTMFDetector();				
			}

			return retVal;
		}

		public bool Play(string fileName)
		{
			bool retVal = true;

			if (_player == null)
				InitPlayer();
			// The file-finished handler is attached (once) for each file played, whichever call
			// made the player, and detached again when a buffer is played.
			_player.WaveOutPlayFrameFinished -= new WaveOutDeviceEventHandler(OnPlayFileFinishedEvent);
			_player.WaveOutPlayFrameFinished += new WaveOutDeviceEventHandler(OnPlayFileFinishedEvent);

			// Files are played with frame id 0, and looping follows LoopedPlay at the moment of
			// the call.
			if (!_player.Play(fileName, _loopedPlay, 0))
				retVal = false;

			return retVal;
		}

		public bool Play(byte[] buff, uint frameId)
		{
			bool retVal = true;

			if (_player == null)
				InitPlayer();
			_player.WaveOutPlayFrameFinished -= new WaveOutDeviceEventHandler(OnPlayFileFinishedEvent);

			// The frameId comes back through FramePlayFinished once the device finishes this
			// buffer.
			if (!_player.Play(buff, _loopedPlay, frameId))
			{
				retVal = false;
			}

			return retVal;
		}

		public bool Play(byte[] buff)
		{
			return Play(buff, 0);
		}

		public bool StopPlayer()
		{
			return StopPlayerRecorder(WavePlayerRecorder.eConfig.cPlayer);
		}

		public bool StopRecorder()
		{
			return StopPlayerRecorder(WavePlayerRecorder.eConfig.cRecorder);
		}

		private WavePlayerRecorder GetPlayerRecorder(WavePlayerRecorder.eConfig config)
		{
			// Null means that kind of device was never created; the callers treat it as nothing to
			// stop or inactive.
			WavePlayerRecorder retVal = null;

			switch (config)
			{
				case WavePlayerRecorder.eConfig.cPlayer: retVal = _player; break;
				case WavePlayerRecorder.eConfig.cRecorder: retVal = _recorder; break;
			}

			return retVal;
		}
			
		private bool StopPlayerRecorder(WavePlayerRecorder.eConfig config)
		{
			bool retVal = true;

			WavePlayerRecorder pr = GetPlayerRecorder(config);

			if (pr != null)
			{
				// Returns false when Stop fails, and true when there is no device.
				if (!pr.Stop())
				{
					retVal = false;
				}				
			}

			return retVal;
		}

		/// <summary>
		/// Activity depends only on whether a result frame exists: with AGC, a null from Process
		/// (for example, when VAD drops the frame) makes it silent. Compressed size is input length
		/// divided by the codec ratio, for example 320 bytes at ratio 8 giving 40 bytes.
		/// </summary>
		private eAudioActivity ProcessFrame(byte[] sourceFrame, out byte[] resFrame)
		{			
			resFrame = null;
	
			byte[] framePreprocessed = null;
			// Only stereo frames get echo cancellation and DTMF detection; mono frames pass
			// through unchanged.
			if (_stereo)
			{
				framePreprocessed = RemoveEcho(sourceFrame);
			}
			else
			{
				framePreprocessed = sourceFrame;
			}
				

			if (_agc != null)
			{
				byte[] agcFrame = _agc.Process(framePreprocessed);
				if (_codec != null && agcFrame != null)
				{
					resFrame = new byte[agcFrame.Length / _codec.GetCompressionRatio()];
					_codec.Compress(agcFrame, resFrame);	
				}
				else
				{
					resFrame = agcFrame;
				}
			}
			else
			{
				// Without gain control the input (in stereo mode the echo-cancelled frame) is
				// passed on, compressed when a codec is set.
				resFrame = framePreprocessed;
				if (_codec != null)
				{
					resFrame = new byte[framePreprocessed.Length / _codec.GetCompressionRatio()];
					_codec.Compress(framePreprocessed, resFrame);
				}
			}		
	
			if (resFrame != null)
			{
				return eAudioActivity.aActive;
			}
			
			return eAudioActivity.aSilent;
		}

		/// <summary>
		/// Expects interleaved 16-bit left/right samples read little-endian; an 8-byte frame L0 R0
		/// L1 R1 yields the 4 bytes L0 L1.
		/// </summary>
		public static byte[] GetLeftChannel(byte[] frame)
		{
			byte[] channel = new byte[frame.Length / 2];
			BinaryReader reader = new BinaryReader(new MemoryStream(frame));
			BinaryWriter writer = new BinaryWriter(new MemoryStream(channel, true));

			for (int j = 0; j < channel.Length / 2; j++)
			{
				writer.Write(reader.ReadInt16());
				reader.ReadInt16();
				
			}

			reader.Close();
			writer.Close();

			return channel;
		}


		private byte[] RemoveEcho(byte[] frame)
		{
			byte[] left = new byte[frame.Length / 2], right = new byte[frame.Length / 2];

			BinaryReader reader = new BinaryReader(new MemoryStream(frame));
			BinaryWriter leftWriter = new BinaryWriter(new MemoryStream(left, true));
			BinaryWriter rightWriter = new BinaryWriter(new MemoryStream(right, true));
			

			// The loop runs once per 16-bit sample; even samples are left and odd ones are right,
			// so a 640-byte frame gives two 320-byte channels.
			for (int i = 0; i < frame.Length / 2; i++)
			{
				short val = reader.ReadInt16();
				if (i % 2 == 0)
					leftWriter.Write(val);
				else
					rightWriter.Write(val);
			}


			// Tones are looked for on the left channel before echo cancellation, and only when
			// someone listens to DtmfDetected.
			if (_dtmfDetector != null && DtmfDetected != null)
			{
				char c = _dtmfDetector.DetectTone(left, 8000);
				if (c != '\0')
				{
					DtmfDetected(c);
				}
			}


			byte[] resultFrame = null;

			// The left and right channels are passed in that order, and the canceller's output
			// replaces the stereo frame.
			_aec.ProcessFrame(left, right, out resultFrame);

			return resultFrame;
		}

		private void OnRecordStartedEvent(object sender, WaveInDeviceEventArgs e)
		{
			if (RecordingStarted != null)
			{
				RecordingStarted();				
			}
		}

		/// <summary>
		/// While true, device frames are dropped completely, with no frame or activity events;
		/// PlayMessage sets it.
		/// </summary>
		protected bool _recorderPaused = false;

		private void OnRecordFrameFinishedEvent(object sender, WaveInDeviceEventArgs e)
		{								
			if (!_recorderPaused)
			{
				byte[] data = e.Data;
				byte[] resFrame = null;
				eAudioActivity activity = ProcessFrame(data, out resFrame);
				if (resFrame != null)
				{
					NotifyRecordFrameFinishedListeners(resFrame);
				}


				// Listeners hear only transitions, not every frame's activity.
				if (activity != _lastFrameActivity)
				{
					NotifyAudioActivityListeners(activity);
					_lastFrameActivity = activity;	
				}	
			}
		}

		public bool IsActive(WavePlayerRecorder.eConfig config)
		{
			WavePlayerRecorder pr = GetPlayerRecorder(config);

			// A device that was never created reports inactive.
			return pr != null ? pr.IsActive : false;
		}

		public static byte[] GetSilenceFrame(int length)
		{
			// The bytes are all zero, which as 16-bit PCM are zero-amplitude samples.
			return new byte[length];
		}

		private void OnPlayFrameFinishedEvent(object sender, WaveOutDeviceEventArgs e)
		{
			NotifyPlayFrameFinishedEvent(e.FrameId);
		}

		private void OnPlayFileFinishedEvent(object sender, WaveOutDeviceEventArgs e)
		{			
			NotifyPlayFileFinishedEvent();
		}

		protected bool _stopping = false;


		private void NotifyAudioActivityListeners(eAudioActivity activity)
		{
			if (AudioActivityChanged != null)
			{
				AudioActivityChanged(activity);
			}
		}

		private void NotifyPlayFrameFinishedEvent(uint frameId)
		{
			if (FramePlayFinished != null)
			{
				FramePlayFinished(frameId);
			}
		}

		private void NotifyPlayFileFinishedEvent()
		{
			if (FilePlayFinished != null)
			{
				FilePlayFinished();
			}
		}

		private bool IsHandlerSubscribed(Delegate del, Delegate handler)
		{
			// Checks the given handler against every entry of the invocation list; del must not be
			// null.
			foreach (Delegate d in del.GetInvocationList())
				if (d.Equals(handler))
					return true;

			return false;
		}

		private void NotifyRecordFrameFinishedListeners(byte[] frame)
		{
			if (FrameRecordFinished != null)
			{
				FrameRecordFinished(frame);
			}
		}

		private ArrayList SliceAndCompress(string fileName, int framesInSlice)
		{
			// The list is empty when no codec is set or the file yields no PCM data.
			ArrayList framesArray = new ArrayList();
			if (_codec != null)
			{
				byte[] pcmData = WavePlayerRecorder.ExtractPcmData(fileName);
				if (pcmData != null)
				{
					int pcmStreamLength = _codec.GetPcmFrameLength() * framesInSlice;
					// This is the number of slices, rounded up. For example, a PCM frame length of
					// 480 and 2 frames per slice give 960-byte slices, and 2500 bytes give 2 full
					// slices plus one of 580.
					int framesCount = (pcmData.Length - pcmData.Length % pcmStreamLength) / pcmStreamLength + ((pcmData.Length % pcmStreamLength > 0) ? 1 : 0);
	 
					for (int i = 0; i < framesCount; i++)
					{
						int start = pcmStreamLength * i < pcmData.Length ? pcmStreamLength * i : pcmData.Length - pcmStreamLength * (i - 1);
						// The last slice keeps only the remaining bytes: in the example, start
						// 1920 gives length 580, compressed to 580 divided by the ratio.
						int length = (start + pcmStreamLength <= (pcmData.Length - 1)) ? pcmStreamLength : (pcmData.Length - start);
						byte[] pcmStream = new byte[length];
						Util.CopyArray(pcmData, start, pcmStream, 0, pcmStream.Length);
						byte[] compressedStream = new byte[pcmStream.Length / _codec.GetCompressionRatio()];
						_codec.Compress(pcmStream, compressedStream);
						framesArray.Add(compressedStream);
					}
				}
			}
			return framesArray;
		}

		public void PlayMessage(string fileName, int framesInSlice)
		{
			// Live recorded frames are dropped so that the message frames alone reach
			// FrameRecordFinished.
			_recorderPaused = true;


			ArrayList framesArray = SliceAndCompress(fileName, framesInSlice);			
			foreach (byte[] stream in framesArray)
			{
				NotifyRecordFrameFinishedListeners(stream);
				try
				{

					// Multiplying by the ratio recovers the PCM bytes; halving gives samples, and
					// 8000 samples per second at 900 ms gives 90% of real time. For example, 60
					// bytes at ratio 16 is 960 bytes, 480 samples and 60 ms, so the sleep is 54
					// ms.
					System.Threading.Thread.Sleep((int)(((stream.Length) * 900.0 * _codec.GetCompressionRatio()) / 2 / 8000));
				}
				catch (Exception) 
				{				
				}
			}

			_recorderPaused = false;
		}
		/// <summary>
		/// Changes an existing AGC at once; if Record built none, the flag takes effect only at the
		/// next Record.
		/// </summary>
		public bool UseAGC
		{
			get { return _agcEnabled; }
			set
			{
				_agcEnabled = value;
				if (_agc != null)
				{
					_agc.Enabled = value;
				}
			}
		}

		public bool UseVAD
		{
			get { return _vadEnabled; }
			set
			{
				_vadEnabled = value;
				if (_agc != null)
				{
					_agc.VADEnabled = value;
				}
			}
		}

		public bool UseNR
		{
			get {return _nrEnabled; }
		}		

		public TimeSpan SilencingDelay
		{
			// Needs an AGC object, which exists only after Record ran with gain control or VAD
			// enabled.
			set { _agc.SilencingDelay = value; }
			get { return _agc.SilencingDelay;}
		}

		public ICodec Codec
		{
			get { return _codec; }
			// Read on every recorded frame and by PlayMessage; null turns compression off.
			set { _codec = value; }
		}

		public bool LoopedPlay
		{
			get { return _loopedPlay; }
			set { _loopedPlay = value; }
		}

		public string WaveInDeviceName
		{
			get { return _waveInDevName; }
			set
			{
				_waveInDevName = value;
				// The new recorder is built but not started; Record starts it.
				InitRecorder();
			}
		}

		public string WaveOutDeviceName
		{
			get { return _waveOutDevName; }
			set
			{
				_waveOutDevName = value;
				// The new player lacks the file-finished handler until the next Play with a file
				// name.
				InitPlayer();
			}
		}


	}	
}
