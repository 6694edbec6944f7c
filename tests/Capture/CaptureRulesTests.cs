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
		// A capture on motion lasts CaptureLength: writes past its stop time close the file, with no
		// error and the frames count in its header.
		[Fact]
		public void ACaptureEndsWithoutErrorOnceItsLengthHasPassed()
		{
			string file = Path.Combine(Path.GetTempPath(), "fenvivo-capture-" + Guid.NewGuid() + ".lsm");
			try
			{
				CaptureFileWriter writer = new CaptureFileWriter(10, 0);
				DateTime stop = DateTime.Now.AddMilliseconds(300);
				Assert.True(writer.Start(file, stop));
				int written = 0;
				while (written < 100 && writer.WriteFrame(MotionDetectorTests.Frame(written)))
				{
					written++;
					System.Threading.Thread.Sleep(20);
				}

				Assert.True(DateTime.Now >= stop);
				Assert.False(writer.IsActive);
				Assert.Equal("", writer.LastErrorDescription);
				Assert.InRange(written, 1, 99);
				Assert.Equal(written, BitConverter.ToInt32(File.ReadAllBytes(file), 4));
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
