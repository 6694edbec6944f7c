/*
 * Runs the broadcaster side as one shared instance: it loads grabber profiles, builds a Grabber
 * for each, talks to the presence server through a NetHandler and passes UI, network, error and
 * grabber events to the current AppState. Init must follow GetInstance. It sets the disconnected
 * state first, then creates the net handler and the grabbers, and starts a keep-alive timer only
 * if the handler starts. Two timers drive the rest: the scheduler starts and stops grabbers
 * against each profile's daily window, and the pinger sends pings whose replies refresh
 * _lastPingReply. Long silence, a failed send or a loss-of-connection error drops back to the
 * disconnected state, and UI feedback leaves through SetUI and the UIReflectionRequired event.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using System.Collections;
using System.Reflection;
using FenviVo.Events;
using FenviVo.Common;
using FenviVo.Generic;
using FenviVo.Audio;
using FenviVo.Net;


namespace FenviVo.Grabber
{
    public class GrabControl
    {
        public enum eSchedulerState
        {
            sAuto,
            sManual
        };

        public enum eState
        {
            sDisconnected,
            sRegistration,
            sAuthentication,
            sReady,
            sRecharge,
            sDisabled
        };

        public event UICallbackEventHandler UIReflectionRequired;
        public event ConnectivityEventHandler ConnectivityChanged;

        private const string PROFILE_DB_FILE = "grabprofdb.xml";

        private const int INTERVAL_BETWEEN_PINGS = 5000; // In milliseconds
        private const int PRESENCE_SERVER_ABSENCE_TIMEOUT = 5000; // In milliseconds
        private const int SCHEDULE_TIMER_INTERVAL = 1000; // In milliseconds

        /// <summary>
        /// Minimum gap, set to 10 s in the constructor, between two scheduler actions; Schedule
        /// measures it from _lastGrabberStarted, which both starts and stops update.
        /// </summary>
        private TimeSpan BETWIXT_GRABBERS_START_INTERVAL;

        private AppState        _state;
        private Settings        _settings;
        /// <summary>
        /// Grabbers keyed by their Guid as upper-case text; being a SortedList, every loop over
        /// Values visits them in key order, and Add throws on a repeated key.
        /// </summary>
        private SortedList      _grabbers;
        private ArrayList       _grabberProfiles;
        private GrabberProfileDatabase _db;
        /// <summary>
        /// Non-null only while scheduling runs; IsSchedulerActive is just this null check.
        /// </summary>
        protected System.Timers.Timer _tmrScheduler;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first scheduled start is never held back.
        /// </summary>
        private DateTime _lastGrabberStarted;

        private NetHandler _netHandler;
        private System.Threading.Timer _tmrKeepAlive;
        /// <summary>
        /// Written by HandlePingReply and read by OnKeepAlive, both under _pingerLock.
        /// </summary>
        private DateTime _lastPingReply;
        /// <summary>
        /// Stays null until set through ExternalIP, so status reports sent before that carry null.
        /// </summary>
        private System.Net.IPEndPoint _externalIP;

        /// <summary>
        /// Created by GetInstance and cleared by DestroyInstance.
        /// </summary>
        private static GrabControl _this = null;

        /// <summary>
        /// One lock per event kind: events of the same kind run one at a time, but different kinds
        /// are not serialized against each other.
        /// </summary>
        private object _internalEventLock;
        private object _netEventLock;
        private object _uiEventLock;
        private object _uiCallbackEventLock;
        private object _errorEventLock;
        private object _pingerLock;

        /// <summary>
        /// Settings come from grabber.xml in the working directory and the profiles from
        /// PROFILE_DB_FILE beside it; the grabbers themselves are made in Init, once the net
        /// handler exists. The last ping reply counts from now, so the first pings are not taken
        /// for a lost connection.
        /// </summary>
        private GrabControl()
        {
            _internalEventLock = new object();
            _netEventLock = new object();
            _uiEventLock = new object();
            _uiCallbackEventLock = new object();
            _errorEventLock = new object();
            _pingerLock = new object();

            BETWIXT_GRABBERS_START_INTERVAL = new TimeSpan(0, 0, 10);

            _settings = new Settings(null);
            _settings.Load();

            _db = new GrabberProfileDatabase(PROFILE_DB_FILE);
            _grabberProfiles = new ArrayList();
            _grabbers = new SortedList();

            _lastPingReply = DateTime.Now;
        }

        /// <summary>
        /// Opens the log before the first construction so everything built afterwards can log;
        /// later calls return the same object.
        /// </summary>
        public static GrabControl GetInstance()
        {
            if (_this == null)
            {
                Logger.OpenLog("fenvivograbber.log", null);
                _this = new GrabControl();
            }

            return _this;
        }


        /// <summary>
        /// Tears down, closes the log and drops the instance, so the next GetInstance builds a
        /// fresh one with freshly loaded settings.
        /// </summary>
        public static void DestroyInstance()
        {
            if (_this != null)
            {
                _this.OnDestroy();
            }

            Logger.CloseLog();

            _this = null;

            System.GC.Collect();
        }


        private void OnDestroy()
        {
            // Stopping the scheduler first also stops every grabber, and clears the timer field so
            // a late tick will not start one again.
            StopScheduledTasks();

            SaveConfiguration();

            foreach (Grabber grabber in _this._grabbers.Values)
            {
                grabber.UnInit();
            }

            // The pinger stops before the net handler is shut down, so no ping goes out through an
            // un-initialised handler.
            StopPinger();

            // Init may never have run, so the handler can be null here.
            if (_netHandler != null)
            {
                _netHandler.SendMessageToPresenceServer(new EndOfSessionReport(eOriginatorType.broadcaster));
                _netHandler.UnInit();
            }
            
            _settings.Save();
        }

        public void SignOut()
        {
            // Ends the session on the server, then re-initialises the handler for the next login;
            // the user is replaced by blank fields that keep only the Guid, and that is saved.
            _netHandler.SendMessageToPresenceServer(new EndOfSessionReport(eOriginatorType.broadcaster));
            _netHandler.Init();

            _settings.User = new UserInfo("", "", _settings.Guid);
            _settings.Save();

            SetState(DisconnectedState.GetInstance());
        }

        public void SetState(AppState state)
        {
            // Setting the current state again does nothing, so its Init is not rerun.
            if (_state != null && _state.Equals(state))
                return;

            if (_state != null)
            {
                _state.UnInit();
            }

            // The field changes before Init, so anything Init calls back into already sees the new
            // state.
            _state = state;


            _state.Init(this);
        }

        public void SetUI(Object sender, UICallbackEventArgs e)
        {
            // Handlers run on the caller's thread, which may be a timer or download thread rather
            // than the UI thread.
            lock (_uiCallbackEventLock)
            {
                if (UIReflectionRequired != null)
                {
                    UIReflectionRequired(sender, e);
                }
            }
        }

        public void OnUIEvent(object sender, UIEventArgs e)
        {
            // Exceptions from the state are logged and swallowed, so the UI caller never sees
            // them.
            try
            {
                lock (_uiEventLock)
                {
                    _state.HandleUIEvent(sender, e);
                }
            }
            catch(Exception exc)
            {
                Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(exc.StackTrace, Logger.LogLevel.ERROR);
            }

        }

        /// <summary>
        /// Passed to NetHandler in Init; a failure inside the state is logged rather than thrown
        /// back into the net handler.
        /// </summary>
        private void OnNetEvent(object sender, NetEventArgs e)
        {
            try
            {
                lock (this._netEventLock)
                {
                    this._state.HandleNetEvent(sender, e);
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(exc.StackTrace, Logger.LogLevel.ERROR);
            }
        }

        private void OnErrorEvent(object sender, Events.ErrorEventArgs e)
        {
            lock (_errorEventLock)
            {
                Logger.WriteLog("### " + e.ToString());

                // Connection loss is handled here and never reaches the state; every other error
                // type goes to the current state.
                switch (e.Type)
                {
                    case (Events.ErrorEventArgs.eType.loss_of_connection):
                        {
                            // set eDisconnected state
                            HandleConnectionLoss();
                            break;
                        }
                    default:
                        {
                            this._state.HandleErrorEvent(sender, e);
                            break;
                        }
                }
            }
        }

        private void OnInternalEvent(object sender, InternalEventArgs e)
        {
            lock (_internalEventLock)
            {
                _state.HandleInternalEvent(sender, e);
            }
        }

        public void NotifyConnectivityListeners(ConnectivityEventArgs e)
        {
            if (ConnectivityChanged != null)
            {
                ConnectivityChanged(this, e);
            }
        }

        /// <summary>
        /// The id is the profile's index in the list; handlers are attached after grabber.Init, so
        /// events raised during Init do not reach this class.
        /// </summary>
        private void InitGrabber(int id, GrabberProfile profile)
        {
            Logger.WriteLog("initializing grabber {0}", Logger.LogLevel.INFO, profile.Alias);

            Grabber grabber = new Grabber(id, profile, this);
            grabber.Init();
            grabber.StateEventHandler += new GrabberStateEventHandler(OnGrabberStateEvent);
            grabber.EncoderEventHandler += new FrameEncoderEventHandler(OnEncoderEvent);
            grabber.MotionDetectionEventHandler += new EventHandler(OnMotionDetectionEvent);
            // Throws if two profiles share a Guid, which ends Init at that profile.
            _grabbers.Add(grabber.Guid.ToString().ToUpper(), grabber);

            Logger.WriteLog("initialized grabber {0}", Logger.LogLevel.INFO, profile.Alias);
        }

        public void Init()
        {
            // The state is set before the net handler exists, so the first net events already find
            // a state to handle them.
            SetState(DisconnectedState.GetInstance());


            // Create net handler object.
            _netHandler = new NetHandler(_settings,
                                            new NetEventHandler(OnNetEvent),
                                            new Events.ErrorEventHandler(OnErrorEvent));

            LoadConfiguration();
            // One grabber per loaded profile; a missing or unreadable profile file gives none.
            for (int i = 0; i < _grabberProfiles.Count; i++)
            {
                InitGrabber(i, (GrabberProfile)_grabberProfiles[i]);
            }

            // StartPinger is called only here, so if the handler fails to initialise no pings are
            // sent.
            if (_netHandler.Init())
            {
                StartPinger();
            }

            // The user may download a newer version at once.
            if (_settings.CheckForUpdate && ClientSettings.LatestGrabberVersion > Version)
            {
                // Shown only when update checks are on and the client settings report a version
                // above this assembly's.
                SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tShowPopupNotifier, new Notification(String.Format("Version {0} is available. Download it now?", ClientSettings.LatestGrabberVersion), Notification.eType.tQuestion)));
            }
        }

        /// <summary>
        /// Encoder output reaches the state as an internal frame-encoder event carrying the
        /// encoder's data.
        /// </summary>
        private void OnEncoderEvent(object sender, FrameEncoderEventArgs e)
        {
            _state.HandleInternalEvent(sender, new InternalEventArgs(InternalEventArgs.eType.tFrameEncoderEvent, e.Data));
        }

        public void OnGrabberStateEvent(object sender, GrabberStateEventArgs e)
        {
            // The server gets the changed grabber's status first, then the UI, then the state.
            DistributeGrabberStatus((Grabber)sender);

            if (eGrabberState.running == e.State)
            {
                // A grabber is active. Disable the start button.
                SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tEnableControls, (byte)0));
            }
            else
            {
                // Check is some grabber producing an output. If no, 
                // enable start button.

                bool active = false;
                // Only the running state counts here, so a grabber that is only recording still
                // lets the controls be enabled.
                foreach (Grabber grabber in _grabbers.Values)
                {
                    if (grabber.State == eGrabberState.running)
                    {
                        active = true;
                        break;
                    }
                }

                if (!active)
                {
                    SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tEnableControls, (byte)1));
                }
            }

            _state.HandleInternalEvent(sender, new InternalEventArgs(InternalEventArgs.eType.tGrabberStateChanged));
        }

        /// <summary>
        /// Motion events reach the state as tMotionDetected internal events; the incoming event
        /// args are dropped.
        /// </summary>
        private void OnMotionDetectionEvent(object sender, EventArgs e)
        {
            _state.HandleInternalEvent(sender, new InternalEventArgs(InternalEventArgs.eType.tMotionDetected));
        }

        /// <summary>
        /// Sends one GrabberStatusResp with an entry per grabber in the list; the error description
        /// is filled only for grabbers in the error state, and an empty list still sends a response
        /// with no entries.
        /// </summary>
        public void DistributeGrabberStatus(ArrayList grabbers)
        {
            ArrayList status = new ArrayList();

            foreach (Grabber grabber in grabbers)
            {
                status.Add(new GrabberStatus(grabber.Profile.ID, _externalIP, Dns.GetHostName(), grabber.Profile.Alias, grabber.Profile.Grabber, _settings.MediaTransport, grabber.Profile.PublishingPoint, grabber.Profile.On.ToString(), grabber.Profile.Off.ToString(), grabber.Profile.AlwaysOn, grabber.State, grabber.Profile.Mode, grabber.Guid, grabber.Profile.SaveCapture, grabber.Profile.Public, eGrabberState.error == grabber.State ? grabber.LastErrorDescription : "", grabber.LastFrame, grabber.Profile.AudioOn, grabber.Profile.AudioDevice, grabber.Profile.MotionSettings));
            }

            _netHandler.SendMessageToPresenceServer(new GrabberStatusResp(eOriginatorType.broadcaster, _settings.User.Login, status, ""));
        }

        /// <summary>
        /// Same report as above for a single grabber.
        /// </summary>
        public void DistributeGrabberStatus(Grabber g)
        {
            ArrayList status = new ArrayList();

            status.Add(new GrabberStatus(g.Profile.ID, _externalIP, Dns.GetHostName(), g.Profile.Alias, g.Profile.Grabber, _settings.MediaTransport, g.Profile.PublishingPoint, g.Profile.On.ToString(), g.Profile.Off.ToString(), g.Profile.AlwaysOn, g.State, g.Profile.Mode, g.Guid, g.Profile.SaveCapture, g.Profile.Public, eGrabberState.error == g.State ? g.LastErrorDescription : "", g.LastFrame, g.Profile.AudioOn, g.Profile.AudioDevice, g.Profile.MotionSettings));

            _netHandler.SendMessageToPresenceServer(new GrabberStatusResp(eOriginatorType.broadcaster, _settings.User.Login, status, ""));
        }

        public void DistributeGrabberActivationReport(Grabber g, eMode mode, eActivationType activeType)
        {
            // Activation report
            _netHandler.SendMessageToPresenceServer(new GrabberActivationReport(eOriginatorType.broadcaster, g.Profile.Alias, activeType, mode, 1, g.Profile.PublishingPoint, g.Profile.Public, g.Profile.Mode));
        }

        public bool SendRegistrationRequest(UserInfo user)
        {
            // The returned value and the status message tell whether the request was sent, not
            // whether registration succeeded.
            bool isSent = _netHandler.SendMessageToPresenceServer(new RegistrationReq(eOriginatorType.broadcaster, user));

            SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tSetStatusMessage, isSent ? "Registering, please wait..." : "Registration request hasn not been sent"));

            return isSent;
        }

        public bool SendAuthenticationRequest(UserInfo user)
        {
            return _netHandler.SendMessageToPresenceServer(new AuthenticationReq(eOriginatorType.broadcaster, user));
        }

        public bool SendGrabberActivationAllowedRequest(Grabber g, eGrabberMode mode)
        {
            return _netHandler.SendMessageToPresenceServer(new GrabberActivationAllowedReq(eOriginatorType.broadcaster, 1, g.Guid, eActivationType.local, mode));
        }

        /// <summary>
        /// Replaces the profile list wholesale but does not rebuild existing Grabber objects;
        /// always returns true, since Load signals failure only by returning fewer profiles.
        /// </summary>
        public bool LoadConfiguration()
        {
            _grabberProfiles = _db.Load();

            return true;
        }

        public bool SaveConfiguration()
        {
            return _db.Save(_grabberProfiles);
        }

        /// <summary>
        /// Ticks every SCHEDULE_TIMER_INTERVAL ms, and AutoReset keeps it repeating until
        /// StopScheduledTasks.
        /// </summary>
        public void StartScheduledTasks()
        {
            _tmrScheduler = new System.Timers.Timer(SCHEDULE_TIMER_INTERVAL);
            _tmrScheduler.Elapsed += new ElapsedEventHandler(OnSchedulerEvent);
            _tmrScheduler.AutoReset = true;
            _tmrScheduler.Enabled = true;

            {
                SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tSchedulerStateChanged, (byte)0));
            }
        }

        /// <summary>
        /// Stops every grabber whatever started it, not only those the scheduler started.
        /// </summary>
        public void StopScheduledTasks()
        {
            if (_tmrScheduler != null)
            {
                _tmrScheduler.Stop();
                _tmrScheduler = null;
            }

            foreach (Grabber grabber in _grabbers.Values)
            {
                grabber.Stop();
            }

            SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tSchedulerStateChanged, (byte)1));
        }

        protected void OnSchedulerEvent(Object source, ElapsedEventArgs e)
        {
            // A tick can still arrive after StopScheduledTasks cleared the field; this check skips
            // it then.
            if (IsSchedulerActive)
            {
                if (((System.Timers.Timer)source).Interval != SCHEDULE_TIMER_INTERVAL)
                {
                    ((System.Timers.Timer)source).Interval = SCHEDULE_TIMER_INTERVAL;
                }
                Schedule();
            }
        }

        /// <summary>
        /// All grabbers share one 10 s gap: if A and B both become due at 08:00:00, A starts then
        /// and B waits for the first tick at or after 08:00:10. A stop also resets the gap, and
        /// grabbers are visited in key order.
        /// </summary>
        public void Schedule()
        {
            foreach (Grabber grabber in _grabbers.Values)
            {
                // Only idle grabbers are started and only running ones stopped; grabbers in any
                // other state are left alone.
                if (ShouldGrabberBeActive(grabber.Profile))
                {
                    if (grabber.State == eGrabberState.idle)
                    {
                        DateTime now = DateTime.Now;

                        now = now.Subtract(this.BETWIXT_GRABBERS_START_INTERVAL);

                        if (now.CompareTo(_lastGrabberStarted) >= 0)
                        {
                            Logger.WriteLog(string.Format("scheduler starts grabber {0}", grabber.Profile.Grabber));

                            // Start takes the current DirectBroadcast and MediaTransport, which
                            // ExternalIP and HandlePingReply can change.
                            grabber.Start(_settings.DirectBroadcast, _settings.MediaTransport, true);

                            _lastGrabberStarted = DateTime.Now;
                        }
                    }
                }
                else
                {
                    if (grabber.State == eGrabberState.running)
                    {
                        DateTime now = DateTime.Now;

                        now = now.Subtract(this.BETWIXT_GRABBERS_START_INTERVAL);

                        if (now.CompareTo(_lastGrabberStarted) >= 0)
                        {
                            Logger.WriteLog(string.Format("scheduler stops grabber {0}", grabber.Profile.Grabber));

                            grabber.Stop();

                            _lastGrabberStarted = DateTime.Now;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Active from On inclusive to Off exclusive by today's time of day: with On 08:00 and Off
        /// 18:00, 18:00:00 is already inactive. If Off is at or before On, as with both at
        /// 00:00:00, only AlwaysOn makes the grabber active.
        /// </summary>
        public bool ShouldGrabberBeActive(GrabberProfile profile)
        {
            if (profile.AlwaysOn)
            {
                return true;
            }

            DateTime now = DateTime.Now;
            DateTime onTime = new DateTime(now.Year, now.Month, now.Day, profile.On.Hour, profile.On.Minute, profile.On.Second, 0);
            DateTime offTime = new DateTime(now.Year, now.Month, now.Day, profile.Off.Hour, profile.Off.Minute, profile.Off.Second, 0);
            return ((now.CompareTo(onTime) >= 0) && (now.CompareTo(offTime) < 0));
        }

#pragma warning disable 168

        public System.Collections.SortedList Grabbers
        {
            get { return _grabbers; }
        }

        public bool IsSchedulerActive
        {
            get
            {
                return null != _tmrScheduler;
            }
        }

        private bool StartPinger()
        {
            // Due time 0 sends the first ping at once, then one every PingFreq milliseconds on a
            // thread-pool thread.
            _tmrKeepAlive = new System.Threading.Timer(new TimerCallback(OnKeepAlive), null, 0, _settings.ClientSettings.PingFreq);


            return true;
        }

        private void OnKeepAlive(object param)
        {
            lock (this._pingerLock)
            {
                DateTime now = DateTime.Now;

                // Time since the last reply; each reply resets it, so it grows only while the
                // server is silent.
                int delta = Util.SystemDateTimeTicksToMs((now.Subtract(_lastPingReply)).Ticks);

                // Within one ping period nothing is reported; past the absence timeout the
                // connection counts as lost, and in every case past the period the listeners get a
                // delay figure.
                if (delta > _settings.ClientSettings.PingFreq)
                {
                    if (delta >= _settings.ClientSettings.ServerAbsenceTimeout)
                    {
                        HandleConnectionLoss();
                    }

                    // With PingFreq 5000 and the last reply 8 s ago, the reference point is now
                    // minus 5 s, the gap is 3 s and half of it, 1.5 s worth of ticks, is reported;
                    // PingFreq / 1000 drops any fraction of a second.
                    int connectionDelay = Math.Abs(Util.SystemDateTimeTicksToMs((this._lastPingReply.Ticks - (DateTime.Now.Subtract(new TimeSpan(0, 0, _settings.ClientSettings.PingFreq / 1000))).Ticks) / 2));

                    NotifyConnectivityListeners(new ConnectivityEventArgs(connectionDelay));
                }
            }

            // The ping is sent outside the lock; a failed send also counts as connection loss, so
            // HandleConnectionLoss can run twice in one tick.
            if (!_netHandler.SendMessageToPresenceServer(new Ping(eOriginatorType.broadcaster, _settings.User.Login, Version)))
            {
                HandleConnectionLoss();
            }
        }

        private bool StopPinger()
        {
            if (null != _tmrKeepAlive)
            {
                _tmrKeepAlive.Dispose();
                _tmrKeepAlive = null;
            }

            return true;
        }

        /// <summary>
        /// Falls back to the disconnected state and rebuilds ClientSettings and PresenceServer from
        /// their URLs for the current login, which also resets the log level and web-log URL.
        /// </summary>
        private void HandleConnectionLoss()
        {
            SetState(DisconnectedState.GetInstance());


            _settings.ClientSettings = new ClientSettings(_settings.ClientSettingsUrl, _settings.User.Login);
            Logger.Type = _settings.ClientSettings.LogLevel;
            Logger.Url = _settings.ClientSettings.WebLog ? _settings.ClientSettings.LogUrl : "";
            _settings.PresenceServer = new PresenceServer(_settings.IPSettingsUrl, _settings.User.Login);

            // Over TCP the handler is left as it is; over UDP it is re-initialised; any other
            // transport gets nothing further.
            switch (_netHandler.Transport)
            {
                case eTransport.tcp:
                    {
                        return;
                    }
                case eTransport.udp:
                    {
                        _netHandler.Init();

                        break;
                    }
            }
        }

        public void HandlePingReply(PingReply msg)
        {
            lock (this._pingerLock)
            {
                _lastPingReply = DateTime.Now;

                _settings.User.ServiceType = msg.ServiceType;

                // A changed media transport restarts each running or recording grabber on the new
                // transport; idle or failed ones pick it up at their next start.
                if (_settings.MediaTransport != msg.MediaTransport)
                {
                    _settings.MediaTransport = msg.MediaTransport;

                    foreach (Grabber g in _grabbers.Values)
                    {
                        switch (g.State)
                        {
                            case eGrabberState.running:
                            case eGrabberState.recording:
                                {
                                    g.Stop();
                                    g.Start(_settings.DirectBroadcast, _settings.MediaTransport, true);

                                    break;
                                }
                        }
                    }
                }


                // Half the round trip, with Timestamp in the same tick units as _lastPingReply: a
                // ping stamped 200 ms before this reply gives 100 ms.
                int connectionDelay = Util.SystemDateTimeTicksToMs((_lastPingReply.Ticks - msg.Timestamp) / 2);

                NotifyConnectivityListeners(new ConnectivityEventArgs(connectionDelay));
            }
        }
#pragma warning restore 168
        /// <summary>
        /// Counts every grabber that is neither idle nor in error, the one asked about included.
        /// With SimultaneousBroadcast 2 and one running the count is 1, so true; with two it is
        /// false. A MaximumBitrate below 1, or any exception while getting the yield, also gives
        /// false.
        /// </summary>
        public bool CanGrabberBeStarted(Grabber grabber)
        {
            try
            {
                Yield yield = _settings.ServicePolicy.GetYield(this._settings.User.ServiceType);

                if (yield.MaximumBitrate >= 1)
                {
                    int count = 0;

                    foreach (Grabber g in this._grabbers.Values)
                    {
                        if (eGrabberState.idle != g.State &&
                            eGrabberState.error != g.State)
                        {
                            count++;
                        }
                    }

                    if (count < yield.SimultaneousBroadcast)
                        return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public NetHandler NetHandler
        {
            get
            {
                return _netHandler;
            }
        }

        public DateTime LastPingReply
        {
            get
            {
                return _lastPingReply;
            }
        }

        public void DownloadLatestVersion()
        {
            // Each call starts a new thread, and the notifier it raises comes from that thread.
            Thread thread = new Thread(new ThreadStart(UpdateDownloadThreadProc));
            thread.Start();
        }

        /// <summary>
        /// Saves the file ClientSettings.LatestGrabber names into the working directory, under the
        /// last part of its URL, and tells the user where it went or why it failed.
        /// </summary>
        private void UpdateDownloadThreadProc()
        {
            try
            {
                Uri uri = new Uri(_settings.ClientSettings.LatestGrabber);
                string file = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(uri.LocalPath));

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(uri, file);
                }

                Logger.WriteLog("latest version downloaded to " + file, Logger.LogLevel.INFO);
                SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tShowPopupNotifier, new Notification("The latest version has been downloaded to " + file)));
            }
            catch (Exception exc)
            {
                Logger.WriteLog(exc.Message, Logger.LogLevel.ERROR);
                SetUI(this, new UICallbackEventArgs(UICallbackEventArgs.eType.tShowPopupNotifier, new Notification("The latest version could not be downloaded: " + exc.Message, Notification.eType.tError)));
            }
        }

        public IPEndPoint ExternalIP
        {
            get { return _externalIP; }
            // Setting the address also recomputes DirectBroadcast, which later grabber starts use.
            set
            {
                _externalIP = value;
                _settings.DirectBroadcast = IsConnectionDirect;
            }
        }

        public bool IsConnectionDirect
        {
            get
            {
                bool equals = false;
                IPAddress[] addressList = Dns.GetHostByName(Dns.GetHostName()).AddressList;
                IPAddress[] localAddresses = new IPAddress[addressList.Length + 1];
                for (int i = 0; i < addressList.Length; i++)
                {
                    localAddresses[i] = addressList[i];
                }
                localAddresses[localAddresses.Length - 1] = IPAddress.Parse("127.0.0.1");

                for (int i = 0; (i < localAddresses.Length) && !equals; i++)
                {
                    equals = Util.CompareByteArrays(_externalIP.Address.GetAddressBytes(), localAddresses[i].GetAddressBytes());
                }

                return equals;
            }
        }

        public Settings Settings
        {
            get
            {
                return _settings;
            }
        }

        public Version Version
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }

        }

        public eState State
        {
            get
            {
                // Before the first SetState this reports sDisconnected.
                return _state != null ? _state.State : eState.sDisconnected;
            }
        }

        public ClientSettings ClientSettings 
        {
            get
            {
                return _settings.ClientSettings;
            }
        }


        public string[] CaptureAudioDevices
        {
            get
            {

                string[] audioDevices = null;

                uint audioDeviceNumber = WavePlayerRecorder.QuerySoundDevices(WavePlayerRecorder.eConfig.cRecorder, ref audioDevices);

                // Index 0 holds "Default", the same name profiles fall back to, followed by the
                // recorder devices in query order; with no devices the array holds only "Default".
                string[] retVal = new string[1 + audioDeviceNumber];

                retVal[0] = "Default";
                if (audioDeviceNumber > 0)
                {
                    for (int i = 0; i < audioDeviceNumber; i++)
                        retVal[i+1] = audioDevices[i];
                }

                return retVal;
            }
        }


        public bool IsMotionDetectionAllowed
        {
            get
            {
                // The service type checked here is refreshed by every ping reply.
                return this._settings.ClientSettings.MotionDetectionServiceLevels.Contains(this._settings.User.ServiceType);
            }
        }
    }
}
