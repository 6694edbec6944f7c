/*
 * A hand-painted button control. OnPaint fills a vertical gradient, adds an outer border when no
 * custom colour is set and an inner rectangle while hovered, and draws Text to the right of the
 * image box. The child label and picture box forward their clicks and mouse events to the same
 * handlers as the control itself, so the hover and pressed states behave the same over the
 * children. The pressed and disabled states share colours. Enabled changes swap the enabled and
 * disabled images.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace FenviVo.Common {
	public class GradientButton : System.Windows.Forms.UserControl {
		bool _isActive = false;
        bool _isPressed = false;

        System.Windows.Forms.Label _lblText = null;
        System.Windows.Forms.PictureBox _imageHolder = null;

        System.Drawing.Image _image = null;
        System.Drawing.Image _disabledImage = null;

        /// <summary>
        /// Color.Empty means no custom colour; OnPaint then uses system colours and draws the
        /// border.
        /// </summary>
        System.Drawing.Color _bgColor = Color.Empty;

		private System.ComponentModel.Container components = null;

		public GradientButton() {
			InitializeComponent();
			EnableDoubleBuffering();
		}

        public GradientButton( string text ) {
            InitializeComponent();
            this.Text = text;
            EnableDoubleBuffering();

            // An empty or null text removes the label from Controls.
            if( this.Text == null || "".Equals( this.Text ) )
            {
                this.Controls.Remove( _lblText );
            }
        }

        public GradientButton(string text, Color bgColor)
        {
            InitializeComponent();
            this.Text = text;
            EnableDoubleBuffering();

            if (this.Text == null || "".Equals(this.Text))
            {
                this.Controls.Remove(_lblText);
            }

            // Setting a colour makes OnPaint draw a flat fill in that colour with no outer border.
            _bgColor = bgColor;
        }

		private void EnableDoubleBuffering() {
			// UserPaint, DoubleBuffer and AllPaintingInWmPaint route all drawing through the Paint
			// handler into a back buffer.
			this.SetStyle(
				ControlStyles.UserPaint |
				ControlStyles.DoubleBuffer |
				ControlStyles.AllPaintingInWmPaint, true);
			this.UpdateStyles();
		}

		protected override void Dispose( bool disposing ) {
            // Any exception thrown during disposal is caught and dropped.
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }

                base.Dispose(disposing);
            }
            catch (Exception)
            {
            }
		}

		private void InitializeComponent() {
			this._lblText = new System.Windows.Forms.Label();
			this._imageHolder = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// _lblText
			// 
			this._lblText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left));
			this._lblText.BackColor = System.Drawing.Color.Transparent;
			this._lblText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this._lblText.Location = new System.Drawing.Point(66, 14);
			this._lblText.Name = "_lblText";
			this._lblText.Size = new System.Drawing.Size(297, 23);
			this._lblText.TabIndex = 0;
			this._lblText.Text = "text";
			this._lblText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this._lblText.Click += new System.EventHandler(this.OnChildControlClick);
			this._lblText.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this._lblText.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUp);
			this._lblText.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			this._lblText.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
			// 
			// _imageHolder
			// 
			this._imageHolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left));
			this._imageHolder.BackColor = System.Drawing.Color.Transparent;
			this._imageHolder.Location = new System.Drawing.Point(8, 5);
			this._imageHolder.Name = "_imageHolder";
			this._imageHolder.Size = new System.Drawing.Size(16, 16);
			this._imageHolder.TabIndex = 1;
			this._imageHolder.TabStop = false;
			this._imageHolder.Click += new System.EventHandler(this.OnChildControlClick);
			this._imageHolder.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this._imageHolder.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUp);
			this._imageHolder.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			this._imageHolder.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
			// 
			// GradientButton
			// 
			this.Controls.Add(this._imageHolder);
			this.Cursor = System.Windows.Forms.Cursors.Hand;
			this.Name = "GradientButton";
			this.Size = new System.Drawing.Size(79, 26);
			this.EnabledChanged += new System.EventHandler(this.OnEnabledChanged);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUp);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.OnPaint);
			this.MouseEnter += new System.EventHandler(this.OnMouseEnter);
			this.MouseLeave += new System.EventHandler(this.OnMouseLeave);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
			this.ResumeLayout(false);

		}

		private void OnPaint(object sender, System.Windows.Forms.PaintEventArgs e) {
			// When a colour is given, all four values equal it, so every state paints the same
			// flat fill.
			Color enabledTop = Color.Empty != _bgColor ? _bgColor : Color.FromKnownColor(KnownColor.ControlLightLight);
			Color enabledBottom = Color.Empty != _bgColor ? _bgColor : Color.FromKnownColor(KnownColor.Control);
			Color disabledTop = Color.Empty != _bgColor ? _bgColor : Color.FromKnownColor(KnownColor.Control);
			Color disabledBottom = Color.Empty != _bgColor ? _bgColor : Color.FromKnownColor(KnownColor.Control);

            Color top;
            Color bottom;

            if (this.Enabled)
            {
                top = enabledTop;
                bottom = enabledBottom;
            }
            else
            {
                top = disabledTop;
                bottom = disabledBottom;
            }

            // Pressing overrides the enabled colours with the disabled ones. With system colours
            // this changes the ControlLightLight-to-Control gradient into a flat Control fill.
            if (_isPressed)
            {
                top = disabledTop;
                bottom = disabledBottom;
            }

			using (LinearGradientBrush brush = new LinearGradientBrush(new Point(Width / 2, 0), new Point(Width / 2, Height), top, bottom))
				e.Graphics.FillRectangle(brush, 0, 0, Width, Height);

			if (Color.Empty == _bgColor)
			{
                e.Graphics.DrawRectangle(SystemPens.ControlDarkDark, 0, 0, Width - 1, Height - 1);
			}

            if (_isActive)
            {
                e.Graphics.DrawRectangle(SystemPens.InactiveCaption, 2, 2, Width - 5, Height - 5);
            }

            if (null != Text && Text.Length > 0)
            {
                // The text starts 10 pixels right of the image box, so at the default layout x is
                // 8 + 16 + 10 = 34. It is centred vertically as (Height minus font height) / 2,
                // using the label's font.
                e.Graphics.DrawString(Text, this._lblText.Font, this.Enabled ? SystemBrushes.ControlText : SystemBrushes.ControlDark, this._imageHolder.Location.X + this._imageHolder.Width + 10, (this.Height - this._lblText.Font.Height) / 2);
            }
        }

        private void OnMouseEnter(object sender, System.EventArgs e)
        {
            if (!_isActive)
            {
                _isActive = true;
                Refresh();
            }
        }

        private void OnMouseLeave(object sender, System.EventArgs e)
        {
            // Clears the pressed state too, so dragging off the button while held does not leave
            // it drawn pressed.
            if (_isActive || _isPressed)
            {
                _isPressed = false;
                _isActive = false;
                Refresh();
            }
        }

        private void OnEnabledChanged(object sender, System.EventArgs e)
        {
            // The box is resized to the enabled image's size even while it shows the disabled
            // image.
            _imageHolder.Image = this.Enabled ? _image : _disabledImage;
            if (null != _image)
            {
                _imageHolder.Size = _image.Size;
            }

            Refresh();
        }

		private void OnChildControlClick( object sender, System.EventArgs e ) {
			// Raises the control's own Click, so clicks on the label or image reach the same
			// subscribers.
			OnClick( e );
		}

        private void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!_isPressed)
            {
                _isPressed = true;
                this.Refresh();
            }
        }

        private void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (_isPressed)
            {
                _isPressed = false;
                this.Refresh();
            }
        }

        /// <summary>
        /// Gets and sets image
        /// </summary>
        public Image Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                _imageHolder.Image = value;

                // Reruns the enabled-state logic so the correct image and box size apply at once.
                this.OnEnabledChanged(this, new EventArgs());
                
                this.Refresh();
            }
        }

        /// <summary>
        /// Gets and sets image
        /// </summary>
        public Image DisabledImage
        {
            get
            {
                return _disabledImage;
            }
            set
            {
                // Shown only after the next Enabled change or Image assignment, because the holder
                // is not updated here.
                _disabledImage = value;
                this.Refresh();
            }
        }
    }
}
