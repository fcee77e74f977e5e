// Stand-in for the SharpVectors SVG library (not served here): the members that the image region calls.
// An SVG file is read and rasterized by the Svg package at the window's size.
using System.Drawing;
using SharpVectors.Dom.Svg;
using SharpVectors.Renderers.Forms;

namespace SharpVectors.Dom.Svg
{
    public class SvgDocument
    {
        internal readonly SvgPictureBoxWindow Window;
        /// <summary>The parsed file; null for an empty document.</summary>
        internal readonly global::Svg.SvgDocument Content;

        internal SvgDocument(SvgPictureBoxWindow window, string path)
        {
            Window = window;
            if (path != null) Content = global::Svg.SvgDocument.Open<global::Svg.SvgDocument>(path);
        }
    }
}

namespace SharpVectors.Renderers.Gdi
{
    public class GdiGraphicsRenderer
    {
        /// <summary>The last rendering.</summary>
        public Image RasterImage { get; private set; }

        /// <summary>Draws the document at the size of its window.</summary>
        public void Render(SvgDocument document)
        {
            int width = document.Window.Width, height = document.Window.Height;
            RasterImage = document.Content == null ? new Bitmap(width, height) : document.Content.Draw(width, height);
        }
    }
}

namespace SharpVectors.Renderers.Forms
{
    public class SvgPictureBoxWindow
    {
        string source = "";
        internal int Width, Height;
        public SvgDocument Document { get; private set; }

        public SvgPictureBoxWindow(int width, int height, SharpVectors.Renderers.Gdi.GdiGraphicsRenderer renderer)
        {
            Width = width;
            Height = height;
        }

        public void CreateEmptySvgDocument() { Document = new SvgDocument(this, null); }

        /// <summary>The SVG file shown; setting it loads the file.</summary>
        public string Source
        {
            get { return source; }
            set { Document = new SvgDocument(this, value); source = value; }
        }

        public void Resize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
}
