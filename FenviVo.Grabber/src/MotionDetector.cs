using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using FenviVo.Common;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Motion level of a frame against a background made of the frames before it. Each frame is
	/// turned to grey and compared pixel by pixel with the background; the motion level is the
	/// share (0..1) of pixels that differ by more than PIXEL_THRESHOLD. The background then moves a
	/// quarter of the way towards the frame, so a scene that changed and stays so is still again
	/// a few frames later. The first frame, or one of another size, only sets the background.
	/// </summary>
	public class MotionDetector : IMotionDetector
	{
		/// <summary>
		/// Grey levels (0..255) a pixel must differ by to count as changed; less is sensor or codec
		/// noise.
		/// </summary>
		private const int PIXEL_THRESHOLD = 20;
		/// <summary>
		/// The background moves 1/BACKGROUND_STEP of its difference towards each frame.
		/// </summary>
		private const int BACKGROUND_STEP = 4;

		private object _lock = new object();
		private MotionSettings _settings = null;
		private bool _motionLevelCalculation = true;
		private double _motionLevel = 0;
		private int[] _background = null;
		private int _width = 0;
		private int _height = 0;
		private DateTime _lastMotionDetected = DateTime.MinValue;

		#region constructor
		/// <summary>
		/// The settings are read at each frame, so changes made in the profile dialog apply at once.
		/// </summary>
		public MotionDetector( MotionSettings settings )
		{
			_settings = settings;
		}
		#endregion constructor

		#region IMotionDetector Members
		/// <summary>
		/// When false, frames only update the background and the motion level stays 0.
		/// </summary>
		public bool MotionLevelCalculation
		{
			get { return _motionLevelCalculation; }
			set { _motionLevelCalculation = value; }
		}

		public double MotionLevel
		{
			get { return _motionLevel; }
		}

		/// <summary>
		/// The image itself is left as it is.
		/// </summary>
		public void ProcessFrame( ref Bitmap image )
		{
			int[] grey = ToGrey( image );

			lock ( _lock )
			{
				_motionLevel = 0;

				if ( _background == null || _width != image.Width || _height != image.Height )
				{
					_background = grey;
					_width = image.Width;
					_height = image.Height;
					return;
				}

				int changed = 0;
				for ( int i = 0; i < grey.Length; i++ )
				{
					int delta = grey[i] - _background[i];
					if ( delta > PIXEL_THRESHOLD || delta < -PIXEL_THRESHOLD )
					{
						changed++;
					}
					_background[i] += delta / BACKGROUND_STEP;
				}

				if ( _motionLevelCalculation )
				{
					_motionLevel = (double)changed / grey.Length;
				}
			}
		}

		/// <summary>
		/// Drops the background; the next frame starts a new one. The time of the last motion
		/// reported is kept, so the minimum interval holds across a restart.
		/// </summary>
		public void Reset()
		{
			lock ( _lock )
			{
				_background = null;
				_motionLevel = 0;
			}
		}
		#endregion IMotionDetector Members

		#region detection
		/// <summary>
		/// MotionDetectionSensitivity read as the percent of changed pixels a frame must pass: the
		/// profile dialog shows 100 minus it as the sensitivity, so a sensitivity of 95% passes
		/// at more than 5% of the pixels; 0 passes at any change, 100 never.
		/// </summary>
		public double Threshold
		{
			get { return _settings.MotionDetectionSensitivity / 100.0; }
		}

		/// <summary>
		/// Processes the frame and tells whether it is a motion to report: its level passes the
		/// threshold and the last one reported is MinMotionDetectionInterval minutes old or more.
		/// The caller gives the time.
		/// </summary>
		public bool Detect( Image frame, DateTime now )
		{
			Bitmap bitmap = frame as Bitmap;
			if ( bitmap == null )
			{
				bitmap = new Bitmap( frame );
			}
			ProcessFrame( ref bitmap );

			lock ( _lock )
			{
				if ( _motionLevel <= Threshold || now.Subtract( _lastMotionDetected ).TotalMinutes < _settings.MinMotionDetectionInterval )
				{
					return false;
				}
				_lastMotionDetected = now;
				return true;
			}
		}
		#endregion detection

		#region conversion
		/// <summary>
		/// Grey level of each pixel (0..255), row by row, from a 24-bit copy of the image.
		/// </summary>
		private static int[] ToGrey( Image image )
		{
			int width = image.Width;
			int height = image.Height;
			int[] grey = new int[width * height];

			using ( Bitmap rgb = new Bitmap( width, height, PixelFormat.Format24bppRgb ) )
			{
				using ( Graphics g = Graphics.FromImage( rgb ) )
				{
					g.DrawImage( image, 0, 0, width, height );
				}

				BitmapData data = rgb.LockBits( new Rectangle( 0, 0, width, height ), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb );
				byte[] row = new byte[data.Stride];
				for ( int y = 0; y < height; y++ )
				{
					Marshal.Copy( new IntPtr( data.Scan0.ToInt64() + (long)y * data.Stride ), row, 0, data.Stride );
					for ( int x = 0; x < width; x++ )
					{
						// bytes are blue, green, red
						grey[y * width + x] = ( 29 * row[3 * x] + 150 * row[3 * x + 1] + 77 * row[3 * x + 2] ) >> 8;
					}
				}
				rgb.UnlockBits( data );
			}

			return grey;
		}
		#endregion conversion
	}
}
