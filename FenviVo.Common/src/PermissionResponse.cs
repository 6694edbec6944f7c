/*
 * Holds the result of a permission query for one cam: a success flag, a description, the granted
 * level, the action concerned and an optional param. It is filled either through the constructors
 * and setters or by parsing a permission-response XML string. Parse errors there are logged at LOW
 * level and not thrown.
 */
using System;

namespace FenviVo.Common
{
	/// <summary>
	/// encapsulates a response from a permissions query
	/// </summary>
	public class PermissionResponse
	{
		public enum eLevel
		{
			none,
			view,
			full
		};		

		Guid _cam = Guid.Empty;
		bool _success = false;
		string _description = "";
		eLevel _level = eLevel.none;
		PermissionRequest.eAction _action = PermissionRequest.eAction.view;
		object _param = null;

		public PermissionResponse()
		{			
		}
		public PermissionResponse( Guid cam, bool success, string description, eLevel level, PermissionRequest.eAction action )
		{
			_cam = cam;
			_success = success;
			_description = description;
			_level = level;
			_action = action;
		}

		/// <summary>
		/// Reads a permission-response element (see FromXmlNode).
		/// </summary>
		public PermissionResponse( string xml )
		{
			FromXmlNode( xml );
		}

		/// <summary>
		/// Reads the permission-response element: cam, success, description, level and action
		/// (enum names, as PermissionRequest writes its action, or numbers). A missing element
		/// keeps its default; param is not read.
		/// </summary>
		protected void FromXmlNode( string xml )
		{
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				// With no resolver set, loading does not fetch external resources such as
				// referenced DTDs or entities.
				doc.XmlResolver = null;
				doc.LoadXml( xml );

				// DocumentElement skips any XML declaration or comment placed before the root
				// element.
				System.Xml.XmlNode root = doc.DocumentElement;

				string cam = Generic.Util.GetXmlNodeData( root, Xml.NODE_CAM );
				// An empty cam keeps Guid.Empty. Malformed text makes the Guid constructor throw,
				// and because cam is read first, the catch then leaves every later field at its
				// default.
				if( cam.Length > 0 )
					_cam = new Guid( cam );
				_success = Generic.Util.GetXmlNodeData( root, Xml.NODE_SUCCESS, _success );
				_description = Generic.Util.GetXmlNodeData( root, Xml.NODE_DESCRIPTION2, _description );

				string level = Generic.Util.GetXmlNodeData( root, Xml.NODE_LEVEL );
				if( level.Length > 0 )
					_level = (eLevel)Enum.Parse( typeof(eLevel), level, true );
				string action = Generic.Util.GetXmlNodeData( root, Xml.NODE_ACTION );
				if( action.Length > 0 )
					_action = (PermissionRequest.eAction)Enum.Parse( typeof(PermissionRequest.eAction), action, true );
			}
			catch ( Exception exc )
			{
				Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
				Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
			}
		}

		

		public bool Success
		{
			get{ return _success; }
			set{ _success = value; }
		}
		public Guid Cam
		{
			get{ return _cam; }
			set{ _cam = value; }
		}
		public string Description
		{
			get{ return _description; }
			set{ _description = value; }
		}
		public PermissionRequest.eAction Action
		{
			get{ return _action; }
			set{ _action = value; }
		}
		public eLevel Level
		{
			get{ return _level; }
			set{ _level = value; }
		}

		public object Param
		{
			get{ return _param; }
			set{ _param = value; }
		}

		public override string ToString()
		{
			return string.Format("PermissionResponse: success: {0}, cam: {1}, level: {2}, description: {3}, param: {4}", _success, _cam, _level, _description, _param );
		}
	}
}
