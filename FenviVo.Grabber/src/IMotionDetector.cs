/*
 * Contract for a motion detector that processes bitmaps by reference, reports a level, and resets.
 */
using System.Drawing;

namespace FenviVo.Grabber
{
	public interface IMotionDetector
	{
		bool MotionLevelCalculation
		{
			get;
			set;
		}

		double MotionLevel
		{
			get;
		}

		void ProcessFrame(ref Bitmap image);
		void Reset();
	}
}
