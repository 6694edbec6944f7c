using FenviVo.Common;

namespace FenviVo.Grabber
{
	public class UserAccountStatusChnagedNotification
	{
		eUserAccountStatus	_status			= eUserAccountStatus.sValid;
		string				_description	= "";

		public UserAccountStatusChnagedNotification( eUserAccountStatus status )
		{
			_status = status;
		}

		public UserAccountStatusChnagedNotification( eUserAccountStatus status, string description )
		{
			_status = status;
			_description = description;
		}

		public eUserAccountStatus	Status			{ get{ return _status; } }
		public string				Description		{ get{ return _description; } }
	}
}
