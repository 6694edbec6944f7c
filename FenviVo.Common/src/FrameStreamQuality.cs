/*
 * Carries one camera's requested stream quality: a frame rate byte and an image percentage byte,
 * tagged with the camera Guid. It is written either as a frame_stream_quality XML element or as an
 * 18-byte binary record for IBinSerializable. Update copies another instance's two values but
 * keeps this instance's camera.
 */
using System;
using System.Xml;
using FenviVo.Generic;

namespace FenviVo.Common
{
	public partial class FrameStreamQuality: IBinSerializable
	{
		/// <summary>
		/// The constructor and setters do not apply these bounds; they store any byte value.
		/// </summary>
		public const int MAX_FRAME_RATE = 50;
		public const int MAX_IMAGE_PERCENTAGE = 100;
		public const int MIN_FRAME_RATE = 5;
		public const int MIN_IMAGE_PERCENTAGE = 10;
		
		public FrameStreamQuality()
		{
		}

		public FrameStreamQuality(string xml)
		{
			FromXmlNode(xml);
		}
		
		public FrameStreamQuality(byte frameRate, byte imagePercentage, Guid cam)
		{
			this._frameRate = frameRate;
			this._imagePercentage = imagePercentage;
			_cam = cam;
		}
		
		public void Update(FrameStreamQuality q)
		{
			this._frameRate = q.FrameRate;
			this._imagePercentage = q.ImagePercentage;
		}
		
		public byte FrameRate
		{
			get
			{
				return _frameRate;
			}
			
			set
			{
				_frameRate = value;
			}
		}
		
		public byte ImagePercentage
		{
			get
			{
				return _imagePercentage;
			}
			
			set
			{
				_imagePercentage = value;
			}
		}
		
		public Guid Cam
		{
			get
			{
				return _cam;
			}
		}
		
        public bool ToXmlNode(XmlDocument doc, XmlNode parent)
        {
            try
            {
                XmlNode root = doc.CreateElement("frame_stream_quality");
                parent.AppendChild(root);

                XmlNode child = null;
                
                child = doc.CreateElement("frame_rate");
                child.InnerText = this._frameRate.ToString();
                root.AppendChild(child);
                
                child = doc.CreateElement("image_percentage");
                child.InnerText = this._imagePercentage.ToString();
                root.AppendChild(child);

                child = doc.CreateElement("cam");
                child.InnerText = this._cam.ToString();
                root.AppendChild(child);
                
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);

                return false;
            }
        }

		// IBinSerializable
        
        public int MinSerializedLength
        {
            get
            {
                return 18;
            }
        }
        
        public byte[] Serialize(eSerializationVersion version)
        {
            // The layout is byte 0 frame rate, byte 1 image percentage, and bytes 2 to 17 the
            // camera Guid in ToByteArray order, which fills exactly MinSerializedLength.
            byte[] data = new byte[this.MinSerializedLength];

            data[0] = _frameRate;
            data[1] = _imagePercentage;

            Util.CopyArray(_cam.ToByteArray(), 0, data, 2, 16);
            
            return data;
        }

		// Formatting

		public override string ToString()
		{
			// The frame rate is divided by 5 using integer division, so 50 prints as 10 and 7
			// prints as 1.
			return string.Format("framerate: {0} fps, smoothness: {1} %", this._frameRate / 5, this._imagePercentage);
		}
		
		// protected, private
		protected byte _frameRate = MIN_FRAME_RATE;
		/// <summary>
		/// Defaults are frame rate 5 (MIN_FRAME_RATE), image percentage 30 and an empty camera
		/// Guid.
		/// </summary>
		protected byte _imagePercentage = 30;
		protected Guid _cam = Guid.Empty;
	}
}
