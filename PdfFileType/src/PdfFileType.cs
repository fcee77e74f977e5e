/*
 * Renders worksheet pages into a PDF by drawing each page onto an in-memory bitmap through the
 * ExportPage event, then stretching that bitmap across a new PDF page. SavePageToPdf accepts the
 * ".pdf" extension, wraps the target stream in a PrintPdf and passes it to Exporting<PrintPdf> for
 * QuickExport. Export raises BeginExport, which opens the PdfDocument, loops pages until a handler
 * leaves HasMorePages false, then raises EndExport to close the document. Dependences and
 * FileTypesHandled stay null until Initialize runs.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;

using TalviMex.Control;
using TalviMex.Manager;

namespace PdfFileType
{
    public class PrintPdf : IExportWorksheet
    {
        public event PrintPageEventHandler ExportPage;
        public event PrintEventHandler BeginExport;
        public event PrintEventHandler EndExport;

        public PrintPdf()
        {
        }

        Stream stream;
        RegionsEnumerator enumerator;
        PdfDocument doc;
        PageModel pageModel;
        /// <summary>
        /// The document is not created here but only when BeginExport fires, so Export must raise
        /// BeginExport before its first AddPage.
        /// </summary>
        public PrintPdf(Stream stream, RegionsEnumerator enumerator, PageModel PageModel)
        {
            this.stream = stream;
            this.pageModel = PageModel;
            this.enumerator = enumerator;
            BeginExport += new PrintEventHandler(doc_BeginExport);
            EndExport += new PrintEventHandler(doc_EndExport);
            ExportPage += new PrintPageEventHandler(doc_ExportPage);
        }

        void doc_BeginExport(object sender, System.EventArgs e)
        {
            doc = new PdfDocument(stream);
        }
        void doc_EndExport(object sender, System.EventArgs e)
        {
            doc.Close();
        }
        /// <summary>
        /// This handler draws nothing; page content comes from other ExportPage subscribers, and if
        /// none sets HasMorePages the loop stops after one page.
        /// </summary>
        void doc_ExportPage(object sender, PrintPageEventArgs e)
        {
        }

        public void Export()
        {
            PrintEventArgs ea = new PrintEventArgs ();
            BeginExport (this, ea);
            // The bitmap is twice the page size and the graphics are scaled by the same factor, so
            // handlers draw in page units at double resolution; an 850 by 1100 page gives a 1700
            // by 2200 bitmap.
            int mult = 2;
            bool hasPages = true;
            while (hasPages)
            {
                // 0.75 points per pixel is 72/96, so an 800 pixel wide page becomes a 600 point
                // wide PDF page.
                double pointsPerPixel = 0.75d;

                using (Bitmap image = new Bitmap(pageModel.Size.Width * mult, pageModel.Size.Height * mult))
                {
                    using (Graphics graphics = Graphics.FromImage(image))
                    {
                        graphics.ScaleTransform(mult, mult);
                        graphics.Clear(Color.White);
                        // The margin bounds subtract both margins from each side: an 800 wide page
                        // with 50 left and right margins gives a 700 wide area starting at x 50.
                        PrintPageEventArgs e = new PrintPageEventArgs(graphics, new Rectangle(pageModel.Margins.Left, pageModel.Margins.Top, pageModel.Size.Width - pageModel.Margins.Left - pageModel.Margins.Right, pageModel.Size.Height - pageModel.Margins.Top - pageModel.Margins.Bottom), new Rectangle(0, 0, pageModel.Size.Width, pageModel.Size.Height), new PageSettings());
                        ExportPage(this, e);
                        // The PDF page is still added after this test, so the final page is
                        // written and at least one page always exists.
                        hasPages = e.HasMorePages;
                    }

                    PdfPage page = doc.AddPage();
                    page.Orientation = (pageModel.Orientation == PageOrientation.Landscape) ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
                    page.Width = new XUnit(pageModel.Size.Width * pointsPerPixel);
                    page.Height = new XUnit(pageModel.Size.Height * pointsPerPixel);
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                    {
                        MemoryStream png = new MemoryStream();
                        image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        // The bitmap is stretched to the whole page, margins included, so the
                        // drawn margins carry over as blank image area.
                        gfx.DrawImage(XImage.FromStream(png), new XRect(0.0, 0.0, page.Width.Point, page.Height.Point));
                    }
                }
            }
            EndExport (this, ea);
        }
    }
    public class SavePageToPdf : IPluginSaveFileTypes
    {
        private int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        /// <summary>
        /// Returns false for any other extension without writing to the stream; the check is an
        /// exact, case-sensitive match, and the cast to ActionContext throws if the context is of
        /// another type.
        /// </summary>
        public bool SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context)
        {
            if (context.Extension == ".pdf")
            {
                PrintPdf pdfWriter = new PrintPdf(stream, enumerator, context.PageModel);
                Exporting<PrintPdf> ex = new Exporting<PrintPdf>(new Font(FontFamily.GenericMonospace, 10), pdfWriter);
                ex.QuickExport(new ExportContext(((ActionContext)context).FileName, 0, enumerator, context.PageModel, context.PagesOptions));
                return true;
            }
            return false;
        }


        #region IPluginSaveFileTypes Members
        AssemblyInfo[] dependences;
        public AssemblyInfo[] Dependences
        {
            get { return dependences; }
        }
        FileType[] fileTypesHandled;
        /// <summary>
        /// Both arrays are filled here, so the property getters return null if this has not been
        /// called.
        /// </summary>
        public void Initialize()
        {
            dependences = new AssemblyInfo[] { new AssemblyInfo("TalviMex Studio", new Version(0, 90), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")) };
            fileTypesHandled = new FileType[]{
            new FileType("Pdf files",
                new string[] { ".pdf" },
                FileBehavior.Save ) };
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IPluginHandleFileTypes Members

        public FileType[] FileTypesHandled
        {
            get { return fileTypesHandled; }
        }

        #endregion

    }

}
