using System;
using System.Net;
using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Net;

namespace FenviVo.Grabber
{
    /// <summary>
    /// The grabber's signaling link to the presence server: a UDP or TCP comm handler, as
    /// ClientSettings.SignalingChannel says, toward the first endpoint Settings.PresenceServer
    /// resolved. Net events go to the handler given at construction; when a TCP link drops, the
    /// error handler gets a loss_of_connection error.
    /// </summary>
    public class NetHandler : ICommHandlerOwner
    {
        private Settings _settings;
        private NetEventHandler _netEventHandler;
        private Events.ErrorEventHandler _errorEventHandler;
        private CommHandler _commHandler = null;
        private eTransport _transport = eTransport.udp;
        private object _lock = new object();

        public NetHandler(Settings settings, NetEventHandler netEventHandler, Events.ErrorEventHandler errorEventHandler)
        {
            _settings = settings;
            _netEventHandler = netEventHandler;
            _errorEventHandler = errorEventHandler;
        }

        /// <summary>
        /// Drops the link in use, if any, and opens a new one from the current settings, so it
        /// also serves to reconnect after a loss. Any channel other than TCP is sent over UDP.
        /// </summary>
        public bool Init()
        {
            lock (_lock)
            {
                UnInit();

                try
                {
                    _transport = _settings.ClientSettings.SignalingChannel == eTransport.tcp ? eTransport.tcp : eTransport.udp;
                    IPEndPoint server = _settings.PresenceServer.IP[0];

                    if (_transport == eTransport.tcp)
                    {
                        _commHandler = new TcpCommHandler(server);
                    }
                    else
                    {
                        _commHandler = new UdpCommHandler(server);
                    }

                    _commHandler.NetEventHandler += _netEventHandler;
                    _commHandler.ErrorEventHandler += _errorEventHandler;
                    _commHandler.Owner = this;

                    bool success = _commHandler.Init();

                    Logger.WriteLog(string.Format("net handler {0} to {1}: {2}", _transport, server, success ? "open" : "failed"), Logger.LogLevel.INFO);

                    return success;
                }
                catch (Exception exc)
                {
                    Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                    Logger.WriteLog(exc.StackTrace, Logger.LogLevel.ERROR);
                }

                return false;
            }
        }

        /// <summary>
        /// The owner is cleared first, so closing the link here is not reported as a loss.
        /// </summary>
        public bool UnInit()
        {
            lock (_lock)
            {
                if (_commHandler != null)
                {
                    _commHandler.Owner = null;
                    _commHandler.UnInit();
                    _commHandler = null;
                }

                return true;
            }
        }

        /// <summary>
        /// A TCP link that has dropped is opened again before the message goes out. Returns false
        /// when there is no link or the message could not be sent.
        /// </summary>
        public bool SendMessageToPresenceServer(NetMessage msg)
        {
            CommHandler handler;

            lock (_lock)
            {
                if (_commHandler != null && _transport == eTransport.tcp && !_commHandler.IsActive)
                {
                    Init();
                }

                handler = _commHandler;
            }

            if (handler == null)
            {
                return false;
            }

            Logger.WriteLog(">>> " + msg.ToString(), Logger.LogLevel.INFO);

            return handler.Send(msg.Serialize(eSerializationVersion.v1));
        }

        /// <summary>
        /// Called by a TCP comm handler whose connection has ended on its own.
        /// </summary>
        public void RemoveFromList(CommHandler commHandler)
        {
            if (commHandler == _commHandler && _errorEventHandler != null)
            {
                _errorEventHandler(this, new Events.ErrorEventArgs(Events.ErrorEventArgs.eType.loss_of_connection, commHandler.ToString()));
            }
        }

        public eTransport Transport
        {
            get
            {
                return _transport;
            }
        }
    }
}
