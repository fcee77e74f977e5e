/*
 * Implements an interactive 2-D drawing region. Shapes (Primitive objects) are kept in model units
 * and mapped to the control's pixels through Factor and CoordZero, with a strip of template
 * buttons down the right edge. Pressing a button and dragging creates a shape from that template.
 * Pressing a shape selects the smallest one under the cursor and either moves it or, on one of
 * eight handles, resizes it, while SnappingRoutine pulls edges and origin points onto nearby
 * shapes; moves and deletions carry child shapes (ParentId links) along. Mouse-up requests
 * re-evaluation when something changed, and a second unchanged click within the system
 * double-click time opens a dialog that edits position, size and template parameters in layout
 * units.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalviMex.Manager;
using TalviMex.Math;
using System.IO;
using System.Drawing;
using System.Threading;
using TalviMex.Math.Numeric;
using System.Drawing.Drawing2D;
using TalviMex.Drawing;
using System.Xml;

namespace TalviMex.Control
{
    /// <summary>
    /// Mouse state is kept in fields across OnMouseDown, OnMouseMove and OnMouseUp, so a gesture
    /// relies on these arriving in that order. OnPaint reads the same fields to draw the selection,
    /// snap guides and the hovered button.
    /// </summary>
    public class DrawingCanvas : RegionEvaluable
    {
        /// <summary>
        /// Side in pixels of each resize handle. It is also the inclusive pixel tolerance for
        /// snapping and the drag start threshold in OnMouseMove.
        /// </summary>
        private const int snapAccuracy = 4;
        /// <summary>
        /// Initial value of the layout scale set in Init, and the value handed to the properties
        /// dialog.
        /// </summary>
        public readonly float DefaultScale = 100f;
        /// <summary>
        /// Shapes the user can select, move, resize and delete. List order is drawing order, except
        /// that the selected shape is drawn last.
        /// </summary>
        public List<Primitive> Primitives { get; set; }
        /// <summary>
        /// Shapes drawn underneath Primitives. They are never hit-tested, snapped to or edited
        /// here; the copy constructor copies them.
        /// </summary>
        public List<Primitive> PredifinedPrimitives { get; set; }
        /// <summary>
        /// Selected shape, or null. It must be an element of Primitives to be drawn on top and to
        /// be removed by deletion.
        /// </summary>
        public Primitive CurrentShape { get; set; }
        /// <summary>
        /// Templates are addressed by list index: Primitive.TemplateId is an index into this list,
        /// and TemplateById falls back to a new template when the index is out of range.
        /// </summary>
        public List<ShapeTemplate> Templates { get; set; }
        /// <summary>
        /// Index of the hovered or pressed template button, or -1 for none. OnPaint resets it to -1
        /// whenever the control is not focused.
        /// </summary>
        public int CurrentTemplateId { get; set; }

        /// <summary>
        /// Key is a layout id compared with Primitive.LayoutId; a shape with LayoutId 0 shows on
        /// every layout. Value converts model units into the units shown in the scale label and the
        /// properties dialog.
        /// </summary>
        public KeyValuePair<long, TNumber> CurrentLayout { get; set; }
        /// <summary>
        /// Width and height of one template button; the button strip is one ButtonSize wide.
        /// </summary>
        public int ButtonSize { get; set; }
        public bool DrawTemplates { get; set; }
        public bool DrawScale { get; set; }
        /// <summary>
        /// Zoom set by the mouse wheel, never below 0.25. It is multiplied with PredefinedFactor to
        /// give Factor.
        /// </summary>
        public float UserFactor { get; set; }
        /// <summary>
        /// Zoom set from code and animated by StartAnimation.
        /// </summary>
        public float PredefinedFactor { get; set; }
        public Worksheet ParentWorksheet { get; set; }
        /// <summary>
        /// Model-to-pixel scale. Example: UserFactor 2 and PredefinedFactor 1.5 give 3, so a shape
        /// 10 units wide is 30 pixels wide.
        /// </summary>
        public float Factor { get { return UserFactor * PredefinedFactor; } }
        /// <summary>
        /// Stored pre-multiplied by Factor; every user divides it by Factor again. CoordZero /
        /// Factor is therefore the pixel position of model (0,0): the centre of the drawing area
        /// (button strip excluded), moved left by CoordShift.X and down by CoordShift.Y. Example:
        /// Size 200x150, ButtonSize 30, templates shown, no shift, Factor 2 give X = (170/2)*2 =
        /// 170 and Y = (150/2)*2 = 150, so the origin sits at pixel (85, 75). The halving is
        /// integer division.
        /// </summary>
        public PointF CoordZero
        {
            get
            {
                return new PointF(((Size.Width - (DrawTemplates ? ButtonSize : 0)) / 2 - CoordShift.X) * Factor,
                    ((Size.Height) / 2 + CoordShift.Y) * Factor);
            }
        }

        /// <summary>
        /// Pan offset in pixels. Positive X moves the model origin left on screen; positive Y moves
        /// it down.
        /// </summary>
        public PointF CoordShift { get; set; }
        
        /// <summary>
        /// Used as is in several ways. It is compared with Primitive.ParentId when picking shapes
        /// and when parenting new ones. When positive it is looked up as a shape UniqueId, and when
        /// negative it is negated and compared with template Parent values. With 0,
        /// IsButtonInvisible applies no filter.
        /// </summary>
        public long SelectedShapeTypeId { get; set; }

        /// <summary>
        /// True between OnMouseDown and OnMouseUp. Snap guides are drawn only while it is set, and
        /// the hovered button's name label only while it is clear.
        /// </summary>
        private bool isMouseDown;
        /// <summary>
        /// Set once a press on an existing shape has dragged past the threshold. OnMouseUp does not
        /// clear it, so IsShapeMoved reports the last gesture until the next press.
        /// </summary>
        private bool isMoveStarted;
        /// <summary>
        /// True when the current press began on the template strip, so that OnMouseMove creates a
        /// new shape instead of doing nothing.
        /// </summary>
        private bool isButtonClicked;
        /// <summary>
        /// Whether the current gesture altered the selection or geometry. It triggers
        /// RequestForEvaluation and suppresses the properties dialog in OnMouseUp.
        /// </summary>
        private bool isChanged;
        /// <summary>
        /// Pixel point whose meaning depends on the gesture. For a template press it is the click
        /// point (the new shape's centre), for a shape press the shape's top-left, and during a
        /// resize the fixed anchor corner.
        /// </summary>
        private Point startPoint;
        /// <summary>
        /// Offset from the cursor to the selected shape's scaled position, which keeps the grabbed
        /// point under the cursor while moving.
        /// </summary>
        private Size movingDelta;

        /// <summary>
        /// Which handle is being dragged; None means the whole shape moves.
        /// </summary>
        private SizeType sizeType;

        /// <summary>
        /// Both pens are created once in Init and reused by every paint.
        /// </summary>
        private Pen rectPen;
        private Pen snapPen;

        /// <summary>
        /// Last snap found on each axis by SnappingRoutine, drawn as a green dashed guide while the
        /// mouse is down and cleared on every move and on mouse-up. snapVertical aligns x
        /// positions; snapHorizontal aligns y positions.
        /// </summary>
        private SnapInfo snapVertical;
        private SnapInfo snapHorizontal;

        /// <summary>
        /// Runs for one double-click interval after each mouse-up. While it is enabled, a further
        /// unchanged click counts as a double click.
        /// </summary>
        private System.Windows.Forms.Timer dblclick = new System.Windows.Forms.Timer { Interval = SystemInformation.DoubleClickTime };

        /// <summary>
        /// Size is set last; Init has already created the lists and pens.
        /// </summary>
        public DrawingCanvas() : base()
        {
            Init();
            UserFactor = 1;
            PredefinedFactor = 1;
            DrawTemplates = true;
            DrawScale = true;
            this.Size = new Size(200, 150);
        }

        /// <summary>
        /// Copies the view settings and gives the new canvas its own Primitive copies of both shape
        /// lists. Templates, CurrentLayout, CoordShift and the mouse state take the values Init
        /// sets, not those of value.
        /// </summary>
        public DrawingCanvas(DrawingCanvas value) : base(value)
        {
            // Init must run first because it replaces both lists with empty ones before the copies
            // are added.
            Init();
            UserFactor = value.UserFactor;
            PredefinedFactor = value.PredefinedFactor;
            DrawTemplates = value.DrawTemplates;
            DrawScale = value.DrawScale;
            this.Size = value.Size;
            foreach (Primitive primitive in value.Primitives)
                Primitives.Add(new Primitive(primitive));
            foreach (Primitive primitive in value.PredifinedPrimitives)
                PredifinedPrimitives.Add(new Primitive(primitive));
        }

        /// <summary>
        /// Resets all view and gesture state. Both constructors call it right after the base
        /// constructor.
        /// </summary>
        private void Init()
        {
            // The double-click window closes when the timer ticks.
            dblclick.Tick += delegate { dblclick.Enabled = false; };
            // Layout key 0 with scale DefaultScale.
            CurrentLayout = new KeyValuePair<long, TNumber>(0, DefaultScale);
            ButtonSize = 30;
            Templates = new List<ShapeTemplate>();
            CurrentTemplateId = -1;
            sizeType = SizeType.None;
            isMouseDown = false;
            isMoveStarted = false;
            isChanged = false;
            startPoint = Point.Empty;
            movingDelta = Size.Empty;
            Primitives = new List<Primitive>();
            PredifinedPrimitives = new List<Primitive>();
            rectPen = new Pen(Color.Black);
            rectPen.DashStyle = DashStyle.Dot;
            snapPen = new Pen(Color.Green);
            snapPen.DashStyle = DashStyle.Dash;
            CoordShift = new PointF(0, 0);
        }
        
        /// <summary>
        /// Moves PredefinedFactor and CoordShift towards the targets in equal eighths, repainting
        /// and sleeping 10 ms after each of seven intermediate steps. It then assigns the exact
        /// targets, so rounding in the steps leaves no residue. Example: going from factor 1 to 2
        /// with no offset change gives dFactor 0.125; the loop reaches 1.875 and the final line
        /// sets 2. When nothing changes the loop is skipped. The sleeps block the calling thread.
        /// </summary>
        public void StartAnimation(float factor, float offsetX, float offsetY)
        {
            int steps = 8;
            float dFactor = (factor - PredefinedFactor) / steps;
            float dOffsetX = (offsetX - CoordShift.X) / steps;
            float dOffsetY = (offsetY - CoordShift.Y) / steps;
            if (dFactor != 0 || dOffsetX != 0 || dOffsetY != 0)
            {
                for (int i = 1; i < steps; i++)
                {
                    PredefinedFactor += dFactor;
                    CoordShift = new PointF(CoordShift.X + dOffsetX, CoordShift.Y + dOffsetY);
                    this.Invalidate();
                    Thread.Sleep(10);
                }
            }
            PredefinedFactor = factor;
            CoordShift = new PointF(offsetX, offsetY);
        }

        public bool IsShapeMoved()
        {
            return isMoveStarted;
        }

        /// <summary>
        /// Treats templateId as a list index. Any value outside 0..Count-1, including -1, yields a
        /// newly constructed ShapeTemplate rather than null, so callers dereference Shape without a
        /// check.
        /// </summary>
        public ShapeTemplate TemplateById(int templateId)
        {
            if (templateId >= 0 && templateId < Templates.Count)
                return Templates[templateId];
            return new ShapeTemplate();
        }

        /// <summary>
        /// Linear search by UniqueId that returns the first match, or null when there is none.
        /// </summary>
        public Primitive GetShapeById(long shapeId)
        {
            for (int i = 0; i < Primitives.Count; i++)
                if (Primitives[i].UniqueId == shapeId)
                    return Primitives[i];
            return null;
        }

        /// <summary>
        /// Returns 0 when no shape has that id. IsButtonInvisible adds 1 to the result before
        /// comparing it with a template's Parent.
        /// </summary>
        public long GetTemplateIdByShapeId(long shapeId)
        {
            Primitive primitive = GetShapeById(shapeId);
            if (primitive != null)
                return primitive.TemplateId;
            return 0;
        }

        /// <summary>
        /// Returns the shape's origin point in model units, with Y negated so that it grows upward.
        /// The point is the top-left plus CoordOrigin, scaled from the template's DefaultSize to
        /// the shape's actual size. Example: Bounds (10, -40, 20, 30), DefaultSize 10x10 and
        /// CoordOrigin (5, 5) give X = 10 + 20*5/10 = 20 and Y = -(-40 + 30*5/10) = 25.
        /// </summary>
        public PointF GetRelativeCoords(Primitive primitive)
        {
            ShapeTemplate template = TemplateById(primitive.TemplateId);
            RectangleF rect = primitive.Bounds;
            return new PointF(
                rect.X + primitive.Bounds.Width * template.Shape.CoordOrigin.X / template.Shape.DefaultSize.Width,
                -(primitive.Bounds.Y + primitive.Bounds.Height * template.Shape.CoordOrigin.Y / 
                    template.Shape.DefaultSize.Height));
        }

        /// <summary>
        /// Inverse of GetRelativeCoords: turns an origin point (Y up) and a size into model Bounds.
        /// With the example there, (20, 25, 20, 30) gives X = 20 - 20*5/10 = 10 and Y = -25 -
        /// 30*5/10 = -40.
        /// </summary>
        public RectangleF GetAbsoluteCoords(int templateId, float x, float y, float width, float height)
        {
            ShapeTemplate template = TemplateById(templateId);
            return new RectangleF(
                x - width * template.Shape.CoordOrigin.X / template.Shape.DefaultSize.Width,
                -y - height * template.Shape.CoordOrigin.Y / template.Shape.DefaultSize.Height, width, height);
        }

        /// <summary>
        /// Maps model Bounds to control pixels by scaling by Factor and shifting to the origin
        /// pixel CoordZero / Factor. Example: with Factor 2 and origin pixel (85, 75), model (10,
        /// 5, 20, 10) becomes (105, 85, 40, 20). The result carries no clip offset; painting adds
        /// one, while hit tests use it as is.
        /// </summary>
        private RectangleF CalculateBounds(RectangleF rect)
        {
            return new RectangleF(rect.X * Factor + CoordZero.X / Factor, rect.Y * Factor + CoordZero.Y / Factor, 
                rect.Width * Factor, rect.Height * Factor);
        }

        /// <summary>
        /// DELETE or backspace removes the selected shape and selects its parent; the arrow
        /// commands nudge the selected shape by 10 model units. Every command, handled or not, is
        /// then passed to the base class.
        /// </summary>
        public override void OnCommandSend(string value)
        {
            if (value == "DELETE" || value == "\b")
            {
                if (CurrentShape != null)
                {
                    isMoveStarted = false;
                    // Walks backwards so that RemoveAt does not shift indices still to be visited.
                    // Only shapes whose ParentId equals the selected shape's UniqueId are removed
                    // here.
                    for (int i = Primitives.Count - 1; i >= 0; i--)
                        if (Primitives[i].ParentId == CurrentShape.UniqueId)
                            Primitives.RemoveAt(i);
                    // ParentId is read before removal so that selection can pass to the parent.
                    // GetShapeById gives null when there is no parent.
                    long parentId = CurrentShape.ParentId;
                    Primitives.Remove(CurrentShape);
                    CurrentShape = GetShapeById(parentId);
                    RequestForEvaluation();
                }
            }
            else if (CurrentShape != null)
            {
                if (value == "LEFT")
                {
                    // RectangleF is a struct, so the bounds are copied, offset and assigned back.
                    // Calling Offset on the property value directly would change only a temporary
                    // copy.
                    RectangleF rect = CurrentShape.Bounds;
                    rect.Offset(-10, 0);
                    CurrentShape.Bounds = rect;
                }
                else if (value == "RIGHT")
                {
                    RectangleF rect = CurrentShape.Bounds;
                    rect.Offset(10, 0);
                    CurrentShape.Bounds = rect;
                }
                else if (value == "TOP")
                {
                    RectangleF rect = CurrentShape.Bounds;
                    // TOP lowers Y, which moves the shape up on screen because pixel Y grows with
                    // model Y.
                    rect.Offset(0, -10);
                    CurrentShape.Bounds = rect;
                }
                else if (value == "BOTTOM")
                {
                    CurrentShape.Bounds = new RectangleF(CurrentShape.Bounds.Location + new SizeF(0, 10), CurrentShape.Bounds.Size);
                }
            }
            base.OnCommandSend(value);
        }

        /// <summary>
        /// Hit-tests the same eight handle squares that DrawPrimitive fills. They lie inside the
        /// shape's pixel rectangle at its corners and edge midpoints, and opposite handles share a
        /// cursor kind. Handles are tested before the body, so a point in a corner gets a resize
        /// cursor rather than Hand. Outside the selected shape the base class decides.
        /// </summary>
        public override CursorType GetCursorType(MouseEventArgs e)
        {
            if (CurrentShape != null)
            {
                RectangleF primitiveRect = CalculateBounds(CurrentShape.Bounds);
                if (new RectangleF(primitiveRect.X, primitiveRect.Y, snapAccuracy, snapAccuracy).Contains(e.Location))
                    return CursorType.LWarrow;
                else if (new RectangleF(primitiveRect.X + (primitiveRect.Width - snapAccuracy) / 2, primitiveRect.Y,
                    snapAccuracy, snapAccuracy).Contains(e.Location))
                    return CursorType.Warrow;
                else if (new RectangleF(primitiveRect.Right - snapAccuracy, primitiveRect.Y, snapAccuracy,
                    snapAccuracy).Contains(e.Location))
                    return CursorType.RWarrow;
                else if (new RectangleF(primitiveRect.X, primitiveRect.Y + (primitiveRect.Height - snapAccuracy) / 2,
                    snapAccuracy, snapAccuracy).Contains(e.Location))
                    return CursorType.SWarrow;
                else if (new RectangleF(primitiveRect.Right - snapAccuracy, primitiveRect.Y + (primitiveRect.Height 
                    - snapAccuracy) / 2, snapAccuracy, snapAccuracy).Contains(e.Location))
                    return CursorType.SWarrow;
                else if (new RectangleF(primitiveRect.X, primitiveRect.Bottom - snapAccuracy, snapAccuracy,
                    snapAccuracy).Contains(e.Location))
                    return CursorType.RWarrow;
                else if (new RectangleF(primitiveRect.X + (primitiveRect.Width - snapAccuracy) / 2, 
                    primitiveRect.Bottom - snapAccuracy, snapAccuracy, snapAccuracy).Contains(e.Location))
                    return CursorType.Warrow;
                else if (new RectangleF(primitiveRect.Right - snapAccuracy, primitiveRect.Bottom - snapAccuracy, 
                    snapAccuracy, snapAccuracy).Contains(e.Location))
                    return CursorType.LWarrow;
                else if (primitiveRect.Contains(e.Location))
                    return CursorType.Hand;
            }
            return base.GetCursorType(e);
        }

        /// <summary>
        /// Draws every shape except topPrimitive in list order, then topPrimitive last so that it
        /// appears above shapes it overlaps. topPrimitive is drawn only if it belongs to this list.
        /// </summary>
        private void DrawPrimitives(PaintEventArgs e, List<Primitive> primitives, Primitive topPrimitive)
        {
            Rectangle clip = e.ClipRectangle;
            for (int i = 0; i < primitives.Count; i++)
                if (!ReferenceEquals(primitives[i], topPrimitive))
                    DrawPrimitive(e.Graphics, primitives[i], clip);
            if (topPrimitive != null && primitives.Contains(topPrimitive))
                DrawPrimitive(e.Graphics, topPrimitive, clip);
        }

        /// <summary>
        /// Skips hidden shapes and shapes on another layout. The pixel rectangle is offset by the
        /// clip origin, because all drawing here is placed relative to the clip rectangle.
        /// </summary>
        private void DrawPrimitive(Graphics g, Primitive primitive, Rectangle clip)
        {
            if (!primitive.Visible || primitive.LayoutId != 0 && primitive.LayoutId != CurrentLayout.Key)
                return;
            RectangleF graphicsRect = CalculateBounds(primitive.Bounds);
            graphicsRect.Offset(clip.X, clip.Y);
            ShapeTemplate shape = TemplateById(primitive.TemplateId);
            shape.Shape.Draw(primitive, g, graphicsRect, false);

            // Only the selected shape gets snap guides, an outline and handles.
            if (ReferenceEquals(CurrentShape, primitive))
            {
                if (isMouseDown && this.Focused)
                {
                    //Draw snaps
                    if(snapVertical != null)
                        if(ReferenceEquals(snapVertical.From, primitive) || ReferenceEquals(snapVertical.To, primitive))
                        {
                            // The guide spans from the higher top to the lower bottom of the two
                            // aligned shapes. Its x is the selected shape's left edge, moved to
                            // its origin for a centre snap or to its right edge for an end snap.
                            float x = primitive.Bounds.Left;
                            float y = System.Math.Min(snapVertical.From.Bounds.Top, snapVertical.To.Bounds.Top);
                            float bottom = System.Math.Max(snapVertical.From.Bounds.Bottom, snapVertical.To.Bounds.Bottom);
                            switch (snapVertical.Type)
                            {
                                case SnapType.Center:
                                    x += primitive.Bounds.Width * shape.Shape.CoordOrigin.X / 
                                        shape.Shape.DefaultSize.Width;
                                    break;
                                case SnapType.End:
                                    x += primitive.Bounds.Width;
                                    break;
                            }
                            // A zero-width model rectangle is passed through CalculateBounds so
                            // the guide gets the same scaling and origin as the shapes.
                            RectangleF coords = CalculateBounds(new RectangleF(x, y, 0, bottom - y));
                            coords.Offset(clip.X, clip.Y);
                            g.DrawLine(snapPen, coords.X, coords.Y, coords.X, coords.Bottom);
                        }
                    if (snapHorizontal != null)
                        if (ReferenceEquals(snapHorizontal.From, primitive) || ReferenceEquals(snapHorizontal.To, 
                            primitive))
                        {
                            // Horizontal counterpart of the guide above. It spans from the
                            // leftmost left edge to the rightmost right edge, at the selected
                            // shape's top edge, origin or bottom edge.
                            float y = primitive.Bounds.Top;
                            float x = System.Math.Min(snapHorizontal.From.Bounds.Left, snapHorizontal.To.Bounds.Left);
                            float right = System.Math.Max(snapHorizontal.From.Bounds.Right, snapHorizontal.To.Bounds.Right);
                            switch (snapHorizontal.Type)
                            {
                                case SnapType.Center:
                                    y += primitive.Bounds.Height * shape.Shape.CoordOrigin.Y / 
                                        shape.Shape.DefaultSize.Height;
                                    break;
                                case SnapType.End:
                                    y += primitive.Bounds.Height;
                                    break;
                            }
                            RectangleF coords = CalculateBounds(new RectangleF(x, y, right - x, 0));
                            coords.Offset(clip.X, clip.Y);
                            g.DrawLine(snapPen, coords.X, coords.Y, coords.Right, coords.Y);
                        }
                }

                //Draw outline
                g.DrawRectangle(rectPen, (int)graphicsRect.X - 1, (int)graphicsRect.Y - 1, (int)graphicsRect.Width + 2, 
                    (int)graphicsRect.Height + 2);

                // Handles are drawn only while focused, but GetCursorType and OnMouseDown test
                // them regardless of focus.
                if (this.Focused)
                {
                    //Draw control points
                    g.FillRectangle(Brushes.Black, graphicsRect.X, graphicsRect.Y, snapAccuracy, snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.X + (graphicsRect.Width - snapAccuracy) / 2, 
                        graphicsRect.Y, snapAccuracy, snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.Right - snapAccuracy, graphicsRect.Y, snapAccuracy, 
                        snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.X, graphicsRect.Y + 
                        (graphicsRect.Height - snapAccuracy) / 2, snapAccuracy, snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.Right - snapAccuracy, 
                        graphicsRect.Y + (graphicsRect.Height - snapAccuracy) / 2, snapAccuracy, snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.X, graphicsRect.Bottom - snapAccuracy, snapAccuracy, 
                        snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.X + (graphicsRect.Width - snapAccuracy) / 2, 
                        graphicsRect.Bottom - snapAccuracy, snapAccuracy, snapAccuracy);
                    g.FillRectangle(Brushes.Black, graphicsRect.Right - snapAccuracy, graphicsRect.Bottom - snapAccuracy,
                        snapAccuracy, snapAccuracy);
                }
            }
        }

        /// <summary>
        /// A template button is hidden when its shape is not visible. Templates with Parent 0 show
        /// whenever visible; others need a matching selection. If SelectedShapeTypeId is negative,
        /// Parent must equal its negation; if positive, Parent must equal that shape's TemplateId
        /// plus 1. With SelectedShapeTypeId 0, every visible template shows. Example:
        /// SelectedShapeTypeId 7, naming a shape with TemplateId 2, shows the templates whose
        /// Parent is 3.
        /// </summary>
        private bool IsButtonInvisible(int j)
        {
            return !Templates[j].Shape.Visible || Templates[j].Shape.Parent != 0 && (SelectedShapeTypeId < 0 && 
                Templates[j].Shape.Parent != -SelectedShapeTypeId || 
                SelectedShapeTypeId > 0 && Templates[j].Shape.Parent != GetTemplateIdByShapeId(SelectedShapeTypeId) + 1);
        }

        /// <summary>
        /// Paints in layers: white background, predefined shapes, user shapes with the selection on
        /// top, the scale bar, then the template strip.
        /// </summary>
        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle clip = e.ClipRectangle;
            e.Graphics.Clear(Color.White);
            DrawPrimitives(e, PredifinedPrimitives, null);
            DrawPrimitives(e, Primitives, CurrentShape);
            if (DrawScale)
            {
                int pad = 7;
                Rectangle mainRect = new Rectangle(0, 0, Size.Width - (DrawTemplates ? ButtonSize : 0), Size.Height);
                mainRect.Offset(clip.X, clip.Y);
                e.Graphics.DrawLine(Pens.Black, mainRect.Right - 100 - pad, mainRect.Bottom - pad, mainRect.Right - 
                    pad, mainRect.Bottom - pad);
                e.Graphics.DrawLine(Pens.Black, mainRect.Right - 100 - pad, mainRect.Bottom - pad - 5, mainRect.Right - 
                    100 - pad, mainRect.Bottom - pad);
                e.Graphics.DrawLine(Pens.Black, mainRect.Right - pad, mainRect.Bottom - pad - 5, mainRect.Right - pad, 
                    mainRect.Bottom - pad);

                Font f = new Font(Font.FontFamily, 8f, FontStyle.Regular);
                // The label is CurrentLayout.Value / Factor, so it shrinks as the zoom grows; for
                // example, value 100 at Factor 2 gives 50. Quote marks are removed, asterisks
                // become spaces and braces become parentheses before drawing.
                string text = (CurrentLayout.Value / Factor).obj.ToString(2, 15,
                    FractionsType.Decimal, false).Replace("'", "").Replace("*", " ").Replace("{", "(").Replace("}", ")");
                Size maxSize = e.Graphics.MeasureString(text, f).ToSize();
                // Centres the text over the bar, since 50 is half the 100-pixel length, and places
                // it just above the line.
                e.Graphics.DrawString(text, f, Brushes.Black,
                    (int)(mainRect.Right - pad - 50 - maxSize.Width / 2), (int)(mainRect.Bottom - pad - 1 - maxSize.Height));
                f.Dispose();
            }

            if (DrawTemplates)
            {
                //Draw buttons panel
                Rectangle buttonsRect = new Rectangle(Size.Width - ButtonSize, 0, ButtonSize,
                    Size.Height);
                buttonsRect.Offset(clip.X, clip.Y);
                using (SolidBrush panel = new SolidBrush(Color.FromArgb(240, 240, 240)))
                    e.Graphics.FillRectangle(panel, buttonsRect);
                // top advances only for shown buttons, so visible buttons pack from the top with
                // no gaps. OnMouseDown and OnMouseMove count visible buttons the same way to map a
                // pixel row back to a template index.
                int top = 0;
                for (int j = 0; j < Templates.Count; j++)
                    if (!IsButtonInvisible(j))
                    {
                        Rectangle buttonRect = new Rectangle(Size.Width - ButtonSize, top, ButtonSize, ButtonSize);
                        buttonRect.Offset(clip.X, clip.Y);
                        // An unfocused control drops any hovered button, so no highlight or name
                        // label is drawn.
                        if (!Focused)
                            CurrentTemplateId = -1;
                        using (SolidBrush button = new SolidBrush(j == CurrentTemplateId ? Color.FromArgb(220, 240, 220) : Color.FromArgb(225, 225, 225)))
                            e.Graphics.FillRectangle(button, buttonRect);
                        // The name label is drawn to the left of the hovered button, and only
                        // while no mouse button is held.
                        if (j == CurrentTemplateId && !isMouseDown)
                        {
                            SizeF requiredRect = e.Graphics.MeasureString(Templates[j].Shape.Name, Font);
                            Rectangle textRectangle = new Rectangle(buttonRect.Left - (int)requiredRect.Width - 7,
                                buttonRect.Top + (buttonRect.Height - (int)requiredRect.Height) / 2 - 2, (int)requiredRect.Width + 7,
                                (int)requiredRect.Height + 4);
                            using (GraphicsPath path = RoundedRectangle.Create(textRectangle, 8,
                                RoundedRectangle.RectangleCorners.TopLeft | RoundedRectangle.RectangleCorners.BottomLeft))
                            {
                                e.Graphics.FillPath(SystemBrushes.Info, path);
                                e.Graphics.DrawPath(Pens.Black, path);
                            }

                            e.Graphics.DrawString(Templates[j].Shape.Name, Font, Brushes.Black,
                                buttonRect.Left - (int)requiredRect.Width - 2, 
                                buttonRect.Top + (buttonRect.Height - (int)requiredRect.Height) / 2);
                        }
                        // Thumbnail area: the button shrunk by 4 pixels on each side and raised by
                        // 1, then narrowed on one axis to keep the template's width/height ratio.
                        // Example: ButtonSize 30 gives 22x22; DefaultSize 40x20 (ratio 2) inflates
                        // the height by (int)((11 - 22)/2) = -5, leaving 22x12.
                        Rectangle mRect = buttonRect;
                        mRect.Inflate(-4, -4);
                        mRect.Offset(0, -1);
                        double profileRatio = (double)Templates[j].Shape.DefaultSize.Width / 
                            Templates[j].Shape.DefaultSize.Height;
                        if (profileRatio > 1)
                            mRect.Inflate(0, (int)((mRect.Height / profileRatio - mRect.Height) / 2));
                        else if (profileRatio < 1)
                            mRect.Inflate((int)((mRect.Width * profileRatio - mRect.Width) / 2), 0);
                        // The template's Thumbnail primitive is drawn with the last argument true,
                        // whereas shapes on the canvas pass false.
                        Templates[j].Shape.Draw(Templates[j].Shape.Thumbnail, e.Graphics, mRect, true);
                        e.Graphics.DrawLine(Pens.Black, buttonRect.Left, buttonRect.Bottom - 1, buttonRect.Right, 
                            buttonRect.Bottom - 1);

                        top += ButtonSize;
                    }
                e.Graphics.DrawLine(Pens.Black, buttonsRect.Left, buttonsRect.Top, buttonsRect.Left, buttonsRect.Bottom);
            }
        }

        /// <summary>
        /// Zooms by 0.25 per whole third of wheelDelta. The division is integer, so wheelDelta 7
        /// adds 0.5 and 2 adds nothing. UserFactor is clamped to at least 0.25, and returning true
        /// reports the wheel as handled.
        /// </summary>
        public override bool OnMouseWheel(MouseEventArgs e, int wheelDelta)
        {
            float factorStep = 0.25f;
            UserFactor += wheelDelta / 3 * factorStep;
            if (UserFactor < factorStep)
                UserFactor = factorStep;
            Invalidate();
            return true;
        }

        /// <summary>
        /// Starts a gesture, and is ignored while the parent worksheet is evaluating. A press on
        /// the template strip remembers the button and clears the selection. A press anywhere else
        /// selects the smallest eligible shape under the cursor and chooses between a handle resize
        /// and a move.
        /// </summary>
        public override void OnMouseDown(MouseEventArgs e)
        {
            if (ParentWorksheet != null && ParentWorksheet.IsInEvalution)
                return;
            isChanged = false;
            Primitive oldShape = CurrentShape;
            // Mouse coordinates are control-relative, so no clip offset is applied here, unlike in
            // OnPaint.
            Rectangle buttonsRect = new Rectangle(Size.Width - ButtonSize, 0, ButtonSize, Size.Height);
            if (DrawTemplates && buttonsRect.Contains(e.Location))
            {
                CurrentTemplateId = -1;
                // Maps a pixel row to the n-th visible button. Example: ButtonSize 30 and e.Y 65
                // give row 2, i.e. the third template for which IsButtonInvisible is false. Below
                // the last button, CurrentTemplateId stays -1.
                int expectedTemplateId = e.Y / ButtonSize;
                for (int j = 0, l = 0; j < Templates.Count; j++)
                    if (!IsButtonInvisible(j))
                    {
                        if (l == expectedTemplateId)
                        {
                            CurrentTemplateId = j;
                            break;
                        }
                        l++;
                    }
                CurrentShape = null;
                isButtonClicked = true;
                // For a template press, startPoint is the click point and later becomes the new
                // shape's centre.
                startPoint = e.Location;
            }
            else
            {
                isButtonClicked = false;
                CurrentShape = null;
                // Eligible shapes are visible, on the current layout (or LayoutId 0), and either
                // top-level or children of SelectedShapeTypeId. Among several under the cursor,
                // one with a strictly larger pixel area is skipped. The smallest therefore wins,
                // and a later shape of equal area replaces an earlier one.
                foreach (Primitive primitive in Primitives)
                    if (primitive.Visible && (primitive.LayoutId == 0 || primitive.LayoutId == CurrentLayout.Key) && 
                        (primitive.ParentId == 0 || primitive.ParentId == SelectedShapeTypeId))
                    {
                        RectangleF graphicsRect = CalculateBounds(primitive.Bounds);
                        if (graphicsRect.Contains(e.Location))
                        {
                            if (CurrentShape != null)
                            {
                                RectangleF currentShapeRect = CalculateBounds(CurrentShape.Bounds);
                                if (graphicsRect.Width * graphicsRect.Height > currentShapeRect.Width * 
                                    currentShapeRect.Height)
                                    continue;//Select smallest shape
                            }
                            // startPoint becomes the shape's pixel top-left, truncated to int.
                            startPoint = new Point((int)graphicsRect.Location.X, (int)graphicsRect.Location.Y);
                            CurrentShape = primitive;
                            // Handles are tested in the same order as in GetCursorType, so the
                            // cursor shown matches the action chosen.
                            if (new RectangleF(graphicsRect.X, graphicsRect.Y, snapAccuracy, snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.TopLeft;
                            else if (new RectangleF(graphicsRect.X + (graphicsRect.Width - snapAccuracy) / 2, graphicsRect.Y, snapAccuracy, 
                                snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.Top;
                            else if (new RectangleF(graphicsRect.Right - snapAccuracy, graphicsRect.Y, snapAccuracy, 
                                snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.TopRight;
                            else if (new RectangleF(graphicsRect.X, graphicsRect.Y + (graphicsRect.Height - snapAccuracy) / 2, 
                                snapAccuracy, snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.Left;
                            else if (new RectangleF(graphicsRect.Right - snapAccuracy, 
                                graphicsRect.Y + (graphicsRect.Height - snapAccuracy) / 2, snapAccuracy, 
                                snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.Right;
                            else if (new RectangleF(graphicsRect.X, graphicsRect.Bottom - snapAccuracy, snapAccuracy, 
                                snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.BottomLeft;
                            else if (new RectangleF(graphicsRect.X + (graphicsRect.Width - snapAccuracy) / 2, 
                                graphicsRect.Bottom - snapAccuracy, snapAccuracy, snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.Bottom;
                            else if (new RectangleF(graphicsRect.Right - snapAccuracy, graphicsRect.Bottom - snapAccuracy, 
                                snapAccuracy, snapAccuracy).Contains(e.Location))
                                sizeType = SizeType.BottomRight;
                            else
                            {
                                // graphicsRect.X + CoordZero.X - CoordZero.X / Factor equals model
                                // X * Factor + CoordZero.X, so movingDelta is the cursor's offset
                                // from that point. OnMouseMove subtracts it again, which keeps the
                                // grabbed point under the cursor.
                                movingDelta = new Size(e.X - (int)(graphicsRect.X + CoordZero.X - CoordZero.X / Factor), 
                                    e.Y - (int)(graphicsRect.Y + CoordZero.Y - CoordZero.Y / Factor));
                                sizeType = SizeType.None;
                            }                            
                        }
                    }
            }

            isMouseDown = true;
            // The gesture counts as a change when the selection changed, or when a shape is
            // selected and the previous gesture had moved, since isMoveStarted is still set from
            // it. && binds tighter than ||.
            if (!ReferenceEquals(CurrentShape, oldShape) || CurrentShape != null && isMoveStarted)
                isChanged = true;
            // Reset after the check above so the new gesture starts unmoved.
            isMoveStarted = false;
            Invalidate();
            base.OnMouseDown(e);
        }

        /// <summary>
        /// While the button is held this creates, moves or resizes CurrentShape; otherwise it only
        /// tracks which template button is hovered.
        /// </summary>
        public override void OnMouseMove(MouseEventArgs e)
        {
            if (isMouseDown)
            {
                if (CurrentShape == null)
                {
                    // With no shape and no valid template there is nothing to drag.
                    if (CurrentTemplateId < 0 || CurrentTemplateId >= Templates.Count)
                    {
                        base.OnMouseMove(e);
                        return;
                    }
                    // On the first move after a template press, the new shape is added to
                    // Primitives and becomes the selection, so later moves take the existing-shape
                    // path.
                    if (isButtonClicked)
                    {
                        ShapeTemplate template = TemplateById(CurrentTemplateId);
                        // Built from startPoint minus half the template's DefaultSize; the drag
                        // below replaces these values at once.
                        Primitive primitive = new Primitive(startPoint.X - template.Shape.DefaultSize.Width / 2, 
                            startPoint.Y - template.Shape.DefaultSize.Height / 2, template.Shape.DefaultSize.Width, 
                            template.Shape.DefaultSize.Height);
                        primitive.TemplateId = CurrentTemplateId;
                        // A new shape goes on the current layout and, when SelectedShapeTypeId is
                        // positive, becomes its child.
                        primitive.LayoutId = CurrentLayout.Key;
                        if (SelectedShapeTypeId > 0)
                            primitive.ParentId = SelectedShapeTypeId;
                        // Values are filled in Params enumeration order. ShowPropertiesDialog
                        // relies on that order to pair Values with parameter names.
                        foreach (KeyValuePair<string, ParamValue> param in template.Shape.Params)
                            primitive.Values.Add(param.Value.ToDouble());
                        primitive.Figures = template.Shape.Thumbnail.Figures;
                        Primitives.Add(primitive);
                        CurrentShape = Primitives[Primitives.Count - 1];
                        sizeType = SizeType.None;
                        // Chosen so the move below centres the shape on the cursor. e.X -
                        // movingDelta.Width - CoordZero.X works out to the cursor minus half the
                        // scaled width, measured from the model origin.
                        movingDelta = new Size((int)(template.Shape.DefaultSize.Width * Factor / 2 - 
                            (CoordZero.X - CoordZero.X / Factor)), (int)(template.Shape.DefaultSize.Height * Factor / 2 - 
                            (CoordZero.Y - CoordZero.Y / Factor)));
                    }
                    else
                        return;
                }
                else
                {
                    // Drag threshold. For a body grab, startPoint and movingDelta cancel the
                    // shape's own position, so the expression reduces to the cursor's displacement
                    // since the press. The move starts only once the cursor has travelled 4 pixels
                    // or more on either axis.
                    if (!isMoveStarted &&
                        System.Math.Abs(startPoint.X - (e.X - movingDelta.Width) + (CoordZero.X - CoordZero.X / Factor)) < snapAccuracy && 
                        System.Math.Abs(startPoint.Y - (e.Y - movingDelta.Height) + (CoordZero.Y - CoordZero.Y / Factor)) < snapAccuracy)
                        return;
                    // Once started, the move stays started even if the cursor comes back.
                    isMoveStarted = true;
                }
                // SnappingRoutine rebuilds the guides on every move, so a snap that no longer
                // applies disappears.
                snapVertical = null;
                snapHorizontal = null;
                RectangleF graphicsRect = CalculateBounds(CurrentShape.Bounds);
                if (sizeType != SizeType.None)
                {
                    // For handles on the left or top, the anchor startPoint moves to the opposite
                    // edge and the handle is renamed to its right/bottom mirror below. All later
                    // moves of this gesture then treat the anchor as the fixed corner and the
                    // cursor as the moving one. Because sizeType changes, this flip happens only
                    // on the first move.
                    if (sizeType == SizeType.TopLeft || sizeType == SizeType.Left || sizeType == SizeType.BottomLeft)
                    {
                        startPoint.Offset((int)graphicsRect.Width, 0);
                        graphicsRect.Offset(graphicsRect.Width, 0);
                    }
                    if (sizeType == SizeType.TopLeft || sizeType == SizeType.Top || sizeType == SizeType.TopRight)
                    {
                        startPoint.Offset(0, (int)graphicsRect.Height);
                        graphicsRect.Offset(0, graphicsRect.Height);
                    }
                    switch(sizeType)
                    {
                        case SizeType.TopLeft: sizeType = SizeType.BottomRight; break;
                        case SizeType.Left: sizeType = SizeType.Right; break;
                        case SizeType.BottomLeft: sizeType = SizeType.BottomRight; break;
                        case SizeType.Top: sizeType = SizeType.Bottom; break;
                        case SizeType.TopRight: sizeType = SizeType.BottomRight; break;
                    }
                    // x and y start at the anchor. Width and height default to the current pixel
                    // size, so a Bottom handle keeps the width and a Right handle keeps the
                    // height.
                    float x = startPoint.X, y = startPoint.Y, width = graphicsRect.Width, height = graphicsRect.Height;
                    if (sizeType != SizeType.Bottom)
                        if (e.X > x)
                            width = e.X - x;
                        else
                        {
                            // When the cursor is left of or on the anchor, the rectangle extends
                            // leftwards from the cursor. Example: anchor x 100 and cursor 80 give
                            // x 79 and width 21.
                            width = x - e.X + 1;
                            x = e.X - 1;
                        }
                    if (sizeType != SizeType.Right)
                        if (e.Y > y)
                            height = e.Y - y;
                        else
                        {
                            height = y - e.Y + 1;
                            y = e.Y - 1;
                        }
                    isChanged = true;
                    // Provisional assignment in which only width and height matter.
                    // SnappingRoutine reads CurrentShape.Bounds for the size and then returns the
                    // position itself.
                    CurrentShape.Bounds = new RectangleF(x / Factor, y / Factor, width / Factor, height / Factor);
                    // After the flip, sizeType is Right, Bottom or BottomRight. End means the
                    // cursor is right of (below) the anchor, so the far edge moves; Start means it
                    // is left of (above) it, so the near edge moves. An axis the handle does not
                    // change gets None and is never snapped.
                    SnapType snapX;
                    switch (sizeType)
                    {
                        case SizeType.TopLeft: case SizeType.TopRight: case SizeType.Left: case SizeType.Right:
                        case SizeType.BottomLeft: case SizeType.BottomRight:
                            snapX = startPoint.X < e.X ? SnapType.End : SnapType.Start; break;
                        default: snapX = SnapType.None; break;
                    }
                    SnapType snapY;
                    switch (sizeType)
                    {
                        case SizeType.TopLeft: case SizeType.Top: case SizeType.TopRight: case SizeType.BottomLeft:
                        case SizeType.Bottom: case SizeType.BottomRight:
                            snapY = startPoint.Y < e.Y ? SnapType.End : SnapType.Start; break;
                        case SizeType.Left: case SizeType.Right: default: snapY = SnapType.None; break;
                    }
                    // Converts to pixels relative to the model origin, the space SnappingRoutine
                    // expects.
                    CurrentShape.Bounds = SnappingRoutine(x - CoordZero.X / Factor, y - CoordZero.Y / Factor, 
                        snapX, snapY);
                }
                else
                {
                    // A move offers every snap kind on both axes.
                    isChanged = true;
                    RectangleF oldCoords = CurrentShape.Bounds;
                    CurrentShape.Bounds = SnappingRoutine(e.X - movingDelta.Width - CoordZero.X, e.Y - movingDelta.Height
                        - CoordZero.Y, SnapType.Start | SnapType.Center | SnapType.End,
                        SnapType.Start | SnapType.Center | SnapType.End);
                    // Children follow by the same model offset that the snapped move applied.
                    MoveShape(CurrentShape, oldCoords.Left - CurrentShape.Bounds.Left, oldCoords.Top -
                        CurrentShape.Bounds.Top);
                }
                Invalidate();
            }
            else
            {
                // Hover tracking repaints only when the hovered button actually changes.
                int oldId = CurrentTemplateId;
                CurrentTemplateId = -1;
                Rectangle buttonsRect = new Rectangle(Size.Width - ButtonSize, 0, ButtonSize, Size.Height);
                if (DrawTemplates && buttonsRect.Contains(e.Location))
                {
                    int expectedTemplateId = e.Y / ButtonSize;
                    for (int j = 0, l = 0; j < Templates.Count; j++)
                        if (!IsButtonInvisible(j))
                        {
                            if (l == expectedTemplateId)
                            {
                                CurrentTemplateId = j;
                                break;
                            }
                            l++;
                        }
                }
                if (oldId != CurrentTemplateId)
                    Invalidate();
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Shifts every descendant of shape, following ParentId links recursively, by minus the
        /// given offset. Callers pass the parent's old position minus its new one, so children move
        /// by the same delta. It must therefore be called while the parent's old Bounds are still
        /// known.
        /// </summary>
        private void MoveShape(Primitive shape, float offsetX, float offsetY)
        {
            for (int i = Primitives.Count - 1; i >= 0; i--)
                if (Primitives[i].ParentId == shape.UniqueId)
                {
                    Primitives[i].Bounds = new RectangleF(Primitives[i].Bounds.Left - offsetX, 
                        Primitives[i].Bounds.Top - offsetY, Primitives[i].Bounds.Width, Primitives[i].Bounds.Height);
                    MoveShape(Primitives[i], offsetX, offsetY);
                }
        }

        /// <summary>
        /// Gets initial coordinates and sets snapped coordinates
        /// </summary>
        private RectangleF SnappingRoutine(float xInit, float yInit, SnapType xMode, SnapType yMode)
        {
            // xInit and yInit are the proposed top-left in pixels relative to the model origin,
            // i.e. model coordinates times Factor. Each axis takes the first match in Primitives
            // order within snapAccuracy pixels, and with Shift held nothing snaps. For y the order
            // tried is origin to origin, top to top, bottom to bottom, top to the other's bottom,
            // then bottom to the other's top; x mirrors it. Position is returned divided by
            // Factor; width and height are already in model units.
            float? x = null, y = null;
            float? width = null, height = null;
            // Only Primitives are candidates; PredifinedPrimitives never act as snap targets.
            // Unlike picking in OnMouseDown, no ParentId filter applies.
            if (!GlobalParams.IsShiftKeyPressed)
                foreach (List<Primitive> primitivesList in new List<Primitive>[] { Primitives })
                    foreach (Primitive primitive in primitivesList)
                        if (!ReferenceEquals(primitive, CurrentShape) && primitive.Visible && (primitive.LayoutId == 0 || 
                            primitive.LayoutId == CurrentLayout.Key))
                        {
                            RectangleF globalCoords = CalculateBounds(primitive.Bounds);
                            RectangleF currentCoords = CalculateBounds(CurrentShape.Bounds);
                            // Shifted into the same origin-relative space as xInit and yInit. Of
                            // currentCoords, only the width and height are used.
                            globalCoords.Offset(-CoordZero.X / Factor, -CoordZero.Y / Factor);
                            ShapeTemplate template = TemplateById(primitive.TemplateId);
                            ShapeTemplate currentTemplate = TemplateById(CurrentShape.TemplateId);
                            if (y == null)
                            {
                                // Centre snapping needs the Center bit, which only moves pass. It
                                // lines up the two shapes' template origin points rather than
                                // their geometric centres.
                                if ((yMode & SnapType.Center) == SnapType.Center &&

                                    //Symmetric center
                                    System.Math.Abs(
                                    (yInit + currentCoords.Height * currentTemplate.Shape.CoordOrigin.Y / 
                                    currentTemplate.Shape.DefaultSize.Height) -
                                    (globalCoords.Top + globalCoords.Height * template.Shape.CoordOrigin.Y / 
                                    template.Shape.DefaultSize.Height)) <= snapAccuracy)
                                {
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.Center);
                                    y = globalCoords.Top + globalCoords.Height * template.Shape.CoordOrigin.Y / 
                                        template.Shape.DefaultSize.Height - 
                                        currentCoords.Height * currentTemplate.Shape.CoordOrigin.Y / 
                                        currentTemplate.Shape.DefaultSize.Height;
                                }
                                else if ((yMode & SnapType.Start) == SnapType.Start && System.Math.Abs(yInit - globalCoords.Top) <= 
                                    snapAccuracy)
                                {
                                    //Resize
                                    if (yMode == SnapType.Start)
                                        height = CurrentShape.Bounds.Height + (yInit - globalCoords.Top) / Factor;
                                    // When only Start is set (a resize moving the top edge),
                                    // height grows by the distance the top edge jumps, so the
                                    // bottom edge stays put. Example: yInit 102, other top 100,
                                    // Factor 1 give y 100 and height grown by 2.
                                    y = globalCoords.Top;
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((yMode & SnapType.End) == SnapType.End && System.Math.Abs(yInit + currentCoords.Height -
                                    globalCoords.Bottom) <= snapAccuracy)
                                {
                                    //Resize
                                    if (yMode == SnapType.End)
                                        height = CurrentShape.Bounds.Height + (globalCoords.Bottom - 
                                            (yInit + currentCoords.Height)) / Factor;
                                    else
                                        y = globalCoords.Bottom - currentCoords.Height;
                                    // With only End set (a resize moving the bottom edge), just
                                    // the size changes and y falls back to yInit. On a move, y is
                                    // set so the bottom edges coincide.
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                                else if ((yMode & SnapType.Start) == SnapType.Start && System.Math.Abs(yInit - 
                                    globalCoords.Bottom) <= snapAccuracy)
                                {
                                    //Resize
                                    if (yMode == SnapType.Start)
                                        height = CurrentShape.Bounds.Height + (yInit - globalCoords.Bottom) / Factor;
                                    y = globalCoords.Bottom;
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((yMode & SnapType.End) == SnapType.End && System.Math.Abs(yInit + currentCoords.Height - 
                                    globalCoords.Top) <= snapAccuracy)
                                {
                                    //Resize
                                    if (yMode == SnapType.End)
                                        height = CurrentShape.Bounds.Height + (globalCoords.Top - 
                                            (yInit + currentCoords.Height)) / Factor;
                                    else
                                        y = globalCoords.Top - currentCoords.Height;
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                            }

                            if (x == null)
                            {
                                if ((xMode & SnapType.Center) == SnapType.Center &&
                                    //Symmetric middle
                                    System.Math.Abs(
                                    (xInit + currentCoords.Width * currentTemplate.Shape.CoordOrigin.X / 
                                    currentTemplate.Shape.DefaultSize.Width) -
                                    (globalCoords.Left + globalCoords.Width * template.Shape.CoordOrigin.X / 
                                    template.Shape.DefaultSize.Width)) <= snapAccuracy)
                                {
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.Center);
                                    x = globalCoords.Left + globalCoords.Width * template.Shape.CoordOrigin.X / 
                                        template.Shape.DefaultSize.Width - currentCoords.Width * 
                                        currentTemplate.Shape.CoordOrigin.X / currentTemplate.Shape.DefaultSize.Width;
                                    // Skips the remaining x tests for this candidate once the
                                    // origins align; the y tests for it have already run.
                                    continue;
                                }

                                if ((xMode & SnapType.Start) == SnapType.Start && System.Math.Abs(xInit - globalCoords.Left) <= 
                                    snapAccuracy)
                                {
                                    //Resize
                                    if (xMode == SnapType.Start)
                                        width = CurrentShape.Bounds.Width + (xInit - globalCoords.Left) / Factor;
                                    x = globalCoords.Left;
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((xMode & SnapType.End) == SnapType.End && System.Math.Abs(xInit + currentCoords.Width -
                                    globalCoords.Right) <= snapAccuracy)
                                {
                                    //Resize
                                    if (xMode == SnapType.End)
                                        width = CurrentShape.Bounds.Width + (globalCoords.Right - 
                                            (xInit + currentCoords.Width)) / Factor;
                                    else
                                        x = globalCoords.Right - currentCoords.Width;
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                                else if ((xMode & SnapType.Start) == SnapType.Start && System.Math.Abs(xInit - 
                                    globalCoords.Right) <= snapAccuracy)
                                {
                                    //Resize
                                    if (xMode == SnapType.Start)
                                        width = CurrentShape.Bounds.Width + (xInit - globalCoords.Right) / Factor;
                                    x = globalCoords.Right;
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((xMode & SnapType.End) == SnapType.End && System.Math.Abs(xInit + currentCoords.Width -
                                    globalCoords.Left) <= snapAccuracy)
                                {
                                    //Resize
                                    if (xMode == SnapType.End)
                                        width = CurrentShape.Bounds.Width + (globalCoords.Left - 
                                            (xInit + currentCoords.Width)) / Factor;
                                    else
                                        x = globalCoords.Left - currentCoords.Width;
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                            }
                        }
            // Axes with no match keep the proposed values, and unsnapped sizes keep CurrentShape's
            // current model size.
            if (x == null)
                x = xInit;
            if (y == null)
                y = yInit;
            if (width == null)
                width = CurrentShape.Bounds.Width;
            if (height == null)
                height = CurrentShape.Bounds.Height;
            // Only the position is converted from pixels; width and height were computed in model
            // units above.
            return new RectangleF(x.Value / Factor, y.Value / Factor, width.Value, height.Value);
        }

        /// <summary>
        /// Ends a gesture: clears drag and snap state, requests evaluation if anything changed, and
        /// opens the properties dialog on a double click.
        /// </summary>
        public override void OnMouseUp(MouseEventArgs e)
        {
            isMouseDown = false;
            // After a template drag has created a shape, the strip returns to no pressed button. A
            // template press released without moving keeps its button.
            if (isButtonClicked && CurrentShape != null)
            {
                isButtonClicked = false;
                CurrentTemplateId = -1;
            }
            snapVertical = null;
            snapHorizontal = null;
            if (isChanged)
                RequestForEvaluation();
            Invalidate();
            // dblclick is still enabled only if the previous mouse-up came less than one
            // double-click interval ago. Example: a first click on a shape selects it, which is a
            // change, so evaluation is requested. A quick second click changes nothing and opens
            // the dialog.
            if (!isChanged && CurrentShape != null && dblclick.Enabled)
                ShowPropertiesDialog(CurrentShape);
            // Restarts the double-click window for the next click.
            dblclick.Enabled = true;
            isChanged = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Edits the shape through a modal ShapeProperties form. Position (the origin point, Y up,
        /// relative to the parent's origin when there is a parent) and size are shown multiplied by
        /// CurrentLayout.Value. Each template parameter follows with its units.
        /// </summary>
        private void ShowPropertiesDialog(Primitive primitive)
        {
            ShapeTemplate template = TemplateById(primitive.TemplateId);
            ShapeProperties form = new ShapeProperties(template.Shape.Name);
            form.DefaultScale = DefaultScale;
            PointF coords = GetRelativeCoords(primitive);
            float x = coords.X;
            float y = coords.Y;
            Primitive parent = GetShapeById(primitive.ParentId);
            PointF parentCoords = PointF.Empty;
            if (parent != null)
            {
                parentCoords = GetRelativeCoords(parent);
                x -= parentCoords.X;
                y -= parentCoords.Y;
            }

            // Length carries the model height. Each value passes through TNumber, so multiplying
            // by the layout value yields a number with the units the form shows.
            Dictionary<string, TNumber> properties = new Dictionary<string, TNumber>();
            properties.Add("X coordinate", x);
            properties.Add("Y coordinate", y);
            properties.Add("Width", primitive.Bounds.Width);
            properties.Add("Length", primitive.Bounds.Height);
            foreach (KeyValuePair<string, TNumber> property in properties)
            {
                TNumber value = CurrentLayout.Value * property.Value;
                form.AddProperty(property.Key, (float)value.obj.ToDouble(), value.obj.Units, -1, false);
            }
            // Parameter i in Params key order is paired with Values[i], the order OnMouseMove used
            // when filling Values.
            List<string> paramNames = new List<string>(template.Shape.Params.Keys);
            for (int i = 0; i < paramNames.Count; i++)
                form.AddProperty(paramNames[i], (float)primitive.Values[i],
                    template.Shape.Params[paramNames[i]].Units,
                    template.Shape.Params[paramNames[i]].SelectedUnitIndex, true);
            if (form.ShowDialog() == DialogResult.OK)
            {
                int unitIndex = -1;
                // Form values are divided by the layout value back to model units, and the
                // parent's origin is added back before GetAbsoluteCoords turns the origin point
                // into Bounds. The unit index returned for these four properties is not used.
                RectangleF newBounds = GetAbsoluteCoords(primitive.TemplateId,
                    (float)((TNumber)form.GetProperty("X coordinate", out unitIndex) / CurrentLayout.Value).obj.ToDouble() + 
                    parentCoords.X,
                    (float)((TNumber)form.GetProperty("Y coordinate", out unitIndex) / CurrentLayout.Value).obj.ToDouble() + 
                    parentCoords.Y,
                    (float)((TNumber)form.GetProperty("Width", out unitIndex) / CurrentLayout.Value).obj.ToDouble(),
                    (float)((TNumber)form.GetProperty("Length", out unitIndex) / CurrentLayout.Value).obj.ToDouble());
                // Children are moved before Bounds is replaced, because the offset is computed
                // from the old Bounds.
                MoveShape(primitive, primitive.Bounds.Left - newBounds.Left, primitive.Bounds.Top - newBounds.Top);
                primitive.Bounds = newBounds;
                for (int i = 0; i < paramNames.Count; i++)
                {
                    primitive.Values[i] = form.GetProperty(paramNames[i], out unitIndex);
                    // The selected unit is stored on the template's parameter, so it applies to
                    // every shape of that template.
                    template.Shape.Params[paramNames[i]].SelectedUnitIndex = unitIndex;
                }
                RequestForEvaluation();
                this.Invalidate();
            }
            // Dispose runs whether or not the dialog was accepted.
            form.Dispose();
        }

        /// <summary>
        /// Returns a new canvas built by the copy constructor, with its own copies of both shape
        /// lists.
        /// </summary>
        public override RegionBase Clone()
        {
            return new DrawingCanvas(this);
        }
    }
}
