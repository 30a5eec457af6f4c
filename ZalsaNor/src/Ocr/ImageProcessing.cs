/*
 * Static GDI+ helpers that prepare bitmaps for OCR: grayscale conversion, colour inversion,
 * resizing, and stitching several bitmaps side by side on a white background. Each helper draws
 * into a new bitmap and returns it. The caller owns both the input and the result. The two colour
 * transforms are fixed ColorMatrix tables applied through ImageAttributes during DrawImage.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
namespace ZalsaNor.Ocr
{
    class ImageProcessing
    {
        /// <summary>
        /// Every output colour channel becomes 0.3R + 0.59G + 0.11B, and the weights add up to 1.
        /// Worked example: pure red (1,0,0) becomes a gray of 0.3 in each channel, while alpha
        /// passes through unchanged.
        /// </summary>
        static readonly ColorMatrix colorMatrix = new ColorMatrix(
            new float[][]
            {
                        new float[] {0.3f, 0.3f, 0.3f, 0, 0},
                        new float[] {0.59f, 0.59f, 0.59f, 0, 0},
                        new float[] {0.11f, 0.11f, 0.11f, 0, 0},
                        new float[] {0, 0, 0, 1, 0},
                        new float[] {0, 0, 0, 0, 1}
            });

        /// <summary>
        /// The -1 diagonal negates each colour channel and the last row adds 1, so each channel
        /// becomes 1 minus its value. Worked example: (0.2, 0.5, 1.0) becomes (0.8, 0.5, 0.0), and
        /// alpha is kept.
        /// </summary>
        static readonly ColorMatrix clrMatrix = new ColorMatrix(new float[][]
        {
                                new float[] {-1, 0, 0, 0, 0},
                                new float[] {0, -1, 0, 0, 0},
                                new float[] {0, 0, -1, 0, 0},
                                new float[] {0, 0, 0, 1, 0},
                                new float[] {1, 1, 1, 0, 1}
        });

        /// <summary>
        /// The private constructor keeps the class from being instantiated; all members are static.
        /// </summary>
        private ImageProcessing() { }

        public static Bitmap MakeGrayscale(Bitmap original)
        {
            //create a blank bitmap the same size as original
            Bitmap newBitmap = new Bitmap(original.Width, original.Height);

            //get a graphics object from the new image
            Graphics g = Graphics.FromImage(newBitmap);

            //create some image attributes
            ImageAttributes attributes = new ImageAttributes();

            //set the color matrix attribute
            attributes.SetColorMatrix(colorMatrix);

            //draw the original image on the new image
            //using the gray+original color matrix
            g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
               0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);

            //dispose the Graphics object
            g.Dispose();

            return newBitmap;
        }

        public static Bitmap EmptyBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graph = Graphics.FromImage(bitmap))
            {
                Rectangle ImageSize = new Rectangle(0, 0, width, height);
                // The white fill matters for CombineBitmaps, where any area that no input covers
                // stays white instead of transparent.
                graph.FillRectangle(Brushes.White, ImageSize);
            }
            return bitmap;
        }

        /// <summary>
        /// Stitches all the bitmaps horizontally.
        /// </summary>
        /// <param name="bitmaps">Bitmaps to stitch.</param>
        /// <returns>Stitched bitmap.</returns>
        public static Bitmap CombineBitmaps(List<Bitmap> bitmaps)
        {
            // The width is the sum of the input widths and the height is the tallest input. Worked
            // example: 100x50 and 200x80 give 300x80, the second image is drawn at x=100, and a
            // white 100x30 strip remains under the first. An empty list gives 0x0, which the
            // Bitmap constructor rejects.
            int width = 0;
            int height = 0;
            foreach (var bitmap in bitmaps)
            {
                width += bitmap.Width;
                if (bitmap.Height > height)
                    height = bitmap.Height;
            }

            Bitmap stitchedBitmap = ImageProcessing.EmptyBitmap(width, height);
            using (Graphics gfx = Graphics.FromImage(stitchedBitmap))
            {
                int index = 0;
                foreach (var image in bitmaps)
                {
                    gfx.DrawImage(image, index, 0);
                    index += image.Width;
                }
            }

            return stitchedBitmap;
        }

        public static Bitmap InvertColorMatrix(Bitmap imgSource)
        {
            Bitmap bmOut = new Bitmap(imgSource.Width, imgSource.Height);

            using (ImageAttributes ia = new ImageAttributes())
            {
                ia.SetColorMatrix(clrMatrix);
                using (Graphics g = Graphics.FromImage(bmOut))
                {
                    g.DrawImage(imgSource, new Rectangle(0, 0, imgSource.Width, imgSource.Height),
                                 0, 0, imgSource.Width, imgSource.Height, GraphicsUnit.Pixel, ia);
                }
            }
            return bmOut;
        }

        public static Bitmap ResizeBitmap(Bitmap image, int width, int height)
        {
            Rectangle destRect = new Rectangle(0, 0, width, height);
            Bitmap destImage = new Bitmap(width, height);

            // The source DPI is copied so the result reports the same resolution; the target width
            // and height are used as given, without keeping the aspect ratio.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy writes source pixels over the destination without blending.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                using (var wrapMode = new ImageAttributes())
                {
                    // Mirrored tiling gives the interpolation real pixels to sample beyond the
                    // source edges instead of a blank border.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }
            return destImage;
        }
    }
}
