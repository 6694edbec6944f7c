using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace FenviVo.Common {
	public class ImageScaler {
		/// <summary>
		/// Scales image to specified demensions
		/// </summary>
		/// <param name="img">original image</param>
		/// <param name="maxDim">maximum dimension, it might be height or width</param>
		/// <returns>scaled image</returns>
		public static System.Drawing.Image ScaleImage( System.Drawing.Image img, int maxDim ) {
            double newWidth = img.Width,
                newHeight = img.Height,
                maxImageWidth = maxDim,
                maxImageHeight = maxDim;

            if( newWidth >= maxImageWidth && newHeight >= maxImageHeight )
            {
                if( newWidth <= newHeight )
                {
                    // Example: 400x600 with maxDim 100 gives 400 * 100 / 600 = 66.67 wide, then
                    // height 100, which truncates to 66x100.
                    double newImageWidth = newWidth * maxImageHeight / newHeight;

                    if( newImageWidth <= maxImageWidth )
                    {
                        newWidth = newImageWidth;
                    }
                    else
                    {
                        newWidth = maxImageWidth;
                    }

				    //Here we calculate a new image height proportionate to the maxImageHeight and the new image width we just calculated above.
                    newHeight = maxImageHeight * newWidth / newImageWidth;
				}
                else if( newWidth >= newHeight )  
                {
                    // Example: 800x400 with maxDim 100 gives height 400 * 100 / 800 = 50 and width
                    // 100.
                    double newImageHeight = newHeight * maxImageWidth / newWidth;

                    if ( newImageHeight <= maxImageHeight )
                    {
                        newHeight = newImageHeight;
                    }
                    else
                    {
                        newHeight = maxImageHeight;
                    }

					//Here we calculate a new image width proportionate to the maxImageWidth and the new image height we just calculated above.
                    newWidth = maxImageWidth * newHeight / newImageHeight;

                }
            }
            else if( newWidth > maxImageWidth && newHeight <= maxImageHeight )
            {
                // Example: 300x50 with maxDim 100 gives height 50 * 100 / 300 = 16.67, which
                // truncates to 16, and width 100.
                newHeight = newHeight * maxImageWidth / newWidth;
                
                newWidth = maxImageWidth;
            }
            else if (newWidth <= maxImageWidth && newHeight > maxImageHeight)
            {
                newWidth = newWidth * maxImageHeight / newHeight;

                newHeight = maxImageHeight;
            }

            // The cast truncates, so a side can come out one pixel below the exact proportion.
            int width = (int)newWidth;
            int height = (int)newHeight;

            // GetThumbnailImage requires an abort callback; this one never aborts.
            return img.GetThumbnailImage (width, height, new Image.GetThumbnailImageAbort (ThumbnailCallback), IntPtr.Zero);
        }

        /// <summary>
        /// This method is being ask by previous thumbnaller to do some operations.
        /// While this is a null, so it's very fast.
        /// </summary>
        /// <returns>Always return False</returns>
        private static bool ThumbnailCallback () {
            return false;
        }

        /// <summary>
        /// Parses image format from string
        /// </summary>
        /// <param name="format">format description</param>
        /// <returns>image format info</returns>
        public static ImageFormat ParseFormat( string format ) {
            // Matching is case-insensitive. Any unlisted name yields Bmp. A null format throws on
            // ToLower.
            switch( format.ToLower() ) {
                case( "jpg" ):
                case ( "jpeg" ):
                    return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ( "bmp" ):
                    return System.Drawing.Imaging.ImageFormat.Bmp;
                case ( "gif" ):
                    return System.Drawing.Imaging.ImageFormat.Gif;
                case ( "png" ):
                    return System.Drawing.Imaging.ImageFormat.Png;
            }

            return System.Drawing.Imaging.ImageFormat.Bmp;
        }
    }

	/// <summary>
	/// Image.Scale, as FrameEncoderClient calls it on a frame.
	/// </summary>
	public static class ImageScalerExtensions {
		/// <summary>
		/// Returns a new image of exactly width x height holding img stretched over it (no
		/// aspect ratio kept; ImageScaler.ScaleImage keeps it).
		/// </summary>
		public static System.Drawing.Image Scale( this System.Drawing.Image img, int width, int height ) {
			Bitmap image = new Bitmap( width, height );

			using( Graphics g = Graphics.FromImage( image ) ) {
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
				g.DrawImage( img, 0, 0, width, height );
			}

			return image;
		}
	}
}
