// Stand-in for the TalviMex Studio host (not part of this project): file-type plug-ins and the exporter
// that draws a worksheet's regions page by page onto a writer's pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using TalviMex.Manager;

namespace TalviMex.Manager
{
    public enum FileBehavior { Open, Save }

    public class FileType
    {
        public string Description;
        public string[] Extensions;
        public FileBehavior Behavior;
        public FileType(string description, string[] extensions, FileBehavior behavior) { Description = description; Extensions = extensions; Behavior = behavior; }
    }

    public interface IPluginHandleFileTypes : IPlugin
    {
        FileType[] FileTypesHandled { get; }
    }

    public interface IPluginSaveFileTypes : IPluginHandleFileTypes
    {
        bool SaveFileType(Stream stream, TalviMex.Control.RegionsEnumerator enumerator, TalviMex.Control.FileContext context);
    }
}

namespace TalviMex.Control
{
    public enum PageOrientation { Portrait, Landscape }

    /// <summary>A page in 1/96 inch: A4 portrait by default.</summary>
    public class PageModel
    {
        public Size Size = new Size(794, 1123);
        public Margins Margins = new Margins(48, 48, 48, 48);
        public PageOrientation Orientation;
    }

    public class PagesOptions { }

    public class ActionContext
    {
        public string FileName;
    }

    public class FileContext : ActionContext
    {
        public string Extension;
        public PageModel PageModel = new PageModel();
        public PagesOptions PagesOptions = new PagesOptions();
    }

    /// <summary>The regions of a worksheet, in order.</summary>
    public class RegionsEnumerator : IEnumerable<RegionBase>
    {
        readonly Worksheet sheet;
        public RegionsEnumerator(Worksheet sheet) { this.sheet = sheet; }
        internal Worksheet Sheet { get { return sheet; } }
        public IEnumerator<RegionBase> GetEnumerator() { return sheet.Regions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public interface IExportWorksheet
    {
        event PrintPageEventHandler ExportPage;
        event PrintEventHandler BeginExport;
        event PrintEventHandler EndExport;
        void Export();
    }

    public class ExportContext
    {
        public string FileName;
        public int FirstPage;
        public RegionsEnumerator Regions;
        public PageModel PageModel;
        public PagesOptions PagesOptions;

        public ExportContext(string fileName, int firstPage, RegionsEnumerator regions, PageModel pageModel, PagesOptions pagesOptions)
        {
            FileName = fileName;
            FirstPage = firstPage;
            Regions = regions;
            PageModel = pageModel;
            PagesOptions = pagesOptions;
        }
    }

    /// <summary>Draws the worksheet's regions, each as its OnPaint draws it, top to bottom onto the writer's pages.</summary>
    public class Exporting<T> where T : IExportWorksheet
    {
        readonly Font font;
        readonly T writer;

        public Exporting(Font font, T writer) { this.font = font; this.writer = writer; }

        public void QuickExport(ExportContext context)
        {
            List<RegionBase> regions = new List<RegionBase>(context.Regions);
            Worksheet sheet = context.Regions.Sheet;
            int next = 0;
            PrintPageEventHandler page = (sender, e) =>
            {
                int y = e.MarginBounds.Top;
                while (next < regions.Count)
                {
                    RegionBase region = regions[next];
                    Rectangle r = sheet.BoundsOf(region);
                    int height = r.Height + (string.IsNullOrEmpty(region.ErrorText) ? 0 : 16);
                    if (y + height > e.MarginBounds.Bottom && y > e.MarginBounds.Top) break;
                    r = new Rectangle(e.MarginBounds.Left, y, System.Math.Min(r.Width, e.MarginBounds.Width), r.Height);
                    e.Graphics.SetClip(r);
                    region.OnPaint(new PaintEventArgs(e.Graphics, r));
                    e.Graphics.ResetClip();
                    if (!string.IsNullOrEmpty(region.ErrorText))
                        e.Graphics.DrawString(region.ErrorText, font, Brushes.Red, r.X, r.Bottom);
                    y += height + 8;
                    next++;
                }
                e.HasMorePages = next < regions.Count;
            };
            writer.ExportPage += page;
            try { writer.Export(); }
            finally { writer.ExportPage -= page; }
        }
    }
}
