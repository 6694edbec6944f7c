using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;
using System;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Base of the states entered once the presence server answers. Its HandleNetEvent, which
	/// those states call first, takes what the server may send in any of them: the external
	/// address it sees this client at.
	/// </summary>
	internal abstract class ConnectedState : AppState
	{
		protected ConnectedState( GrabControl.eState state ) : base( state )
		{}

		public override void	HandleNetEvent( object sender, NetEventArgs e )
		{
			switch ( NetMessage.ExtractID( e.Data ) )
			{
				case NetMessage.ID_CLIENT_IP_REPORT:
				{
					ClientIpReport report = new ClientIpReport( e.Data );
					if ( report.IsValid && eOriginatorType.presence_server == report.OriginatorType )
					{
						_app.ExternalIP = report.IP;
					}
					break;
				}
				default:
				{
					break;
				}
			}
		}
	}
}
