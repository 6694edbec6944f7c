using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using FenviVo.Generic;

namespace FenviVo.Net
{
    /// <summary>
    /// Connectivity validator
    /// </summary>
    public class ConnectivityValidator
    {
        /////////////////////////
        // Protected attributes
        /////////////////////////
        private string					_connRequestUrl                 = "";
        /// <summary>
        /// Its port is both the local port listened on and part of the URL sent to the outside
        /// server, which must connect back to it.
        /// </summary>
        private IPEndPoint				_ep								= null;
        private int						_timeout						= 0;
        private TcpListenerEx			_server							= null;
        /// <summary>
        /// Signalled by the accepting side so the requester thread can stop waiting once a
        /// connection has arrived.
        /// </summary>
        private AutoResetEvent			_connectedEvent					= new AutoResetEvent( false );

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connRequestUrl">Connection request server URL.</param>
        /// <param name="ep">Endpoint</param>
        /// <param name="timeout">Timeout</param>
        public ConnectivityValidator( string connRequestUrl, IPEndPoint ep, int timeout )
        {
            _connRequestUrl = connRequestUrl;
            _ep				= ep;
            _timeout		= timeout;
        }

        /// <summary>
        /// Validate connectivity.
        /// </summary>
        public bool ValidateConnectivity()
        {
            // Only true when the callback delivered exactly the two ASCII bytes "OK" in its first
            // receive.
            bool connected = false;
            Logger.WriteLog( string.Format("validating connectivity: {0}/{1}", _ep, _timeout), Logger.LogLevel.INFO );

            try
            {
                // setup TCP server listening on {localhost, _port}
                _server = new TcpListenerEx( IPAddress.Parse("0.0.0.0"), _ep.Port );					
                // The listener must be up before the requester thread runs, otherwise the outside
                // server's connect back could be refused.
                _server.Start();

                // start thread to request connection from the connection
                // request server, possibly waiting a bit before sending the request
                Thread thread = new Thread( new ThreadStart( RequesterProc ) );
                // AcceptSocket below blocks forever; this thread is what unblocks it by stopping
                // the listener when the request fails or times out, which makes AcceptSocket
                // throw.
                thread.Start();

                // bloc until an incoming connection request is received
                Socket socket = _server.AcceptSocket();

                // incoming connection request
                if( socket != null )
                {	
                    // Get data
                    byte[] buffer = new byte[ 2 ];
                    // A single Receive may return fewer than two bytes even from a correct peer,
                    // which then counts as not connected.
                    connected = socket.Receive( buffer ) == buffer.Length && "OK".Equals( System.Text.Encoding.ASCII.GetString( buffer ) );
                    _connectedEvent.Set();
                    socket.Close();
                }
            }
            catch( Exception e )
            {
                Logger.WriteLog( e.Message, Logger.LogLevel.INFO );
                Logger.WriteLog( e.StackTrace, Logger.LogLevel.ERROR );
            }
            finally
            {
                // close server TCP connection
                try
                {
                    // Stopping also releases the port so the application can bind it again
                    // afterwards.
                    if( _server != null ) _server.Stop();
                }
                catch( Exception ){}
                _server = null;

            }

            Logger.WriteLog( string.Format("connectivity validation succeeded: {0}", connected), Logger.LogLevel.INFO );
            return connected;
        }

        /// <summary>
        /// Request generating procedure.
        /// </summary>
        private void RequesterProc()
        {
            try
            {
                // Possibly wait a little bit
                Thread.Sleep( 500 );

                // Generate request
                WebClient webClient	= new WebClient();
                // The endpoint's text form, address and port, is appended to the URL as given, so
                // the URL must end where that text is expected.
                byte[] buffer		= webClient.DownloadData( string.Format("{0}{1}", _connRequestUrl, _ep) );

                // Make sure it's succeeded
                if( buffer.Length > 0 )
                {	
                    // Downloaded
                    if( _server != null ) _server.Stop();
                }
                else
                {
                    // An empty reply waits up to _timeout ms for a connection before giving up and
                    // stopping the listener.
                    if( !_connectedEvent.WaitOne( _timeout, false ) )
                    {
                        _server.Stop();
                    }
                }
            }
            catch(Exception)
            {
                // A failed request stops the listener too, so the blocked AcceptSocket ends.
                TcpListenerEx server = _server;
                if( server != null ) server.Stop();
            }
        }
    }
}
