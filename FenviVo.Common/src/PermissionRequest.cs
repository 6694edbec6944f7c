using System;

namespace FenviVo.Common
{
	/// <summary>
	/// encapsulates a request for permission by a user for an action on a cam
	/// </summary>
	public class PermissionRequest
	{
		public enum eAction
		{
			view,					//request viewing privelege
			cam_activation,		//request power to start a cam
			cam_deactivation,		//request power to shut a cam down
			stream_quality_adjustment,	//request power to adjust image quality and rate
			cam_publicity_adjustment,	//request power to adjust a cams publicity
			capture_activation,			//request power to start and stop captures
			archive_access,				//request access to archive
			motion_detection,				//request power to set motion dectection params and recieve notifications
			cam_connection              //request power to connect a cam for streaming
		};

		string _login = "";
		/// <summary>
		/// Guid.Empty marks a request not yet tied to a camera.
		/// </summary>
		Guid _cam = Guid.Empty;
		eAction _action = eAction.view;
		object _param = null;
		public PermissionRequest()
		{			
		}
		public PermissionRequest( string login, Guid cam, eAction action, object param )
		{
			_login = login;
			_cam = cam;
			_action = action;
			_param = param;
		}
		public PermissionRequest( string login, Guid cam, eAction action )
		{
			_login = login;
			_cam = cam;
			_action = action;
		}

		public string Login
		{
			get{ return _login; }
			set{ _login = value; }
		}
		public Guid Cam
		{
			get{ return _cam; }
			set{ _cam = value; }
		}
		public eAction Action
		{
			get{ return _action; }
			set{ _action = value; }
		}
		public object Param
		{
			get{ return _param; }
			set{ _param = value; }
		}
		public override string ToString()
		{
			return string.Format("PermissionRequest: login: {0}, cam: {1}, action: {2}, param: {3}", _login, _cam, _action, _param );
		}
		/// <summary>
		/// Writes a permission-request element; the cam GUID is written in upper case and the
		/// action as its enum name.
		/// </summary>
		public bool ToXmlNode( System.Xml.XmlDocument doc, System.Xml.XmlNode parent )
		{
			try
			{
				System.Xml.XmlNode root = doc.CreateElement( "permission-request" );
				parent.AppendChild( root );
		
				System.Xml.XmlNode child = null;

				child = doc.CreateElement( "login" );
				child.InnerText = this.Login;
				root.AppendChild( child );
			
				child = doc.CreateElement( "cam" );
				child.InnerText = this.Cam.ToString().ToUpper();
				root.AppendChild( child );

				child = doc.CreateElement( "action" );
				child.InnerText = this.Action.ToString();
				root.AppendChild( child );

				// The param element is left out entirely when Param is null.
				if(this.Param != null)
				{
					child = doc.CreateElement( "param" );
					root.AppendChild( child );

					// Exact type match, so a class derived from FrameStreamQuality falls through
					// to its ToString text instead of a nested XML element.
					if(this.Param.GetType() == typeof(FrameStreamQuality))
					{
						((FrameStreamQuality)this.Param).ToXmlNode( doc, child );
					}
					else
					{
						child.InnerText = this.Param.ToString();
					}
				}

				// Any exception is logged and yields false; elements already appended stay in
				// parent.
				return true;
			}
			catch ( Exception exc )
			{
				Generic.Logger.WriteLog( exc.Message, Generic.Logger.LogLevel.LOW );
				Generic.Logger.WriteLog( exc.StackTrace, Generic.Logger.LogLevel.LOW );
				return false;
			}
		}
	}
}
