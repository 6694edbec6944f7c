using System;
using System.Xml;
using FenviVo.Generic;

namespace FenviVo.Common
{
	/// <summary>
	/// The readers of FrameStreamQuality: the reverse of ToXmlNode and of Serialize.
	/// </summary>
	public partial class FrameStreamQuality
	{
		/// <summary>
		/// Reads the frame_stream_quality element that ToXmlNode writes; a missing element keeps
		/// the current value.
		/// </summary>
		protected void FromXmlNode(string xml)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(xml);

				_frameRate = Util.GetXmlNodeData(doc.DocumentElement, "frame_rate", _frameRate);
				_imagePercentage = Util.GetXmlNodeData(doc.DocumentElement, "image_percentage", _imagePercentage);

				string cam = Util.GetXmlNodeData(doc.DocumentElement, "cam");
				if (cam.Length > 0)
				{
					_cam = new Guid(cam);
				}
			}
			catch (Exception e)
			{
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
			}
		}

		/// <summary>
		/// Reads the 18 bytes Serialize writes (the same for every version). Returns offset + 18,
		/// or -1 if fewer bytes remain.
		/// </summary>
		public int DeSerialize(eSerializationVersion version, byte[] arr, int offset)
		{
			if (MinSerializedLength <= (arr.Length - offset))
			{
				_frameRate = arr[offset];
				_imagePercentage = arr[offset + 1];

				byte[] cam = new byte[16];
				Util.CopyArray(arr, offset + 2, cam, 0, 16);
				_cam = new Guid(cam);

				return offset + MinSerializedLength;
			}

			return -1;
		}
	}
}
