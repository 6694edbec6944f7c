using System.Net;
using System.Net.Sockets;

namespace FenviVo.Net
{
	/// <summary>
	/// TCP listener with access to underlying socket.
	/// </summary>
	public class TcpListenerEx : TcpListener
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="localEP">The local endpoint to bind to.</param>
		public TcpListenerEx( IPEndPoint localEP )  : base( localEP )
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="localIP">An IPAddress that represents the local IP address.</param>
		/// <param name="localPort">Port on which to listen for incoming connection..</param>
		public TcpListenerEx( IPAddress localIP, int localPort ) : base( localIP, localPort )
		{
		}

		/// <summary>
		/// The underlying socket.
		/// </summary>
		public Socket Socket
		{
			get
			{
				// Exposes the protected Server socket of TcpListener.
				return Server;
			}
		}
	}
}
