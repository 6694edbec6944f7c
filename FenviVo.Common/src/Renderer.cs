using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FenviVo.Common
{
	/// <summary>
	/// Shows one image centred on a black background with a one-pixel dark frame around it, drawn
	/// through a private off-screen bitmap.
	/// </summary>
	public class Renderer : System.Windows.Forms.UserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private Bitmap	_backBuffer	= null;
		private Image	_img		= null;

		public Renderer()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// set styles
			this.SetStyle(
				ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer,
				true);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if (_backBuffer != null)
					_backBuffer.Dispose();
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// Renderer
			// 
			this.Name = "Renderer";
			this.Size = new System.Drawing.Size(352, 288);

		}
		#endregion

		protected override void OnPaint(PaintEventArgs e) {
			// The back buffer is recreated whenever the control's size has changed since the last
			// paint.
			if (_backBuffer == null || _backBuffer.Size != Size) {
				if (_backBuffer != null)
					_backBuffer.Dispose();
				_backBuffer = new Bitmap(Width, Height);
			}

			Graphics g = Graphics.FromImage(_backBuffer);

			// erase background
			g.FillRectangle(Brushes.Black, 0, 0, Width, Height);

			// draw image
			if (_img != null) {
				// An image larger than the control gets negative offsets, so it is cropped equally
				// on both sides.
				g.DrawImage(_img, (Width - _img.Width) / 2, (Height - _img.Height) / 2);
				// Width and height are reduced by one so the frame lies on the image's last row
				// and column.
				g.DrawRectangle(SystemPens.ControlDarkDark, (Width - _img.Width) / 2, (Height - _img.Height) / 2, _img.Width - 1, _img.Height - 1);
			}

			g.Dispose();

			// draw
			e.Graphics.DrawImageUnscaled(_backBuffer, 0, 0);
		}

		/// <summary>
		/// Background painting is skipped because OnPaint fills the whole area, which avoids
		/// flicker.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			// don't call base method
		}

		/// <summary>
		/// The image is referenced, not copied; the caller keeps ownership and must not dispose it
		/// while it is shown.
		/// </summary>
		public void SetImage(Image img) {
			_img = img;
			Invalidate();

		}
	}
}
