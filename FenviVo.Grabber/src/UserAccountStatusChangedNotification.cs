/*
 * Immutable pair of an account status and a description. The single-argument constructor leaves
 * the description as an empty string, and each constructor overwrites the field's default status.
 */
using FenviVo.Common;

namespace FenviVo.Grabber
{
	public class UserAccountStatusChangedNotification
	{
		eUserAccountStatus	_status			= eUserAccountStatus.sValid;
		string				_description	= "";

		public UserAccountStatusChangedNotification( eUserAccountStatus status )
		{
			_status = status;
		}

		public UserAccountStatusChangedNotification( eUserAccountStatus status, string description )
		{
			_status = status;
			_description = description;
		}

		public eUserAccountStatus	Status			{ get{ return _status; } }
		public string				Description		{ get{ return _description; } }
	}
}
