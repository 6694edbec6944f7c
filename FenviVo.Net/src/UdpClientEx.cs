namespace FenviVo.Net
{
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// UDP client.
	/// </summary>
	public class UdpClientEx : UdpClient
	{
		public UdpClientEx(IPEndPoint remoteEP) : base(remoteEP)
		{}
		public UdpClientEx(ushort localPort) : base(localPort)
		{}
		public UdpClientEx() : base()
		{}

		// ---------------------------------------------------------------------
		// public properties

		/// <summary>
		/// Gets the socket for UdpClient.
		/// </summary>
		public Socket Socket
		{
			// Exposes the protected UdpClient.Client so callers can set socket options directly.
			get { return this.Client; }
		}
	}
}
