using System.Net;
using System.Net.Sockets;

namespace FenviVo.Net
{
	/// <summary>
	/// TCP client with access to underlying socket.
	/// </summary>
	public class TcpClientEx : TcpClient
	{
		/// <summary>
		/// Constructor
        /// </summary>
		/// <param name="socket">Socket already in connected mode.</param>
		public TcpClientEx( Socket socket ) : base()
		{
			// Client is the protected TcpClient socket; assigning a connected socket lets the
			// wrapper be used for an already accepted connection.
			Client = socket;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="localEP">The local endpoint to bind to.</param>
		public TcpClientEx( IPEndPoint localEP )  : base( localEP )
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public TcpClientEx() : base()
		{
		}

		/// <summary>
		/// The underlying socket.
		/// </summary>
		public Socket Socket
		{
			get
			{
				// Exposes the protected Client member, needed for Select and socket options.
				return Client;
			}
		}
	}
}
