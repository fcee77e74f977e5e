using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using TalviMex.Control;
using TalviMex.Manager;
using TalviMex.Math;
using SharpVectors;
using SharpVectors.Dom;
using SharpVectors.Dom.Svg;
using SharpVectors.Renderers.Forms;
using SharpVectors.Renderers.Gdi;

namespace ImageRegionPlugin
{
    public class ImageRegionEvaluable : RegionEvaluable
    {
		public enum EnImageType { itNone, itBitmap, itSvg };

		public EnImageType imageType;
		public System.Drawing.Image image;
		public GdiGraphicsRenderer svgRenderer;
		public SvgPictureBoxWindow svgWindow;

		public ImageRegionEvaluable()
        {
			Size = new Size(50,50); // a bigger size as a std region to have enough place to move
			Initialize();
        }

		public ImageRegionEvaluable(ImageRegionEvaluable region) : base(region)
        {
			Initialize();
			
			switch (region.imageType)
			{
				case EnImageType.itBitmap:
					imageType = region.imageType;
					// The source picture is drawn unscaled onto a blank bitmap of this region's
					// size, so any part beyond that size is cut off.
					using (Graphics g = Graphics.FromImage(image))
						g.DrawImage(region.image,new Point(0,0));
					break;
				case EnImageType.itSvg:
					imageType = EnImageType.itSvg;
					// The SVG is loaded from the source region's file and rendered by this region's
					// own renderer, so a later resize re-renders it here.
					svgWindow.Source = region.svgWindow.Source;
					svgRenderer.Render(svgWindow.Document as SvgDocument);
					image = svgRenderer.RasterImage;
					break;
				default:
					imageType = EnImageType.itNone;
					image = new Bitmap(Size.Width,Size.Height);
					break;
			}
        }

		/// <summary>
		/// This resets the region to an empty picture at the current Size, so Size must already be
		/// set before calling it.
		/// </summary>
		public void Initialize()
        {
			imageType = EnImageType.itNone;
			svgRenderer = new GdiGraphicsRenderer();
			svgWindow = new SvgPictureBoxWindow(Size.Width, Size.Height, svgRenderer);
			svgWindow.CreateEmptySvgDocument();
			image = new Bitmap(Size.Width, Size.Height);
        }

		public void LoadFromFile(string FileName)
		{
			// The reset happens first, so a missing file leaves an empty picture instead of the
			// old one, which is released with its file.
			if (image != null) image.Dispose();
			Initialize();
			
			if (!File.Exists(FileName)) return;

			// The extension check is case sensitive, so ".SVG" is loaded through the bitmap
			// branch.
			if (Path.GetExtension(FileName).Equals(".svg") || Path.GetExtension(FileName).Equals(".svgz"))
			{
				// An SVG load or render failure is passed on to the caller, which shows it. The
				// picture stays the blank one from Initialize.
				svgWindow.Source = FileName;
				svgWindow.Resize(Size.Width, Size.Height);
				svgRenderer.Render(svgWindow.Document as SvgDocument);
				image = svgRenderer.RasterImage;
				imageType = EnImageType.itSvg;
			}
			else
			{
				image = System.Drawing.Image.FromFile(FileName);				
				imageType = EnImageType.itBitmap;
			}
		}

		public override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (image == null) return;
			// The picture is drawn at its own pixel size without scaling.
			e.Graphics.DrawImage(image, e.ClipRectangle.Location);
		}

		public override void OnEvaluation(Store store)
		{
		}

		protected override void Resize()
		{
		}

		public void Resized()
        {
			try
			{
				switch (imageType)
				{
					case EnImageType.itBitmap:
						if (image != null)
						{
							// A bitmap is cropped or padded to the new size, not stretched.
							var oldImage = image;
							image = new Bitmap(Size.Width,Size.Height);
							using (Graphics g = Graphics.FromImage(image))
								g.DrawImage(oldImage,new Point(0,0));
							oldImage.Dispose();
						}
						break;
					case EnImageType.itSvg:
						// An SVG is re-rendered at the new size, so it stays sharp.
						if (svgWindow == null || svgWindow.Source.Equals("")) return;
						svgWindow.Resize(Size.Width, Size.Height);
						svgRenderer.Render(svgWindow.Document as SvgDocument);
						image = svgRenderer.RasterImage;
						break;
					default:
						image = new Bitmap(Size.Width,Size.Height);
						break;
				}
			}
			catch
			{
				// Any failure falls back to an empty picture at the new size.
				imageType = EnImageType.itNone;
				image = new Bitmap(Size.Width,Size.Height);
			}
			Invalidate();
        }

		public override RegionBase Clone()
		{
			return new ImageRegionEvaluable(this);
		}

		public override bool Copy(IClipboardManager clipboard)
		{
			return true;
		}

		public override bool Paste(IClipboardManager clipboard)
		{
			return true;
		}
    }
}
