/*
 * Keeps motion-detection settings (notify flag, sensitivity, minimum alert interval, capture flag
 * and capture length) in three forms. The property setters range-check values and raise Modified;
 * ToXmlNode and FromXmlNode handle a motion_settings XML element; IBinSerializable covers an
 * 8-byte binary record. XML reading and binary reading write the fields directly, so they skip
 * both the range checks and the Modified event. Errors in XML and binary conversion are logged at
 * LOW level.
 */
using System;

namespace FenviVo.Common
{
	public class MotionSettings : IBinSerializable
    {
		/// <summary>
		/// These initializers are what the parameterless constructor leaves; FromXmlNode passes its
		/// own third arguments to GetXmlNodeData (95, true, 1), which differ from them.
		/// </summary>
		bool _notifyOnMotion = false;
		int _motionDetectionSensitivity = 5;
		int _minMotionDetectionInterval = 1;
		bool _activateCaptureOnMotionDetection = false;
		int _captureLength = 1;
		/// <summary>
		/// Raised by setters only when they accept a value; the XML and binary readers assign
		/// fields without raising it.
		/// </summary>
		public event EventHandler Modified;
		void NotifyModifiedEventListeners()
		{
			if( Modified != null )
				Modified( this, new EventArgs() );
		}





		public MotionSettings()
		{
		}
		public MotionSettings( bool notifyOnMotion, 
			int motionDetectionSensitivity,
			int minMotionDetectionInterval,
			bool activateCaptureOnMotionDetection,
			int captureLength )
		{
			_notifyOnMotion = notifyOnMotion;
			// Going through the setters applies their range checks: an out-of-range argument is
			// dropped and the field keeps its initializer, e.g. captureLength 0 leaves
			// CaptureLength at 1. No handler can be attached yet, so Modified reaches nobody here.
			MotionDetectionSensitivity = motionDetectionSensitivity;
			MinMotionDetectionInterval = minMotionDetectionInterval;
			ActivateCaptureOnMotionDetection = activateCaptureOnMotionDetection;
			CaptureLength = captureLength;
		}

		public MotionSettings( string xml )
		{
			FromXmlNode( xml );
		}

		//motion_settings: <motion_settings><notify_on_motion>True</notify_on_motion><motion_detection_sensitivity>95</motion_detection_sensitivity><min_motion_alert_interval>5</min_motion_alert_interval><act_capture_on_motion_detection>True</act_capture_on_motion_detection><capture_length>30</capture_length></motion_settings>



		public bool ToXmlNode( System.Xml.XmlDocument doc, System.Xml.XmlNode parent )
		{
			try
			{
				// The root is appended before the children, so a failure midway leaves a partial
				// element in parent and returns false.
				System.Xml.XmlNode root = doc.CreateElement( "motion_settings" );
				parent.AppendChild( root );

				System.Xml.XmlNode child = null;

				child = doc.CreateElement( "notify_on_motion" );
				child.InnerText = _notifyOnMotion.ToString();
				root.AppendChild( child );

				child = doc.CreateElement( "motion_detection_sensitivity" );
				child.InnerText = _motionDetectionSensitivity.ToString();
				root.AppendChild( child );

				child = doc.CreateElement( "min_motion_alert_interval" );
				child.InnerText = _minMotionDetectionInterval.ToString();
				root.AppendChild( child );

				child = doc.CreateElement( "act_capture_on_motion_detection" );
				child.InnerText = _activateCaptureOnMotionDetection.ToString();
				root.AppendChild( child );

				child = doc.CreateElement( "capture_length" );
				child.InnerText = _captureLength.ToString();
				root.AppendChild( child );

				return true;

			}
			catch ( Exception exc )
			{
				Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
				Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
				return false;
			}

		
		}
		protected void FromXmlNode( string xml )
		{
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml( xml );

				_notifyOnMotion = Generic.Util.GetXmlNodeData( doc.FirstChild, "notify_on_motion", true );
				_motionDetectionSensitivity = Generic.Util.GetXmlNodeData( doc.FirstChild, "motion_detection_sensitivity", 95 );
				_minMotionDetectionInterval = Generic.Util.GetXmlNodeData( doc.FirstChild, "min_motion_alert_interval", 1 );
				_activateCaptureOnMotionDetection = Generic.Util.GetXmlNodeData( doc.FirstChild, "act_capture_on_motion_detection", true );
				_captureLength = Generic.Util.GetXmlNodeData( doc.FirstChild, "capture_length", 1 );
			}
			catch ( Exception exc )
			{
				Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
				Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
			}
		}
		#region IBinSerializable Members
		public int MinSerializedLength
		{
			get
			{
				return 8;
			}
		}
		public int DeSerialize(eSerializationVersion version, byte[] arr, int offset)
		{
			// All 8 bytes must lie between offset and the end of arr; otherwise -1 is returned and
			// no field changes. On success the index after the record is returned, e.g. offset 10
			// in an 18-byte array returns 18, so callers can read the next record from there.
			if(MinSerializedLength <= ( arr.Length - offset ))
			{
				int index = offset;
				try
				{
					// Byte 0 is a flag set: bit 0x01 is notify and bit 0x02 is capture, so 0x03
					// sets both and other bits are ignored. Bytes 1 to 3 are taken as 0 to 255,
					// without the setters' range checks.
					_notifyOnMotion = ((arr[index]&0x01) != 0 );
					_activateCaptureOnMotionDetection = ((arr[index]&0x02) != 0 );
					index++;
					_motionDetectionSensitivity = arr[index];
					index++;
					_minMotionDetectionInterval = arr[index];
					index++;
					_captureLength = arr[index];
					index++;
					index+=4; //for future alignment
				
					return index;
				}
				catch( Exception exc )
				{
					Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
					Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
				}
			}
			return -1;
		}

