/*
 * A Notification pairs arbitrary data with a duration, a type and an ID taken from
 * DateTime.Now.Ticks when it is created; Equals compares only IDs. UrlLink is a read-only pair of
 * text and URL.
 */
using System;

namespace FenviVo.Common
{
	public class Notification
	{
		public const int DEFAULT_DURATION = 5000;
		long _id = DateTime.Now.Ticks;

		object _data = null;
		int _duration = DEFAULT_DURATION;
		eType _type = eType.tInfo;
		
		public Notification(object data)
		{
			_data = data;
		}
		/// <summary>
		/// Constructors store the duration as given; only the Duration setter raises negatives to
		/// 0, e.g. -100 becomes 0.
		/// </summary>
		public Notification(object data, int duration)
		{
			_data = data;
			_duration = duration;
		}
		public Notification(object data, int duration, eType type)
		{
			_data = data;
			_duration = duration;
			_type = type;
		}
		public Notification(object data, eType type)
		{
			_data = data;
			_type = type;
		}
		public object Data
		{
			get{ return _data; }
			set{ _data = value; }
		}

		public int Duration
		{
			get{ return _duration; }
			set
			{
				_duration = value;
				if( _duration < 0 )
					_duration = 0;
			}
		}
		public eType Type
		{
			get{ return _type; }
			set{ _type = value; }
		}

		public long ID
		{
			get{ return _id; }
			set{ _id = value; }
		}

		public override string ToString()
		{
			return _type.ToString() + ", " + 
				_id.ToString() + ",\"" +
				(_data!=null?_data.ToString():"null") + "\"," + 
				_duration.ToString();
		}

		/// <summary>
		/// Two notifications with the same ID count as equal whatever their data; a null argument
		/// falls through to base.Equals and yields false.
		/// </summary>
		public bool Equals(Notification obj)
		{
			if( obj != null)
			{
				return (obj.ID == this._id);
			}
			return base.Equals (obj);
		}

		public enum eType
		{
			tInfo,
			tWarning,
			tQuestion,
			tError,

			tUrlLink
		}
	}

	public class UrlLink
	{
		string _text;
		string _url;

		public UrlLink( string text, string url )
		{
			_text = text;
			_url = url;
		}
		public string Text
		{
			get{ return _text; }
		}
		public string Url
		{
			get{ return _url; }
		}
	}
}
