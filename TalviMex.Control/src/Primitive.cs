/*
 * Represents one placed shape on the canvas: its figures in 0..1 coordinates, bounds, template,
 * layout, parent and parameter values. Every instance takes its id from one static counter shared
 * by all primitives. ToTerms serialises the instance into a postfix term list, reading the canvas,
 * the selected dependent layout and the template's parameters from the region.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;
using TalviMex.Math;

namespace TalviMex.Control
{
    public class Primitive
    {
        static long PreviousId = 0;

        /// <summary>
        /// Wraps back to 0 just before Int64.MaxValue, so the next id is 1 again; ids are unique
        /// only until the counter wraps.
        /// </summary>
        static long CreateNewId()
        {
            if (PreviousId == Int64.MaxValue - 1)
                PreviousId = 0;
            return ++PreviousId;
        }

        private long uniqueId;

        public Figure[] Figures { get; set; }
        public RectangleF Bounds { get; set; }
        public int TemplateId { get; set; }
        public long ParentId { get; set; }
        public bool Visible { get; set; }
        public long UniqueId { 
            get{ return uniqueId; }
            // Assigning an id raises the counter to at least that value, so ids created afterwards
            // start above it.
            set{ uniqueId = value; if (value > PreviousId) PreviousId = value; }
        }
        public long LayoutId { get; set; }

        public List<double> Values { get; set; }

        /// <summary>
        /// Copies the source's settings but takes a new UniqueId and an empty Values list. Figures
        /// is the same array reference, so changes to its figures affect both primitives.
        /// </summary>
        public Primitive(Primitive primitive)
        {
            Figures = primitive.Figures;
            Visible = primitive.Visible;
            LayoutId = primitive.LayoutId;
            Bounds = primitive.Bounds;
            TemplateId = primitive.TemplateId;
            UniqueId = CreateNewId();
            ParentId = primitive.ParentId;
            Values = new List<double>();
        }

        public Primitive(float x, float y, float width, float height)
        {
            Figures = new Figure[0]{};
            Visible = true;
            LayoutId = 0;
            Bounds = new RectangleF(x, y, width, height);
            TemplateId = 0;
            ParentId = 0;
            UniqueId = CreateNewId();
            Values = new List<double>();
        }

        /// <summary>
        /// Emits, in order: template id plus one, relative X, relative Y, width, height, 1 or 0 for
        /// whether this is the canvas's current shape, LayoutId, UniqueId, the parameter matrix or
        /// 0, and ParentId.
        /// </summary>
        public List<Term> ToTerms(ModellerRegion region, Store store)
        {
            List<Term> terms = new List<Term>();

            terms.Add(new Term((TemplateId + 1).ToString(), TermType.Number, 0));
            DrawingCanvas canvas = region.GetCanvas();
            PointF relativeCoords = canvas.GetRelativeCoords(this);

            float[] coords = new float[] { relativeCoords.X, relativeCoords.Y, Bounds.Width, Bounds.Height };
            for (int i = 0; i < coords.Length; i++)
            {
                // Each coordinate is rounded to 5 decimals before being written as text.
                string number = MathMethods.LongNumber(System.Math.Round(coords[i], 5));
                // With a dependent layout selected, each coordinate becomes number * layout
                // expression / DefaultScale, simplified symbolically; 50 with a layout value of 2
                // and DefaultScale 100 gives 1. The layout is looked up by this primitive's
                // LayoutId.
                if (!String.IsNullOrEmpty(region.selectedDependedLayout))
                {
                    List<Term> scaled = new List<Term>();
                    scaled.Add(new Term(number, TermType.Number, 0));
                    scaled.AddRange(region.Layouts[LayoutId].obj.ToTerms());
                    scaled.Add(new Term("*", TermType.Operator, 2));
                    scaled.Add(new Term(MathMethods.LongNumber(canvas.DefaultScale), TermType.Number, 0));
                    scaled.Add(new Term("/", TermType.Operator, 2));
                    terms.AddRange(Decision.SymbolicCalculation(scaled.ToArray(), ref store));
                }
                else
                {
                    terms.Add(new Term(number, TermType.Number, 0));
                }
            }

            terms.Add(new Term(((this == canvas.CurrentShape) ? 1 : 0).ToString(), TermType.Number, 0));            
            terms.Add(new Term(LayoutId.ToString(), TermType.Number, 0));
            terms.Add(new Term(UniqueId.ToString(), TermType.Number, 0));

            // Values are paired in order with the template's Params: a missing value takes the
            // parameter's default and a value beyond the last parameter is left out. Each value
            // is multiplied by its units, and the results are packed into a Params.Count by 1
            // matrix.
            ShapeTemplate template = canvas.TemplateById(TemplateId);
            if (Values.Count > 0 && template.Shape.Params.Count > 0)
            {
                int j = 0;
                // Two parameters with Values [3] give 3, units1, *, default2, units2, *, 2, 1, Mat
                // with 4 arguments, a 2 by 1 matrix.
                foreach (KeyValuePair<string, ParamValue> param in template.Shape.Params)
                {
                    terms.Add(new Term(MathMethods.LongNumber(j < Values.Count ? Values[j] : param.Value.ToDouble()), TermType.Number, 0));
                    j++;
                    terms.AddRange(param.Value.Units.ToTerms());
                    terms.Add(new Term("*", TermType.Operator, 2));
                }
                // The row count j and column count 1 follow the values, which is why Mat takes j +
                // 2 arguments.
                terms.Add(new Term(j.ToString(), TermType.Number, 0));
                terms.Add(new Term(1.ToString(), TermType.Number, 0));
                terms.Add(new Term(Functions.Mat, TermType.Function, j + 2));
            }
            else
            {
                // With no values or no parameters, a single 0 is written in the matrix's place.
                terms.Add(new Term(0.ToString(), TermType.Number, 0));
            }

            terms.Add(new Term(ParentId.ToString(), TermType.Number, 0));

            return terms;
        }
    }
}