		/// <summary>
		/// Writes the 8-byte record DeSerialize reads; the version argument is not consulted.
		/// </summary>
		public byte[] Serialize(eSerializationVersion version)
		{
			byte[] data = new byte[MinSerializedLength];

			data[0] = (byte)(( _notifyOnMotion ? 0x01 : 0 ) | ( _activateCaptureOnMotionDetection ? 0x02 : 0 ));
			// The byte casts keep only the low 8 bits; values within the setter ranges fit
			// unchanged.
			data[1] = (byte)_motionDetectionSensitivity;
			data[2] = (byte)_minMotionDetectionInterval;
			data[3] = (byte)_captureLength;
			// bytes 4 to 7 stay reserved (zero)

			return data;
		}
		#endregion

		public bool NotifyOnMotion
		{
			get{ return _notifyOnMotion; } 
			set
			{
				// Raises Modified on every set, even when the value is unchanged;
				// ActivateCaptureOnMotionDetection behaves the same.
				_notifyOnMotion = value; 
				NotifyModifiedEventListeners();
			}
		}

		public int MinMotionDetectionInterval
		{
			get{return _minMotionDetectionInterval ;} 
			set
			{
				// Values outside 1 to 240 are ignored silently: the field stays as it was and no
				// event is raised.
				if( 1 <= value && value <= 240 )
				{
					_minMotionDetectionInterval = value; 
					NotifyModifiedEventListeners();
				}
			}
		}

		public int MotionDetectionSensitivity
		{
			get{return _motionDetectionSensitivity ;} 
			set
			{
				// Only 0 to 100 inclusive is accepted; anything else is dropped without notice.
				if( 0 <= value && value <= 100 )
				{
					_motionDetectionSensitivity = value; 
					NotifyModifiedEventListeners();
				}
			}
		}

		public bool ActivateCaptureOnMotionDetection
		{
			get{return _activateCaptureOnMotionDetection;} 
			set
			{
				_activateCaptureOnMotionDetection = value; 
				NotifyModifiedEventListeners();
			}
		}

		public int CaptureLength
		{ 
			get{return _captureLength;} 
			set
			{
				if( 1 <= value && value <= 240 )
				{
					_captureLength = value; 
					NotifyModifiedEventListeners();
				}
			}
		}

		public override string ToString()
		{
			// The capture flag and capture length are not included.
			return string.Format( "notify on motion: {0}, sensitivity: {1}, alert interval: {2}", _notifyOnMotion, _motionDetectionSensitivity, _minMotionDetectionInterval );
		}


	}
}
