/*
 * Turns GrabControl's status, state, connectivity and notification callbacks into label text,
 * enabled flags and a grabber list, and turns clicks into calls on GrabControl or on one Grabber.
 * Callbacks touch no control directly: OnUIReflectionRequired and OnConnectivityChanged queue
 * ApplyUICallback and ApplyConnectivity with BeginInvoke. The grabber list is rebuilt from
 * GrabControl.Grabbers after each state-bearing callback, after the profile dialog closes and
 * after a stop, and the selected grabber stays selected. Register and sign in put the typed
 * account into GrabControl's settings before raising the UI event.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using FenviVo.Common;
using FenviVo.Events;
using FenviVo.Net;

namespace FenviVo.Grabber
{
	/// <summary>
	/// The grabber's main window: status line, account, grabbers and the session buttons.
	/// GrabControl's callbacks come on other threads and are posted onto the window's thread.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		#region Data

		/// <summary>
		/// Set once in the constructor; every button handler and RefreshGrabbers call into it.
		/// </summary>
		private GrabControl _grabControl = null;
		private System.Windows.Forms.Label		_lblStatus;
		private System.Windows.Forms.Label		_lblState;
		private System.Windows.Forms.Label		_lblDelay;
		private System.Windows.Forms.GroupBox	_groupAccount;
		private System.Windows.Forms.Label		label1;
		private System.Windows.Forms.TextBox	_txtLogin;
		private System.Windows.Forms.Label		label2;
		private System.Windows.Forms.TextBox	_txtPassword;
		private System.Windows.Forms.Button		_btnRegister;
		private System.Windows.Forms.Button		_btnSignIn;
		private System.Windows.Forms.GroupBox	_groupGrabbers;
		private System.Windows.Forms.ListBox	_lstGrabbers;
		private System.Windows.Forms.Button		_btnProfile;
		private System.Windows.Forms.Button		_btnStart;
		private System.Windows.Forms.Button		_btnStop;
		private System.Windows.Forms.CheckBox	_chkScheduler;
		private System.Windows.Forms.Button		_btnSignOut;
		private System.Windows.Forms.Button		_btnDownload;
		private System.Windows.Forms.Button		_btnExit;

		// Required designer variable.
		private System.ComponentModel.Container components = null;

		#endregion

		#region Construction

		public MainForm( GrabControl grabControl )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			_grabControl = grabControl;

			// The handle is made now, so callbacks raised before the window is shown are posted
			// to it instead of being dropped.
			CreateHandle();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}

			base.Dispose( disposing );
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// Called on any thread; a closed window drops the callback.
		/// </summary>
		public void OnUIReflectionRequired( object sender, UICallbackEventArgs e )
		{
			if( IsDisposed || !IsHandleCreated )
				return;

			// BeginInvoke returns at once, so the raising thread never waits for the window. It
			// needs a window handle, which is why IsHandleCreated is checked first.
			BeginInvoke( new UICallbackEventHandler( ApplyUICallback ), new object[] { sender, e } );
		}

		public void OnConnectivityChanged( object sender, ConnectivityEventArgs e )
		{
			if( IsDisposed || !IsHandleCreated )
				return;

			BeginInvoke( new ConnectivityEventHandler( ApplyConnectivity ), new object[] { sender, e } );
		}

		private void ApplyUICallback( object sender, UICallbackEventArgs e )
		{
			switch( e.Type )
			{
				case UICallbackEventArgs.eType.tSetStatusMessage:
					_lblStatus.Text = e.Data != null ? e.Data.ToString() : "";
					break;

				case UICallbackEventArgs.eType.tControlStateChanged:
					// Account controls serve only registration and sign-in; sign out is there in
					// every other state.
					GrabControl.eState state = (GrabControl.eState)(byte)e.Data;
					// Substring(1) drops the enum name's first letter, so sReady shows as "State:
					// Ready".
					_lblState.Text = "State: " + state.ToString().Substring( 1 );
					_groupAccount.Enabled = state == GrabControl.eState.sRegistration;
					// Every state change enables these again, undoing the disable that
					// SubmitAccount sets while a request is out.
					_btnRegister.Enabled = _btnSignIn.Enabled = true;
					_btnSignOut.Enabled = state != GrabControl.eState.sRegistration;
					_chkScheduler.Enabled = state == GrabControl.eState.sReady;
					RefreshGrabbers();
					break;

				case UICallbackEventArgs.eType.tEnableControls:
					// No data means enable; otherwise the byte says 0 disable, 1 enable. Grabber
					// state changes send it too, so the list is shown again.
					_btnRegister.Enabled = _btnSignIn.Enabled = e.Data == null || (byte)e.Data != 0;
					RefreshGrabbers();
					break;

				case UICallbackEventArgs.eType.tSchedulerStateChanged:
					// The checkbox is wired to Click, not CheckedChanged, so setting Checked here
					// does not call OnChkScheduler.
					_chkScheduler.Checked = (GrabControl.eSchedulerState)(byte)e.Data == GrabControl.eSchedulerState.sAuto;
					RefreshGrabbers();
					break;

				case UICallbackEventArgs.eType.tShowPopupNotifier:
					ShowNotification( e.Data as Notification );
					break;

				default:
					break;
			}
		}

		private void ApplyConnectivity( object sender, ConnectivityEventArgs e )
		{
			// For example, a level named lGood shows as "(Good)", after the half round trip in
			// milliseconds.
			_lblDelay.Text = string.Format( "Connection delay: {0} ms ({1})", e.HalfRoundtrip, e.Level.ToString().Substring( 1 ) );
		}

		/// <summary>
		/// A notification that carries a link shows its text and the link. A question is the offer
		/// of a newer version: yes downloads it.
		/// </summary>
		private void ShowNotification( Notification notification )
		{
			if( notification == null )
				return;

			UrlLink link = notification.Data as UrlLink;
			// A link shows as its text and, on the next line, its url. Other data shows as its
			// ToString, and null data shows as an empty box.
			string text = link != null ? link.Text + "\n" + link.Url : ( notification.Data != null ? notification.Data.ToString() : "" );

			if( notification.Type == Notification.eType.tQuestion )
			{
				if( MessageBox.Show( this, text, "FenviVo", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes )
					_grabControl.DownloadLatestVersion();
				return;
			}

			// tError gets the error icon; every other non-question type gets the information icon.
			MessageBox.Show( this, text, "FenviVo", MessageBoxButtons.OK, notification.Type == Notification.eType.tError ? MessageBoxIcon.Error : MessageBoxIcon.Information );
		}

		private void RefreshGrabbers()
		{
			// Each refresh makes new GrabberItem objects, so the old selection is matched by its
			// Grabber, not by the item itself.
			GrabberItem selected = _lstGrabbers.SelectedItem as GrabberItem;
			_lstGrabbers.Items.Clear();

			if( _grabControl.Grabbers != null )
			{
				foreach( Grabber grabber in _grabControl.Grabbers.Values )
				{
					int index = _lstGrabbers.Items.Add( new GrabberItem( grabber ) );
					if( selected != null && selected.Grabber == grabber )
						_lstGrabbers.SelectedIndex = index;
				}
			}

			// Falls back to the first entry when the earlier selection is gone or none was made.
			if( _lstGrabbers.SelectedIndex < 0 && _lstGrabbers.Items.Count > 0 )
				_lstGrabbers.SelectedIndex = 0;

			_btnProfile.Enabled = _lstGrabbers.Items.Count > 0;
			// Start and Stop are enabled together whenever the list has entries, whatever state
			// the selected grabber is in.
			_btnStart.Enabled = _btnStop.Enabled = _lstGrabbers.Items.Count > 0;
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			RefreshGrabbers();
		}

		/// <summary>
		/// What the user typed in the boxes goes to the settings before the event is raised; the buttons
		/// stay disabled until the callback that enables them.
		/// </summary>
		private void OnBtnRegister( object sender, System.EventArgs e )
		{
			SubmitAccount( UIEventArgs.eType.tRegister );
		}

		private void OnBtnSignIn( object sender, System.EventArgs e )
		{
			SubmitAccount( UIEventArgs.eType.tAuthenticate );
		}

		private void SubmitAccount( UIEventArgs.eType type )
		{
			_btnRegister.Enabled = _btnSignIn.Enabled = false;
			// This replaces Settings.User, whose Login Grabber.Start later passes to the media
			// server and encoder.
			_grabControl.Settings.User = new UserInfo( _txtLogin.Text, _txtPassword.Text, _grabControl.Settings.Guid );
			_grabControl.OnUIEvent( this, new UIEventArgs( type ) );
		}

		private void OnBtnSignOut( object sender, System.EventArgs e )
		{
			_grabControl.OnUIEvent( this, new UIEventArgs( UIEventArgs.eType.tSignOut ) );
		}

		private void OnBtnDownload( object sender, System.EventArgs e )
		{
			_grabControl.DownloadLatestVersion();
		}

		private void OnBtnExit( object sender, System.EventArgs e )
		{
			Close();
		}

		private void OnBtnProfile( object sender, System.EventArgs e )
		{
			GrabberItem item = _lstGrabbers.SelectedItem as GrabberItem;
			if( item == null )
				return;

			GrabberProfileDlg dlg = new GrabberProfileDlg( _grabControl, item.Grabber );
			// The dialog's callbacks take the same posted path as GrabControl's. ShowDialog blocks
			// until it closes, and the refresh then shows any changed alias or device.
			dlg.UIReflectionRequired += new UICallbackEventHandler( OnUIReflectionRequired );
			dlg.ShowDialog( this );
			RefreshGrabbers();
		}

		/// <summary>
		/// The by-hand start: refused here past the service's limit of simultaneous broadcasts,
		/// else the server is asked, and the ready state starts the grabber on its reply.
		/// </summary>
		private void OnBtnStart( object sender, System.EventArgs e )
		{
			GrabberItem item = _lstGrabbers.SelectedItem as GrabberItem;
			if( item == null )
				return;

			if( _grabControl.CanGrabberBeStarted( item.Grabber ) )
				_grabControl.SendGrabberActivationAllowedRequest( item.Grabber, item.Grabber.Profile.Mode );
			else
				ShowNotification( new Notification( "No more grabbers can broadcast at once with your service.", Notification.eType.tError ) );
		}

		private void OnBtnStop( object sender, System.EventArgs e )
		{
			GrabberItem item = _lstGrabbers.SelectedItem as GrabberItem;
			if( item == null )
				return;

			// Grabber.Stop runs here on the window thread: it stops the encoder and any capture,
			// then sets idle. The refresh afterwards shows that state.
			item.Grabber.Stop();
			RefreshGrabbers();
		}

		/// <summary>
		/// The user's switch between the scheduler (checked) and Start and Stop by hand. Stopping
		/// the scheduler stops every grabber; each start makes a new timer, so only one is started.
		/// </summary>
		private void OnChkScheduler( object sender, System.EventArgs e )
		{
			// Checking the box starts the scheduler only when it is not already active.
			if( !_chkScheduler.Checked )
				_grabControl.StopScheduledTasks();
			else if( !_grabControl.IsSchedulerActive )
				_grabControl.StartScheduledTasks();
		}

		/// <summary>
		/// A list entry: the grabber's alias and state.
		/// </summary>
		private class GrabberItem
		{
			private Grabber _grabber;

			public GrabberItem( Grabber grabber )
			{
				_grabber = grabber;
			}

			public Grabber Grabber
			{
				get{ return _grabber; }
			}

			public override string ToString()
			{
				// A grabber with alias Door on device cam1 that is running reads "Door (cam1) -
				// running".
				return string.Format( "{0} ({1}) - {2}", _grabber.Profile.Alias, _grabber.Profile.Grabber, _grabber.State );
			}
		}

		#endregion

		#region UI creation

		/// <summary>
		/// The account group and the Profile, Start, Stop, scheduler and sign-out controls start
		/// disabled until a callback or RefreshGrabbers enables them. AcceptButton makes Enter in
		/// either box act as Sign in.
		/// </summary>
		private void InitializeComponent()
		{
			this._lblStatus = new System.Windows.Forms.Label();
			this._lblState = new System.Windows.Forms.Label();
			this._lblDelay = new System.Windows.Forms.Label();
			this._groupAccount = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this._txtLogin = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this._txtPassword = new System.Windows.Forms.TextBox();
			this._btnRegister = new System.Windows.Forms.Button();
			this._btnSignIn = new System.Windows.Forms.Button();
			this._groupGrabbers = new System.Windows.Forms.GroupBox();
			this._lstGrabbers = new System.Windows.Forms.ListBox();
			this._btnProfile = new System.Windows.Forms.Button();
			this._btnStart = new System.Windows.Forms.Button();
			this._btnStop = new System.Windows.Forms.Button();
			this._chkScheduler = new System.Windows.Forms.CheckBox();
			this._btnSignOut = new System.Windows.Forms.Button();
			this._btnDownload = new System.Windows.Forms.Button();
			this._btnExit = new System.Windows.Forms.Button();
			this._groupAccount.SuspendLayout();
			this._groupGrabbers.SuspendLayout();
			this.SuspendLayout();
			// 
			// _groupAccount
			// 
			this._groupAccount.Controls.Add(this.label1);
			this._groupAccount.Controls.Add(this._txtLogin);
			this._groupAccount.Controls.Add(this.label2);
			this._groupAccount.Controls.Add(this._txtPassword);
			this._groupAccount.Controls.Add(this._btnRegister);
			this._groupAccount.Controls.Add(this._btnSignIn);
			this._groupAccount.Enabled = false;
			this._groupAccount.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._groupAccount.Location = new System.Drawing.Point(10, 9);
			this._groupAccount.Name = "_groupAccount";
			this._groupAccount.Size = new System.Drawing.Size(416, 104);
			this._groupAccount.TabIndex = 0;
			this._groupAccount.TabStop = false;
			this._groupAccount.Text = "Account";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(14, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(60, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Login";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _txtLogin
			// 
			this._txtLogin.Location = new System.Drawing.Point(79, 20);
			this._txtLogin.Name = "_txtLogin";
			this._txtLogin.Size = new System.Drawing.Size(324, 20);
			this._txtLogin.TabIndex = 1;
			this._txtLogin.Text = "";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(14, 44);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(60, 23);
			this.label2.TabIndex = 2;
			this.label2.Text = "Password";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _txtPassword
			// 
			this._txtPassword.Location = new System.Drawing.Point(79, 46);
			this._txtPassword.Name = "_txtPassword";
			this._txtPassword.PasswordChar = '*';
			this._txtPassword.Size = new System.Drawing.Size(324, 20);
			this._txtPassword.TabIndex = 3;
			this._txtPassword.Text = "";
			// 
			// _btnRegister
			// 
			this._btnRegister.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnRegister.Location = new System.Drawing.Point(247, 72);
			this._btnRegister.Name = "_btnRegister";
			this._btnRegister.TabIndex = 4;
			this._btnRegister.Text = "&Register";
			this._btnRegister.Click += new System.EventHandler(this.OnBtnRegister);
			// 
			// _btnSignIn
			// 
			this._btnSignIn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnSignIn.Location = new System.Drawing.Point(328, 72);
			this._btnSignIn.Name = "_btnSignIn";
			this._btnSignIn.TabIndex = 5;
			this._btnSignIn.Text = "Sign &in";
			this._btnSignIn.Click += new System.EventHandler(this.OnBtnSignIn);
			// 
			// _groupGrabbers
			// 
			this._groupGrabbers.Controls.Add(this._lstGrabbers);
			this._groupGrabbers.Controls.Add(this._btnProfile);
			this._groupGrabbers.Controls.Add(this._btnStart);
			this._groupGrabbers.Controls.Add(this._btnStop);
			this._groupGrabbers.Controls.Add(this._chkScheduler);
			this._groupGrabbers.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._groupGrabbers.Location = new System.Drawing.Point(10, 119);
			this._groupGrabbers.Name = "_groupGrabbers";
			this._groupGrabbers.Size = new System.Drawing.Size(416, 130);
			this._groupGrabbers.TabIndex = 1;
			this._groupGrabbers.TabStop = false;
			this._groupGrabbers.Text = "Grabbers";
			// 
			// _lstGrabbers
			// 
			this._lstGrabbers.Location = new System.Drawing.Point(14, 20);
			this._lstGrabbers.Name = "_lstGrabbers";
			this._lstGrabbers.Size = new System.Drawing.Size(389, 69);
			this._lstGrabbers.TabIndex = 0;
			// 
			// _btnProfile
			// 
			this._btnProfile.Enabled = false;
			this._btnProfile.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnProfile.Location = new System.Drawing.Point(328, 97);
			this._btnProfile.Name = "_btnProfile";
			this._btnProfile.TabIndex = 1;
			this._btnProfile.Text = "&Profile...";
			this._btnProfile.Click += new System.EventHandler(this.OnBtnProfile);
			// 
			// _btnStart
			// 
			this._btnStart.Enabled = false;
			this._btnStart.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnStart.Location = new System.Drawing.Point(166, 97);
			this._btnStart.Name = "_btnStart";
			this._btnStart.TabIndex = 2;
			this._btnStart.Text = "&Start";
			this._btnStart.Click += new System.EventHandler(this.OnBtnStart);
			// 
			// _btnStop
			// 
			this._btnStop.Enabled = false;
			this._btnStop.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnStop.Location = new System.Drawing.Point(247, 97);
			this._btnStop.Name = "_btnStop";
			this._btnStop.TabIndex = 3;
			this._btnStop.Text = "S&top";
			this._btnStop.Click += new System.EventHandler(this.OnBtnStop);
			// 
			// _chkScheduler
			// 
			this._chkScheduler.Enabled = false;
			this._chkScheduler.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._chkScheduler.Location = new System.Drawing.Point(14, 97);
			this._chkScheduler.Name = "_chkScheduler";
			this._chkScheduler.Size = new System.Drawing.Size(140, 23);
			this._chkScheduler.TabIndex = 4;
			this._chkScheduler.Text = "Sc&heduler";
			this._chkScheduler.Click += new System.EventHandler(this.OnChkScheduler);
			// 
			// _btnSignOut
			// 
			this._btnSignOut.Enabled = false;
			this._btnSignOut.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnSignOut.Location = new System.Drawing.Point(10, 258);
			this._btnSignOut.Name = "_btnSignOut";
			this._btnSignOut.TabIndex = 2;
			this._btnSignOut.Text = "Sign &out";
			this._btnSignOut.Click += new System.EventHandler(this.OnBtnSignOut);
			// 
			// _btnDownload
			// 
			this._btnDownload.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnDownload.Location = new System.Drawing.Point(91, 258);
			this._btnDownload.Name = "_btnDownload";
			this._btnDownload.Size = new System.Drawing.Size(160, 23);
			this._btnDownload.TabIndex = 3;
			this._btnDownload.Text = "&Download latest version";
			this._btnDownload.Click += new System.EventHandler(this.OnBtnDownload);
			// 
			// _btnExit
			// 
			this._btnExit.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnExit.Location = new System.Drawing.Point(351, 258);
			this._btnExit.Name = "_btnExit";
			this._btnExit.TabIndex = 4;
			this._btnExit.Text = "E&xit";
			this._btnExit.Click += new System.EventHandler(this.OnBtnExit);
			// 
			// _lblStatus
			// 
			this._lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this._lblStatus.Location = new System.Drawing.Point(10, 290);
			this._lblStatus.Name = "_lblStatus";
			this._lblStatus.Size = new System.Drawing.Size(416, 20);
			this._lblStatus.TabIndex = 5;
			this._lblStatus.Text = "";
			this._lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _lblState
			// 
			this._lblState.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this._lblState.Location = new System.Drawing.Point(10, 312);
			this._lblState.Name = "_lblState";
			this._lblState.Size = new System.Drawing.Size(180, 20);
			this._lblState.TabIndex = 6;
			this._lblState.Text = "";
			this._lblState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _lblDelay
			// 
			this._lblDelay.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this._lblDelay.Location = new System.Drawing.Point(192, 312);
			this._lblDelay.Name = "_lblDelay";
			this._lblDelay.Size = new System.Drawing.Size(234, 20);
			this._lblDelay.TabIndex = 7;
			this._lblDelay.Text = "";
			this._lblDelay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// MainForm
			// 
			this.AcceptButton = this._btnSignIn;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(439, 342);
			this.Controls.Add(this._groupAccount);
			this.Controls.Add(this._groupGrabbers);
			this.Controls.Add(this._btnSignOut);
			this.Controls.Add(this._btnDownload);
			this.Controls.Add(this._btnExit);
			this.Controls.Add(this._lblStatus);
			this.Controls.Add(this._lblState);
			this.Controls.Add(this._lblDelay);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "FenviVo Grabber";
			this._groupAccount.ResumeLayout(false);
			this._groupGrabbers.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
