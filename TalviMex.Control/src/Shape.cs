/*
 * Describes a template shape by a term expression and turns it into normalised figures for a
 * Primitive. Compile splits the expression into per-figure groups (points, pen colour, pen width,
 * fill) and finds the bounding box of all vertices. It then rescales every vertex into 0..1 within
 * that box and stores the figures on the primitive, setting DefaultSize from the box when none is
 * set. Draw reads only primitive.Figures, mapping those 0..1 coordinates into a target rectangle
 * to fill, label and stroke each figure.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using System.Drawing;
using TalviMex.Math.Symbolic;
using System.Windows.Forms.VisualStyles;
using System.Windows.Forms;

namespace TalviMex.Control
{
    public class Shape
    {
        private Point? coordOrigin;

        public string Name { get; set; }
        public Term[] Terms { get; set; }
        public string Variable { get; set; }
        public Primitive Thumbnail { get; set; }
        public bool Visible { get; set; }
        public Size DefaultSize { get; set; }
        public long Parent { get; set; }
        /// <summary>
        /// Computed on first read as half of DefaultSize with integer division and then kept, so a
        /// later DefaultSize change no longer moves it; a width of 21 gives X 10.
        /// </summary>
        public Point CoordOrigin { get { if (!coordOrigin.HasValue)coordOrigin= new Point(DefaultSize.Width / 2, DefaultSize.Height / 2); return coordOrigin.Value; } set { coordOrigin = value; } }

        /// <summary>
        /// Maps parameter names to default values; Primitive.ToTerms pairs them with its values in
        /// the dictionary's enumeration order.
        /// </summary>
        public Dictionary<string, ParamValue> Params { get; set; }
        

        public Shape()
        {
            Visible = true;
            Name = String.Empty;
            Terms = new Term[0]{};
            Variable = String.Empty;
            DefaultSize = new Size(0, 0);
            coordOrigin = null;
            Parent = 0;
            Params = new Dictionary<string, ParamValue>();
        }

        public Shape(Term[] Terms)
            : this()
        {
            this.Terms = Terms;
        }

        public void Compile(Primitive primitive, Store store)
        {
            // An empty Terms leaves the primitive's figures unchanged.
            if (Terms.Length == 0)
                return;
            Figure[] figs = new Figure[0];
            // The first term of the last group is the stride l, the number of groups that describe
            // one figure.
            Term[][] term = Manager.Expression.Split(Terms, Terms.Length-1);

            int l = Convert.ToInt32(term[term.Length - 1][0].Text);

            int ind = 0, i=0;

            // The last two groups are not figure data, so only term.Length - 2 groups are walked
            // in steps of l. For example, l = 3 with 8 groups gives (8 - 2) / 3 = 2 figures, from
            // groups 0-2 and 3-5.
            while (ind < term.Length - 2)
            {
                if (ind == 0)
                {
                    // If the first group does not end in a Mat function call, the whole expression
                    // is treated as one figure's point matrix and the loop stops.
                    if (term[ind][term[ind].Length - 1].Text != Functions.Mat || term[ind][term[ind].Length - 1].Type != TermType.Function)
                    {
                        figs = new Figure[] { ModellerRegion.Calculate2DPointsMat(Terms, store, 0, 0, 1, 1, 0, 0) };
                        break;
                    }
                    figs = new Figure[(term.Length - 2) / l];

                }
                figs[i] = ModellerRegion.Calculate2DPointsMat(term[ind], store, 0, 0, 1, 1, 0, 0);
                // Depending on l, the groups after a figure's points give the pen colour name, the
                // pen width and a fill colour name. A fill name that is empty once quotes are
                // removed leaves Brush null.
                if(l>=2)
                    figs[i].Pen = new Pen(GlobalParams.GetColorByName(term[ind + 1][0].Text));
                if (l >= 3)
                    figs[i].Pen.Width = Convert.ToInt32(term[ind + 2][0].Text);
                if(l>=4 && !String.IsNullOrEmpty(term[ind + 3][0].Text.Replace("\"", "")))
                    figs[i].Brush = new SolidBrush(GlobalParams.GetColorByName(term[ind + 3][0].Text));
                ind += l;
                ++i;
            }

            // te is a reference size in pixels, starting at 0 by 0.
            Size te = new Size();
            double x1 = 0, y1 = 0, x2 = 0, y2=0;
            bool set = false;
            // Finds the bounding box x1..x2, y1..y2 of all non-null vertices; a figure without
            // points contributes its 0..1 placeholder vertices.
            foreach (Figure fig in figs)
                foreach (Vertex v in fig.Points)
                    if (v != null)
                    {
                        // A text vertex resets the box to start at 0,0, with the measured text
                        // size as its far corner; width and height are swapped at angle 270. Only
                        // the first text sets te, to a square of the larger side, and later points
                        // extend the box from there.
                        if (v is VertexText)
                        {
                            x1 = 0;
                            y1 = 0;
                            // The text is measured in the generic monospace font on a throwaway 1
                            // by 1 bitmap.
                            using (Bitmap b = new Bitmap(1, 1))
                            using (Graphics g = Graphics.FromImage(b))
                            using (Font font = new Font(FontFamily.GenericMonospace, ((VertexText)v).FontHeight))
                            {
                                SizeF s = g.MeasureString(((VertexText)v).Text, font);
                                if (((VertexText)v).Angle == 270)
                                {
                                    x2 = s.Height;
                                    y2 = s.Width;
                                }
                                else
                                {
                                    x2 = s.Width;
                                    y2 = s.Height;
                                }
                                if (te.Width == 0 && te.Height == 0)
                                {
                                    int max = (int)System.Math.Max(x2, y2);
                                    te = new Size(max, max);
                                }
                            }
                            set = true;
                            continue;
                        }
                        if (!set)
                        {
                            x1 = v.X;
                            y1 = v.Y;
                            x2 = v.X;
                            y2 = v.Y;
                            set = true;
                            continue;
                        }
                        if (v.X < x1)
                            x1 = v.X;
                        if (v.Y < y1)
                            y1 = v.Y;
                        if (v.X > x2)
                            x2 = v.X;
                        if (v.Y > y2)
                            y2 = v.Y;
                    }

            double width = x2 - x1;
            double height = y2 - y1;

            int j=0;
            double px, py;
            Color tc;
            float fh, angle;

            // A zero extent becomes 20 so the division below is defined: for a line from (0,5) to
            // (10,5) the height becomes 20 and both points get py 0.
            if (width == 0)
                width = 20;
            if (height == 0)
                height = 20;
            // Without text, te takes the box size truncated to int.
            if (te.Width == 0 && te.Height == 0)
                te = new Size((int)width, (int)height);
            foreach (Figure fig in figs)
            {
                for (j = 0; j < fig.Points.Length; j++)
                    if (fig.Points[j] != null)
                    {
                        // Rescales into 0..1: with x1 = 2 and width 8, X = 6 gives px 0.5.
                        px = (fig.Points[j].X - x1) / width;
                        py = (fig.Points[j].Y - y1) / height;

                        // Text vertices are rebuilt at the new position. The constructor resets
                        // colour, height and angle, so those are saved first and then restored.
                        // The new vertex lands in the figure's stored array, which Points returns
                        // directly when it is not empty.
                        if (fig.Points[j] is VertexText)
                        {
                            tc = ((VertexText)fig.Points[j]).TextColor;
                            fh = ((VertexText)fig.Points[j]).FontHeight;
                            angle = ((VertexText)fig.Points[j]).Angle;
                            fig.Points[j] = new VertexText(px, py, ((VertexText)fig.Points[j]).Text);
                            ((VertexText)fig.Points[j]).TextColor = tc;
                            ((VertexText)fig.Points[j]).FontHeight = fh;
                            ((VertexText)fig.Points[j]).Angle = angle;
                        }
                        else
                            fig.Points[j] = new Vertex(px, py);
                    }
            }
            primitive.Figures = figs;

            // Shrinks the shorter side of te to the box's aspect ratio: a 40 by 10 box with te 40
            // by 10 gives te 40 by 2, since 10 / (40 / 10) truncates to 2.
            if (width > height)
                te = new Size(te.Width, (int)(te.Height / (width / height)));
            else if (width < height)
                te = new Size((int)(te.Width * (width / height)), te.Height);
            
            // DefaultSize is set only while one of its sides is 0, so later compilations keep the
            // first size; a zero side of te falls back to 20.
            if (DefaultSize.Width == 0 || DefaultSize.Height == 0)
                DefaultSize = new Size(te.Width > 0 ? te.Width : 20, te.Height > 0 ? te.Height : 20);
        }

        /// <summary>
        /// Maps each figure's 0..1 coordinates into rect and draws in three steps: fill, then text,
        /// then lines between neighbouring points. In a thumbnail, text is replaced by "Ab" at size
        /// 10, centred in rect.
        /// </summary>
        public void Draw(Primitive primitive, Graphics g, RectangleF rect, bool isThumb)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;    
        
            foreach (Figure fig in primitive.Figures)
            {
                if(fig.Brush != null)
                {
                    // A null break point is left out of the filled outline.
                    List<PointF> points= new List<PointF>();
                    for (int i = 0; i < fig.Points.Length; i++)
                        if (fig.Points[i] != null)
                            points.Add(new PointF(rect.X + (float)fig.Points[i].X * rect.Width, rect.Y + (float)fig.Points[i].Y * rect.Height));
                    g.FillPolygon(fig.Brush, points.ToArray());
                }
                // Only a figure made of a single VertexText is drawn as text.
                if (fig.Points.Length == 1 && fig.Points[0] is VertexText)
                {
                    Font f = new Font(FontFamily.GenericMonospace, ((VertexText)fig.Points[0]).FontHeight);
                    string s = ((VertexText)fig.Points[0]).Text;
                    float tx = rect.X + (float)fig.Points[0].X * rect.Width;
                    float ty = rect.Y + (float)fig.Points[0].Y * rect.Height;
                    float angle = ((VertexText)fig.Points[0]).Angle;
                    if (isThumb)
                    {
                        s = "Ab";
                        f = new Font(f.FontFamily, 10);
                    }
                    SizeF te = g.MeasureString(s, f);
                    // Thumbnail text is centred in rect by its measured size, with width and
                    // height swapped at angle 270.
                    if (isThumb)
                    {
                        SizeF m = te;
                        if(angle==270)
                            m = new SizeF(m.Height, m.Width);
                        tx = rect.X + rect.Width/2 - (int)m.Width/2;
                        ty = rect.Y + rect.Height/2 - (int)m.Height/2;
                    }
                    // Angle 270 text is drawn into a bitmap the size of the text and rotated by
                    // 270 degrees. It is placed at tx and centred vertically in rect by the text
                    // width, which is the rotated height.
                    if (angle == 270)
                    {
                        Bitmap b = new Bitmap((int)te.Width, (int)te.Height);
                        using (Graphics g1 = Graphics.FromImage(b))
                        {
                            g1.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                            g1.DrawString(s, f, new SolidBrush(((VertexText)fig.Points[0]).TextColor), 0, 0);
                        }
                        b.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        g.DrawImage(b, tx, rect.Y + rect.Height / 2 - (int)te.Width / 2);
                    }
                    else
                    {
                        // Outside thumbnails, text is centred horizontally on tx + rect.Width / 2,
                        // while its top stays at ty.
                        g.DrawString(s, f, new SolidBrush(((VertexText)fig.Points[0]).TextColor), isThumb ? tx : tx + rect.Width / 2 - (int)te.Width / 2, ty);
                    }
                }
                // A null at either end skips that segment, so nulls split one figure into separate
                // line runs.
                for (int i = 1; i < fig.Points.Length; i++)
                    if (fig.Points[i - 1] != null && fig.Points[i] != null)
                        g.DrawLine(fig.Pen, rect.X + (float)fig.Points[i - 1].X * rect.Width, rect.Y + (float)fig.Points[i - 1].Y * rect.Height, rect.X + (float)fig.Points[i].X * rect.Width, rect.Y + (float)fig.Points[i].Y * rect.Height);
            }
            // Smoothing is set to Default afterwards, not to the mode the Graphics had before the
            // call.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
        }
    }
}
