/*
 * Edits one grabber's profile in a fixed-size dialog: alias and public flag, audio device, capture
 * directory, and motion-detection settings. The constructor copies the shared Profile into the
 * controls, and OnBtnOk writes them back before asking the GrabControl to save the configuration.
 * The control handlers update control enablement and call SetModified, which refreshes the slider
 * labels and enables Ok. The grabber's state events, also replayed by the constructor and the
 * capture checkbox, lock or unlock the directory button. Errors while saving are passed to
 * UIReflectionRequired subscribers as popup notifications.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using FenviVo.Common;
using FenviVo.Events;
using System.IO;

namespace FenviVo.Grabber
{
	public class GrabberProfileDlg : System.Windows.Forms.Form
	{
		#region Events

		/// <summary>
		/// Raised by SetUI. With no subscriber, notifications such as save errors are dropped.
		/// </summary>
		public event UICallbackEventHandler UIReflectionRequired = null;

		#endregion

		#region Data

		/// <summary>
		/// Supplies the Profile that is read and written, and the State used to lock the directory
		/// button.
		/// </summary>
		private Grabber _grabber = null;
		private System.Windows.Forms.TextBox	_txtAlias;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Button		_btnOk;
		private System.Windows.Forms.Button		_btnCancel;
		private GrabControl _grabControl;
		private System.Windows.Forms.GroupBox _groupGeneral;
		private System.Windows.Forms.CheckBox _chkPublic;
		private System.Windows.Forms.GroupBox _groupBoxCapture;
		private System.Windows.Forms.CheckBox _chkCapture;
		private System.Windows.Forms.Button _btnCaptureDir;
		private System.Windows.Forms.TextBox _txtCaptureDir;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox _groupAudio;
		private System.Windows.Forms.CheckBox _chkAudioOn;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox _cmbAudioDevices;
		private System.Windows.Forms.GroupBox _groupMotionDetection;
		private System.Windows.Forms.CheckBox _chkMotionDetection;
		private System.Windows.Forms.TrackBar _sliderMotionDetectionSensitivity;
		private System.Windows.Forms.TrackBar _sliderMinAlertInterval;
		private System.Windows.Forms.Label _lblSensitivity;
		private System.Windows.Forms.Label _lblMinAlertInterval;
		private System.Windows.Forms.CheckBox _chkCaptureOnMotion;
		private System.Windows.Forms.TrackBar _sliderCaptureDuration;
		private System.Windows.Forms.Label _lblCaptureLength;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.PictureBox pictureBox1;
		/// <summary>
		/// True while the constructor fills the controls, so that change events fired by those
		/// assignments do not toggle the Ok button.
		/// </summary>
		private bool _isAdjusting = false;
		
		// Required designer variable.
		private System.ComponentModel.Container components = null;

		#endregion

		#region Construction

		public GrabberProfileDlg( GrabControl grabControl, Grabber grabber )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Set before any control value is assigned, because setting the alias text or capture
			// checkbox fires OnChanged and OnChkCapture. _grabber must also be assigned before
			// those handlers run, since OnChkCapture reads its state.
			_isAdjusting = true;
			_grabControl = grabControl;
			_grabber = grabber;

			// General
			_txtAlias.Text = _grabber.Profile.Alias;
			this.Text = _grabber.Profile.Alias; 
			_chkPublic.Checked = _grabber.Profile.Public;

			// Audio
			_cmbAudioDevices.Items.AddRange(_grabControl.CaptureAudioDevices);
			// A device missing from the list falls back to the first entry. With no devices,
			// nothing is selected.
			if(	_cmbAudioDevices.Items.Contains(_grabber.Profile.AudioDevice) )
				_cmbAudioDevices.SelectedItem = _grabber.Profile.AudioDevice;
			else if( _cmbAudioDevices.Items.Count > 0 )
				_cmbAudioDevices.SelectedIndex = 0;
			_chkAudioOn.Checked = _grabber.Profile.AudioOn;
			_cmbAudioDevices.Enabled = _grabber.Profile.AudioOn;

			// Capture	
			_chkCapture.Checked = _grabber.Profile.SaveCapture;
			_txtCaptureDir.Enabled = _btnCaptureDir.Enabled =  _grabber.Profile.SaveCapture;
			_txtCaptureDir.Text = _grabber.Profile.CaptureDir;

			// Motion detection
			_groupMotionDetection.Enabled = _grabControl.IsMotionDetectionAllowed;
			_chkMotionDetection.Checked = _grabber.Profile.MotionSettings.NotifyOnMotion;
			_chkMotionDetection.Enabled = _grabControl.IsMotionDetectionAllowed;

			_chkCaptureOnMotion.Checked = _grabber.Profile.MotionSettings.ActivateCaptureOnMotionDetection;
			// Capture-on-motion is only editable when motion detection is both allowed and
			// switched on.
			_chkCaptureOnMotion.Enabled = _chkMotionDetection.Checked && _grabControl.IsMotionDetectionAllowed;	
			


			_sliderMotionDetectionSensitivity.Maximum = 100;
			_sliderMotionDetectionSensitivity.Minimum = 0;
			// The slider shows the profile sensitivity inverted. For example, a stored 30 appears
			// as 70 and the label reads "Sensitivity (70%)". OnBtnOk reverses this.
			_sliderMotionDetectionSensitivity.Value = 100 - _grabber.Profile.MotionSettings.MotionDetectionSensitivity;
			_sliderMotionDetectionSensitivity.Enabled = _grabber.Profile.MotionSettings.NotifyOnMotion && _grabControl.IsMotionDetectionAllowed;

			_sliderMinAlertInterval.Maximum = 240;
			_sliderMinAlertInterval.Minimum = 1;
			// The stored interval must lie in 1..240, or the TrackBar throws
			// ArgumentOutOfRangeException. The same applies to CaptureLength below.
			_sliderMinAlertInterval.Value = _grabber.Profile.MotionSettings.MinMotionDetectionInterval;
			_sliderMinAlertInterval.Enabled = _grabber.Profile.MotionSettings.NotifyOnMotion && _grabControl.IsMotionDetectionAllowed;

			_sliderCaptureDuration.Maximum = 240;
			_sliderCaptureDuration.Minimum = 1;
			_sliderCaptureDuration.Value = _grabber.Profile.MotionSettings.CaptureLength;
			_sliderCaptureDuration.Enabled = _grabber.Profile.MotionSettings.NotifyOnMotion && _grabControl.IsMotionDetectionAllowed;

			// The duration slider additionally needs capture-on-motion checked, and this
			// assignment is the one that takes effect.
			_sliderCaptureDuration.Enabled = _chkMotionDetection.Checked && _grabControl.IsMotionDetectionAllowed && _chkCaptureOnMotion.Checked;

			// While _isAdjusting is set, this only writes the three slider labels from their
			// current values.
			SetModified(true);
			_isAdjusting = false;


			// register for notifications
			_grabber.StateEventHandler += new GrabberStateEventHandler( OnGrabberStateEvent );
			// Replays the current state once, so the directory button starts locked if the grabber
			// is already busy.
			OnGrabberStateEvent( this, new GrabberStateEventArgs( _grabber.Profile.Mode, _grabber.State ) );
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// A new delegate with the same target and method removes the earlier subscription,
				// so the grabber stops calling into this form.
				_grabber.StateEventHandler -= new GrabberStateEventHandler( OnGrabberStateEvent );

				if( components != null )
					components.Dispose();
			}
			
			base.Dispose( disposing );
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// The idle and error states allow directory changes; a grabber preparing, starting, running,
		/// pausing, paused or stopping locks them, and any other state leaves them as they are.
		/// </summary>
		public void OnGrabberStateEvent(object sender, GrabberStateEventArgs e)
		{
			switch( e.State )
			{
				case eGrabberState.idle:
				case eGrabberState.error:
					EnableControls( true );
					break;
						
				case eGrabberState.preprocess:
				case eGrabberState.paused:
				case eGrabberState.running:
				case eGrabberState.starting:
				case eGrabberState.pausing:
				case eGrabberState.stopping:
					EnableControls( false );
					break;

				default:
					break;
			}
				
		}


		private void OnChanged(object sender, System.EventArgs e)
		{
			SetModified( true );
		}

		/// <summary>
		/// The state only reaches the Ok button outside constructor adjustment, but the labels are
		/// refreshed on every call.
		/// </summary>
		private void SetModified( bool state )
		{
			if( !_isAdjusting )
				_btnOk.Enabled = state;

			_lblSensitivity.Text = string.Format( "Sensitivity ({0}%)", _sliderMotionDetectionSensitivity.Value );
			_lblMinAlertInterval.Text = string.Format("Min interval between notifications ({0} min)",  _sliderMinAlertInterval.Value);
			_lblCaptureLength.Text = string.Format("Capture duration ({0} min)", _sliderCaptureDuration.Value);
		}

		/// <summary>
		/// Copies every control into the shared Profile before saving, so the in-memory profile
		/// holds the edits even if SaveConfiguration returns false. Any exception from the copying
		/// or the save becomes an error popup.
		/// </summary>
		private void OnBtnOk(object sender, System.EventArgs e)
		{
			try
			{
				// General

				_grabber.Profile.Alias = _txtAlias.Text;
				_grabber.Profile.Public = _chkPublic.Checked;

				// Audio
				_grabber.Profile.AudioOn = _chkAudioOn.Checked;
				// SelectedItem is read only when the list has entries. The constructor selects an
				// entry in that case.
				if( _cmbAudioDevices.Items.Count > 0 )
					_grabber.Profile.AudioDevice = _cmbAudioDevices.SelectedItem.ToString();
				else
					_grabber.Profile.AudioDevice = null;

				// Capture
				_grabber.Profile.SaveCapture = _chkCapture.Checked;
				_grabber.Profile.CaptureDir = _txtCaptureDir.Text;

				// Motion detection

				_grabber.Profile.MotionSettings.NotifyOnMotion			= _chkMotionDetection.Checked;
				// Undoes the constructor's inversion: a slider at 70 stores a sensitivity of 30.
				_grabber.Profile.MotionSettings.MotionDetectionSensitivity	= 100 - _sliderMotionDetectionSensitivity.Value;
				_grabber.Profile.MotionSettings.MinMotionDetectionInterval = _sliderMinAlertInterval.Value;
				_grabber.Profile.MotionSettings.ActivateCaptureOnMotionDetection = _chkCaptureOnMotion.Checked;
				_grabber.Profile.MotionSettings.CaptureLength = _sliderCaptureDuration.Value;

				// Ok stays enabled, and the dialog open, when saving fails, so the user can retry.
				if( _grabControl.SaveConfiguration() )
					SetModified( false );
				else
					return;

				this.Text = _grabber.Profile.Alias;

				// Ok's own DialogResult is None, so the dialog closes with OK only here, after a
				// successful save.
				this.DialogResult = DialogResult.OK;
				base.Dispose();
			}
			catch( Exception exc )
			{
				// Notification
				SetUI( this, new UICallbackEventArgs( UICallbackEventArgs.eType.tShowPopupNotifier, new Notification( exc.Message, Notification.eType.tError ) ) );
			}
		}

		/// <summary>
		/// The directory button needs both an unlocked grabber and capture switched on. Other
		/// controls are unaffected.
		/// </summary>
		private void EnableControls( bool enable )
		{
			_btnCaptureDir.Enabled = enable && _chkCapture.Checked;
		}

		#endregion

		#region UI creation

		/// <summary>
		/// Lays out the controls and wires their change events to the handlers below. Ok has no
		/// DialogResult of its own, while Cancel returns Cancel.
		/// </summary>
		private void InitializeComponent()
		{
			this._txtAlias = new System.Windows.Forms.TextBox();
			this._groupGeneral = new System.Windows.Forms.GroupBox();
			this.label6 = new System.Windows.Forms.Label();
			this._chkPublic = new System.Windows.Forms.CheckBox();
			this._btnOk = new System.Windows.Forms.Button();
			this._btnCancel = new System.Windows.Forms.Button();
			this._groupBoxCapture = new System.Windows.Forms.GroupBox();
			this._btnCaptureDir = new System.Windows.Forms.Button();
			this._chkCapture = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this._txtCaptureDir = new System.Windows.Forms.TextBox();
			this._groupAudio = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this._cmbAudioDevices = new System.Windows.Forms.ComboBox();
			this._chkAudioOn = new System.Windows.Forms.CheckBox();
			this._groupMotionDetection = new System.Windows.Forms.GroupBox();
			this._sliderCaptureDuration = new System.Windows.Forms.TrackBar();
			this._lblCaptureLength = new System.Windows.Forms.Label();
			this._chkCaptureOnMotion = new System.Windows.Forms.CheckBox();
			this._sliderMinAlertInterval = new System.Windows.Forms.TrackBar();
			this._lblMinAlertInterval = new System.Windows.Forms.Label();
			this._sliderMotionDetectionSensitivity = new System.Windows.Forms.TrackBar();
			this._chkMotionDetection = new System.Windows.Forms.CheckBox();
			this._lblSensitivity = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this._groupGeneral.SuspendLayout();
			this._groupBoxCapture.SuspendLayout();
			this._groupAudio.SuspendLayout();
			this._groupMotionDetection.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._sliderCaptureDuration)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._sliderMinAlertInterval)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._sliderMotionDetectionSensitivity)).BeginInit();
			this.SuspendLayout();
			// 
			// _txtAlias
			// 
			this._txtAlias.Location = new System.Drawing.Point(79, 17);
			this._txtAlias.Name = "_txtAlias";
			this._txtAlias.Size = new System.Drawing.Size(324, 20);
			this._txtAlias.TabIndex = 1;
			this._txtAlias.Text = "";
			this._txtAlias.TextChanged += new System.EventHandler(this.OnChanged);
			// 
			// _groupGeneral
			// 
			this._groupGeneral.Controls.Add(this.label6);
			this._groupGeneral.Controls.Add(this._chkPublic);
			this._groupGeneral.Controls.Add(this._txtAlias);
			this._groupGeneral.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._groupGeneral.Location = new System.Drawing.Point(10, 9);
			this._groupGeneral.Name = "_groupGeneral";
			this._groupGeneral.Size = new System.Drawing.Size(416, 72);
			this._groupGeneral.TabIndex = 0;
			this._groupGeneral.TabStop = false;
			this._groupGeneral.Text = "General";
			// 
			// label6
			// 
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label6.Location = new System.Drawing.Point(14, 15);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(38, 23);
			this.label6.TabIndex = 0;
			this.label6.Text = "Alias";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _chkPublic
			// 
			this._chkPublic.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._chkPublic.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._chkPublic.Location = new System.Drawing.Point(79, 41);
			this._chkPublic.Name = "_chkPublic";
			this._chkPublic.Size = new System.Drawing.Size(219, 24);
			this._chkPublic.TabIndex = 2;
			this._chkPublic.Text = "&Public (any FenviVo user can watch)";
			this._chkPublic.Click += new System.EventHandler(this.OnChkPublic);
			// 
			// _btnOk
			// 
			this._btnOk.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this._btnOk.DialogResult = System.Windows.Forms.DialogResult.None;
			this._btnOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnOk.Location = new System.Drawing.Point(270, 662);
			this._btnOk.Name = "_btnOk";
			this._btnOk.TabIndex = 2;
			this._btnOk.Text = "&Ok";
			this._btnOk.Click += new System.EventHandler(this.OnBtnOk);
			// 
			// _btnCancel
			// 
			this._btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
			this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnCancel.Location = new System.Drawing.Point(352, 662);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.TabIndex = 3;
			this._btnCancel.Text = "&Cancel";
			this._btnCancel.Click += new System.EventHandler(this.OnBtnCancel);
			// 
			// _groupBoxCapture
			// 
			this._groupBoxCapture.Controls.Add(this._btnCaptureDir);
			this._groupBoxCapture.Controls.Add(this._chkCapture);
			this._groupBoxCapture.Controls.Add(this.label1);
			this._groupBoxCapture.Controls.Add(this._txtCaptureDir);
			this._groupBoxCapture.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._groupBoxCapture.Location = new System.Drawing.Point(10, 186);
			this._groupBoxCapture.Name = "_groupBoxCapture";
			this._groupBoxCapture.Size = new System.Drawing.Size(416, 90);
			this._groupBoxCapture.TabIndex = 1;
			this._groupBoxCapture.TabStop = false;
			this._groupBoxCapture.Text = "Capture";
			// 
			// _btnCaptureDir
			// 
			this._btnCaptureDir.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._btnCaptureDir.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._btnCaptureDir.Location = new System.Drawing.Point(380, 52);
			this._btnCaptureDir.Name = "_btnCaptureDir";
			this._btnCaptureDir.Size = new System.Drawing.Size(23, 23);
			this._btnCaptureDir.TabIndex = 2;
			this._btnCaptureDir.Text = "...";
			this._btnCaptureDir.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this._btnCaptureDir.Click += new System.EventHandler(this.OnBtnCaptureDir);
			// 
			// _chkCapture
			// 
			this._chkCapture.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._chkCapture.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._chkCapture.Location = new System.Drawing.Point(14, 18);
			this._chkCapture.Name = "_chkCapture";
			this._chkCapture.Size = new System.Drawing.Size(55, 24);
			this._chkCapture.TabIndex = 0;
			this._chkCapture.Text = "&On";
			this._chkCapture.CheckedChanged += new System.EventHandler(this.OnChkCapture);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label1.Location = new System.Drawing.Point(14, 51);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(55, 23);
			this.label1.TabIndex = 13;
			this.label1.Text = "Directory";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _txtCaptureDir
			// 
			this._txtCaptureDir.Location = new System.Drawing.Point(79, 54);
			this._txtCaptureDir.Name = "_txtCaptureDir";
			this._txtCaptureDir.ReadOnly = true;
			this._txtCaptureDir.Size = new System.Drawing.Size(293, 20);
			this._txtCaptureDir.TabIndex = 1;
			this._txtCaptureDir.Text = "";
			// 
			// _groupAudio
			// 
			this._groupAudio.Controls.Add(this.label2);
			this._groupAudio.Controls.Add(this._cmbAudioDevices);
			this._groupAudio.Controls.Add(this._chkAudioOn);
			this._groupAudio.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._groupAudio.Location = new System.Drawing.Point(10, 89);
			this._groupAudio.Name = "_groupAudio";
			this._groupAudio.Size = new System.Drawing.Size(416, 89);
			this._groupAudio.TabIndex = 4;
			this._groupAudio.TabStop = false;
			this._groupAudio.Text = "Audio";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label2.Location = new System.Drawing.Point(15, 53);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(46, 23);
			this.label2.TabIndex = 14;
			this.label2.Text = "Device";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _cmbAudioDevices
			// 
			this._cmbAudioDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._cmbAudioDevices.Location = new System.Drawing.Point(79, 53);
			this._cmbAudioDevices.Name = "_cmbAudioDevices";
			this._cmbAudioDevices.Size = new System.Drawing.Size(324, 21);
			this._cmbAudioDevices.TabIndex = 1;
			this._cmbAudioDevices.SelectedIndexChanged += new System.EventHandler(this.OnCmbAudioDevicesChanged);
			// 
			// _chkAudioOn
			// 
			this._chkAudioOn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._chkAudioOn.Location = new System.Drawing.Point(14, 22);
			this._chkAudioOn.Name = "_chkAudioOn";
			this._chkAudioOn.Size = new System.Drawing.Size(55, 24);
			this._chkAudioOn.TabIndex = 0;
			this._chkAudioOn.Text = "On";
			this._chkAudioOn.CheckedChanged += new System.EventHandler(this.OnChkAudioOn);
			// 
			// _groupMotionDetection
			// 
			this._groupMotionDetection.Controls.Add(this.pictureBox1);
			this._groupMotionDetection.Controls.Add(this.textBox1);
			this._groupMotionDetection.Controls.Add(this._sliderCaptureDuration);
			this._groupMotionDetection.Controls.Add(this._lblCaptureLength);
			this._groupMotionDetection.Controls.Add(this._chkCaptureOnMotion);
			this._groupMotionDetection.Controls.Add(this._sliderMinAlertInterval);
			this._groupMotionDetection.Controls.Add(this._lblMinAlertInterval);
			this._groupMotionDetection.Controls.Add(this._sliderMotionDetectionSensitivity);
			this._groupMotionDetection.Controls.Add(this._chkMotionDetection);
			this._groupMotionDetection.Controls.Add(this._lblSensitivity);
			this._groupMotionDetection.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._groupMotionDetection.Location = new System.Drawing.Point(10, 284);
			this._groupMotionDetection.Name = "_groupMotionDetection";
			this._groupMotionDetection.Size = new System.Drawing.Size(416, 362);
			this._groupMotionDetection.TabIndex = 5;
			this._groupMotionDetection.TabStop = false;
			this._groupMotionDetection.Text = "Motion Detection";
			// 
			// _sliderCaptureDuration
			// 
			this._sliderCaptureDuration.Location = new System.Drawing.Point(14, 311);
			this._sliderCaptureDuration.Name = "_sliderCaptureDuration";
			this._sliderCaptureDuration.Size = new System.Drawing.Size(389, 45);
			this._sliderCaptureDuration.TabIndex = 20;
			this._sliderCaptureDuration.TickFrequency = 10;
			this._sliderCaptureDuration.TickStyle = System.Windows.Forms.TickStyle.TopLeft;
			this._sliderCaptureDuration.Scroll += new System.EventHandler(this.OnSliderCaptureDuration);
			// 
			// _lblCaptureLength
			// 
			this._lblCaptureLength.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._lblCaptureLength.Location = new System.Drawing.Point(14, 288);
			this._lblCaptureLength.Name = "_lblCaptureLength";
			this._lblCaptureLength.Size = new System.Drawing.Size(389, 23);
			this._lblCaptureLength.TabIndex = 19;
			this._lblCaptureLength.Text = "Capture duration (min)";
			this._lblCaptureLength.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _chkCaptureOnMotion
			// 
			this._chkCaptureOnMotion.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._chkCaptureOnMotion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._chkCaptureOnMotion.Location = new System.Drawing.Point(14, 256);
			this._chkCaptureOnMotion.Name = "_chkCaptureOnMotion";
			this._chkCaptureOnMotion.Size = new System.Drawing.Size(364, 24);
			this._chkCaptureOnMotion.TabIndex = 18;
			this._chkCaptureOnMotion.Text = "&Start capture on motion detection";
			this._chkCaptureOnMotion.CheckedChanged += new System.EventHandler(this.OnChkCaptureOnMotion);
			// 
			// _sliderMinAlertInterval
			// 
			this._sliderMinAlertInterval.Location = new System.Drawing.Point(14, 197);
			this._sliderMinAlertInterval.Name = "_sliderMinAlertInterval";
			this._sliderMinAlertInterval.Size = new System.Drawing.Size(389, 45);
			this._sliderMinAlertInterval.TabIndex = 17;
			this._sliderMinAlertInterval.TickFrequency = 10;
			this._sliderMinAlertInterval.TickStyle = System.Windows.Forms.TickStyle.TopLeft;
			this._sliderMinAlertInterval.Scroll += new System.EventHandler(this.OnSliderMinAlertInterval);
			// 
			// _lblMinAlertInterval
			// 
			this._lblMinAlertInterval.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._lblMinAlertInterval.Location = new System.Drawing.Point(14, 174);
			this._lblMinAlertInterval.Name = "_lblMinAlertInterval";
			this._lblMinAlertInterval.Size = new System.Drawing.Size(389, 23);
			this._lblMinAlertInterval.TabIndex = 16;
			this._lblMinAlertInterval.Text = "Min interval between notifications (min)";
			this._lblMinAlertInterval.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _sliderMotionDetectionSensitivity
			// 
			this._sliderMotionDetectionSensitivity.Location = new System.Drawing.Point(14, 118);
			this._sliderMotionDetectionSensitivity.Name = "_sliderMotionDetectionSensitivity";
			this._sliderMotionDetectionSensitivity.Size = new System.Drawing.Size(389, 45);
			this._sliderMotionDetectionSensitivity.TabIndex = 15;
			this._sliderMotionDetectionSensitivity.TickFrequency = 10;
			this._sliderMotionDetectionSensitivity.TickStyle = System.Windows.Forms.TickStyle.TopLeft;
			this._sliderMotionDetectionSensitivity.Scroll += new System.EventHandler(this.OnSliderMotionDetectionSensitivity);
			// 
			// _chkMotionDetection
			// 
			this._chkMotionDetection.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this._chkMotionDetection.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._chkMotionDetection.Location = new System.Drawing.Point(14, 64);
			this._chkMotionDetection.Name = "_chkMotionDetection";
			this._chkMotionDetection.Size = new System.Drawing.Size(366, 24);
			this._chkMotionDetection.TabIndex = 14;
			this._chkMotionDetection.Text = "&On";
			this._chkMotionDetection.Click += new System.EventHandler(this.OnChkMotionDetection);
			// 
			// _lblSensitivity
			// 
			this._lblSensitivity.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._lblSensitivity.Location = new System.Drawing.Point(14, 97);
			this._lblSensitivity.Name = "_lblSensitivity";
			this._lblSensitivity.Size = new System.Drawing.Size(389, 23);
			this._lblSensitivity.TabIndex = 14;
			this._lblSensitivity.Text = "Sensitivity";
			this._lblSensitivity.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBox1
			// 
			this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox1.Location = new System.Drawing.Point(46, 23);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(357, 27);
			this.textBox1.TabIndex = 21;
			this.textBox1.Text = "Light fluctuations may cause false motion detection on some cameras.\r\nPlease take" +
				" a moment to adjust sensitivity carefully.";
			// 
			// pictureBox1
			// 
			// A blank image of the box's size.
			this.pictureBox1.Image = new System.Drawing.Bitmap(18, 18);
			this.pictureBox1.Location = new System.Drawing.Point(14, 29);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(18, 18);
			this.pictureBox1.TabIndex = 22;
			this.pictureBox1.TabStop = false;
			// 
			// GrabberProfileDlg
			// 
			this.AcceptButton = this._btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this._btnCancel;
			this.ClientSize = new System.Drawing.Size(439, 697);
			this.Controls.Add(this._groupMotionDetection);
			this.Controls.Add(this._groupAudio);
			this.Controls.Add(this._btnCancel);
			this.Controls.Add(this._groupGeneral);
			this.Controls.Add(this._btnOk);
			this.Controls.Add(this._groupBoxCapture);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GrabberProfileDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Profile";
			this._groupGeneral.ResumeLayout(false);
			this._groupBoxCapture.ResumeLayout(false);
			this._groupAudio.ResumeLayout(false);
			this._groupMotionDetection.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this._sliderCaptureDuration)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._sliderMinAlertInterval)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._sliderMotionDetectionSensitivity)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Disposes the form, which also removes the grabber subscription in Dispose.
		/// </summary>
		private void OnBtnCancel(object sender, System.EventArgs e)
		{
			base.Dispose();
		}

		/// <summary>
		/// Forwards the callback only when UIReflectionRequired has a subscriber.
		/// </summary>
		public void SetUI( object sender, UICallbackEventArgs e )
		{
			if( UIReflectionRequired != null )
				UIReflectionRequired( sender, e ); 
		}

		private void OnChkPublic(object sender, System.EventArgs e)
		{
			SetModified( true );
		}

		private void OnChkCapture(object sender, System.EventArgs e)
		{
			// Enables or disables the directory box and button from the checkbox first, so the
			// state check that follows can still disable the button.
			_btnCaptureDir.Enabled = _txtCaptureDir.Enabled = _chkCapture.Checked;
			// The grabber's state may still lock the directory button.
			OnGrabberStateEvent( this, new GrabberStateEventArgs( _grabber.Profile.Mode, _grabber.State ) );
			SetModified( true );
		}

		private void OnBtnCaptureDir(object sender, System.EventArgs e)
		{
			// Opens the folder browser at the current directory. Cancelling leaves the text and
			// the modified state unchanged.
			System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.SelectedPath = _txtCaptureDir.Text;
			if( System.Windows.Forms.DialogResult.OK == dlg.ShowDialog() )
			{
				_txtCaptureDir.Text = dlg.SelectedPath;
				SetModified( true );
			}
		}

		private void OnChkAudioOn(object sender, System.EventArgs e)
		{
			// The device list is enabled from the checkbox alone, matching the constructor.
			_cmbAudioDevices.Enabled = _chkAudioOn.Checked;
			SetModified( true );
		}

		private void OnCmbAudioDevicesChanged(object sender, System.EventArgs e)
		{
			SetModified( true );
		}

		private void OnChkMotionDetection(object sender, System.EventArgs e)
		{
			SetModified( true );
			// Sensitivity, interval, capture-on-motion and duration follow one condition: motion
			// detection checked and allowed. The next line narrows the duration slider. For
			// example, with motion detection on and capture-on-motion unchecked, the first three
			// are enabled and duration is disabled.
			_sliderCaptureDuration.Enabled = _chkCaptureOnMotion.Enabled = _sliderMinAlertInterval.Enabled = _sliderMotionDetectionSensitivity.Enabled = _chkMotionDetection.Checked && _grabControl.IsMotionDetectionAllowed;
			_sliderCaptureDuration.Enabled = _chkCaptureOnMotion.Checked && _chkCaptureOnMotion.Enabled;
		}

		private void OnSliderMotionDetectionSensitivity(object sender, System.EventArgs e)
		{
			SetModified( true );
		}

		private void OnSliderMinAlertInterval(object sender, System.EventArgs e)
		{
			SetModified( true );
		}

		private void OnSliderCaptureDuration(object sender, System.EventArgs e)
		{
			SetModified( true );
		}

		private void OnChkCaptureOnMotion(object sender, System.EventArgs e)
		{
			SetModified( true );
			// The duration slider follows this checkbox only. It can only be clicked while motion
			// detection has enabled it.
			_sliderCaptureDuration.Enabled = _chkCaptureOnMotion.Checked;
		}



	}
}
