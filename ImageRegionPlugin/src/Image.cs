/*
 * Shows a picture in a worksheet region and, on evaluation, fills it from the region's single
 * expression. A text result is taken as a file path and loaded into canv, while a matrix result is
 * drawn into a fresh grayscale bitmap, one pixel per element. The mouse handlers track whether a
 * drag changed the size, so canv rebuilds its image once, on release. The canv size is saved as
 * width and height attributes and restored before the base reads the rest.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime;
using System.Runtime.InteropServices;
using TalviMex.Control;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using Expression = TalviMex.Math.Numeric.Expression;
using SharpVectors;
using SharpVectors.Dom;
using SharpVectors.Renderers.Forms;
using SharpVectors.Renderers.Gdi;

namespace ImageRegionPlugin
{
    public class Image : RegionHolder<ImageRegionEvaluable>
    {
		private bool resized;

        public Image()
        {
            DescriptionPosition = ElementPosition.Right;
        }
		public Image(Image region) : base(region)
        {
        }

		public override void OnEvaluation(Store store)
		{
            // Only a single expression term whose value the store defines is evaluated; anything
            // else just repaints.
            if (Terms.Length == 1 && Terms[0].Type == TermType.Expression && store.IsDefined(Terms[0]))
            {
                try
                {
                    Term[] terms = Decision.Preprocessing(Terms, ref store);
					TermResult res = Expression.Calculate(terms, store);
					BaseEntry baseEntry = res.obj;
					if (baseEntry is TDouble)
					{
						TDouble tDouble = baseEntry as TDouble;
						if (tDouble.isText)
						{
							// Quotes are stripped from the text, and a text result that is a
							// number is ignored.
							string path = tDouble.Text.Replace("\"", "");
							// A bare file name with no folder is resolved against the folder of
							// the saved worksheet; before the first save, against the current folder.
							if (string.IsNullOrEmpty(Path.GetDirectoryName(path)) && !string.IsNullOrEmpty(store.FileName))
							{
								canv.LoadFromFile(Path.Combine(Path.GetDirectoryName(store.FileName),path));
							}
							else
							{
								canv.LoadFromFile(path);
							}
						}
					}
					else if (baseEntry is TMatrix)
					{
						TMatrix tResult = baseEntry as TMatrix;
						int h = tResult.unit.GetLength(0);
						int w = tResult.unit.GetLength(1);

						// Build bitmap with matrix values as pixel colors
						if (canv.image != null) canv.image.Dispose();
						// Rows follow the first matrix dimension and columns the second, so a 3×10
						// matrix gives a bitmap 10 wide and 3 high.
						canv.image = new Bitmap(w, h, PixelFormat.Format24bppRgb);
						var bmp = canv.image as Bitmap;

						Rectangle rect = new Rectangle(0, 0, w, h);
						// The pixels are copied into a managed buffer, written there, and copied
						// back before UnlockBits.
						BitmapData bmpdata = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
						IntPtr ptr = bmpdata.Scan0;
						int bytes = Math.Abs(bmpdata.Stride) * bmp.Height;
						byte[] buffer = new byte[bytes];
						Marshal.Copy(ptr, buffer, 0, bytes);

						int padding = bmpdata.Stride;
						// For 24-bit pixels this is 3. Stride is the row length in bytes rounded
						// up to a multiple of 4: for w = 10 it is 32, so pixel (2, 5) starts at
						// 32·2 + 5·3 = 79.
						int pixelDepth = System.Drawing.Image.GetPixelFormatSize(bmpdata.PixelFormat) / 8;
						byte intensity;
						int index;

						for (int i = 0; i < h; i++)
						{
							for (int j = 0; j < w; j++)
							{
								// The same byte goes into blue, green and red, which gives gray.
								intensity = (byte)(tResult.unit[i, j].obj.ToDouble());
								index = padding * i + j * pixelDepth;
								buffer[index++] = intensity; 	// blue value
								buffer[index++] = intensity; 	// green value
								buffer[index] = intensity;		// red value
							}
						}
						Marshal.Copy(buffer, 0, ptr, bytes);
						bmp.UnlockBits(bmpdata);
						// Marking it as a bitmap makes canv.Resized crop or pad it on resize
						// instead of re-rendering an SVG.
						canv.imageType = ImageRegionEvaluable.EnImageType.itBitmap;
					}
                }
                catch (Exception ex)
                {
                    ShowError(ex, -1, Term.Empty);
                }
            }

			// The region is repainted even when evaluation is skipped or fails.
			Invalidate();
		}

		public override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			resized = false;
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

            // The resized flag is set by OnSizeChanged during a drag and cleared on mouse down. A
            // plain click therefore does not rebuild the image.
            if (!resized)
                return;

            resized = false;
			canv.Resized();
		}

		protected override void OnSizeChanged(MouseEventArgs e)
		{
			base.OnSizeChanged(e);
			resized = true;
		}

        public override RegionBase Clone()
        {
            return new Image(this);
        }

        public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
			// The saved size is applied and canv is reinitialized before the base parses the rest.
			// A missing attribute converts to 0.
			int width = Convert.ToInt32(reader.GetAttribute("width"));
			int height = Convert.ToInt32(reader.GetAttribute("height"));
			canv.Size = new Size(width, height);
			canv.Initialize();
			base.FromXml(reader,parsingContext);
        }

        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
			// Attributes go before the base writes any child content.
			writer.WriteAttributeString("width", canv.Size.Width.ToString());
			writer.WriteAttributeString("height", canv.Size.Height.ToString());
            base.ToXml(writer, parsingContext);
        }
    }
}
