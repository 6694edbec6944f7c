using System;
using System.Drawing;
using System.IO;
using FenviVo.Common;
using FenviVo.Grabber;
using Xunit;

namespace FenviVo.Tests.Capture
{
	public class MotionDetectorTests
	{
		/// <summary>
		/// A 100x100 black frame with a white block over the given percent of its pixels.
		/// </summary>
		internal static Bitmap Frame(int percent)
		{
			Bitmap image = new Bitmap(100, 100);
			using (Graphics g = Graphics.FromImage(image))
			{
				g.Clear(Color.Black);
				if (percent > 0)
				{
					g.FillRectangle(Brushes.White, 0, 0, 100, percent);
				}
			}
			return image;
		}

		// The threshold is the sensitivity as a percent of changed pixels; a still scene passes none.
		[Theory]
		[InlineData(12, 10, true)]
		[InlineData(8, 10, false)]
		[InlineData(60, 50, true)]
		[InlineData(40, 50, false)]
		[InlineData(0, 0, false)]
		public void MotionPassesTheThresholdOfTheSensitivity(int changedPercent, int sensitivity, bool motion)
		{
			MotionDetector detector = new MotionDetector(new MotionSettings(true, sensitivity, 1, false, 1));
			DateTime now = DateTime.Now;

			Assert.False(detector.Detect(Frame(0), now));
			Assert.Equal(motion, detector.Detect(Frame(changedPercent), now.AddSeconds(1)));
			Assert.Equal(changedPercent / 100.0, detector.MotionLevel, 2);
		}

		[Fact]
		public void ASecondMotionWithinTheMinimumIntervalIsNotReported()
		{
			MotionDetector detector = new MotionDetector(new MotionSettings(true, 5, 2, false, 1));
			DateTime now = DateTime.Now;

			detector.Detect(Frame(0), now);
			Assert.True(detector.Detect(Frame(50), now.AddSeconds(1)));
			Assert.False(detector.Detect(Frame(0), now.AddMinutes(1)));
			Assert.True(detector.MotionLevel > detector.Threshold);
			Assert.True(detector.Detect(Frame(50), now.AddMinutes(2).AddSeconds(1)));
		}
	}

	public class CaptureFileWriterTests
	{
		[Fact]
		public void ACaptureDoesNotStartUnderTheMinimumFreeSpace()
		{
			string dir = Path.Combine(Path.GetTempPath(), "fenvivo-capture-" + Guid.NewGuid());
			string file = Path.Combine(dir, "low.lsm");
			try
			{
				CaptureFileWriter writer = new CaptureFileWriter(25, 1L << 40);

				Assert.False(writer.Start(file));
				Assert.False(writer.IsActive);
				Assert.Contains("under the minimum", writer.LastErrorDescription);
				Assert.False(writer.WriteFrame(MotionDetectorTests.Frame(0)));
				Assert.False(File.Exists(file));
			}
			finally
			{
				if (Directory.Exists(dir))
				{
					Directory.Delete(dir, true);
				}
			}
		}
	}
}
