// Stand-in for the TalviMex Studio host (not part of this project): the regions of a worksheet, the region
// plug-in interface and its menu buttons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    public enum ElementPosition { Left, Right, Top, Bottom }

    public enum CursorType { Default, Hand, LWarrow, Warrow, RWarrow, SWarrow }

    public enum MenuButtonBehavior { None, NotPatchParseQueue, AutoCheck }

    public delegate void ButtonAction(MenuButtonArgs args);

    public class MenuButton
    {
        public string Text;
        public string Name;
        public ButtonAction Action;
        public MenuButtonBehavior Behavior;
        public bool Checked;
        /// <summary>When set, the host asks for a path to save to before the action, into MenuButtonArgs.DialogPath.</summary>
        public string SaveFileFilter;
        public readonly List<MenuButton> Children = new List<MenuButton>();

        public MenuButton(string text) : this(text, null) { }
        public MenuButton(string text, ButtonAction action) { Text = text; Name = text; Action = action; }

        public void AppendChild(MenuButton child) { Children.Add(child); }
    }

    public class MenuButtonArgs
    {
        public RegionBase CurrentRegion;
        public MenuButton MenuButton;
        public string DialogPath;
    }

    public class MenuContext
    {
        public List<RegionBase> CurrentRegions = new List<RegionBase>();
    }

    public class DragAndDropFileType { }

    public interface IClipboardManager { }

    public class FileParsingContext { }

    public interface IPluginCustomRegion : IPlugin
    {
        RegionBase CreateNew();
        DragAndDropFileType[] DragAndDropFileTypes { get; }
        MenuButton[] GetContextMenuItems(MenuContext context);
        string TagName { get; }
        MenuButton[] MenuItems { get; }
        string[] SupportedClipboardFormats { get; }
    }

    public abstract class RegionBase
    {
        Size size = new Size(20, 20);
        public virtual Size Size { get { return size; } set { size = value; } }
        public Point Location;
        public Worksheet Parent;
        /// <summary>The region that holds this one as its canvas.</summary>
        internal RegionBase Owner;
        public ElementPosition DescriptionPosition;
        public Font Font = new Font(FontFamily.GenericSansSerif, 9f);
        /// <summary>The error shown under the region, and its status line.</summary>
        public string ErrorText, Status;

        protected RegionBase() { }
        protected RegionBase(RegionBase region) { Size = region.Size; DescriptionPosition = region.DescriptionPosition; }

        public bool Focused { get { return Owner != null ? Owner.Focused : Parent != null && Parent.FocusedRegion == this; } }

        internal Worksheet Sheet { get { return Owner != null ? Owner.Sheet : Parent; } }

        public void Invalidate()
        {
            if (Sheet != null) Sheet.OnChanged();
        }

        /// <summary>Clicks the context-menu button of that name of this region.</summary>
        public void ClickMenuButton(string name)
        {
            if (Sheet != null) Sheet.ClickMenuButton(Owner ?? this, name);
        }

        public void ChangeStatus(string text)
        {
            if (Owner != null) { Owner.ChangeStatus(text); return; }
            Status = text;
            Invalidate();
        }

        public virtual void OnPaint(PaintEventArgs e) { }
        public virtual void OnMouseDown(MouseEventArgs e) { }
        public virtual void OnMouseMove(MouseEventArgs e) { }
        public virtual void OnMouseUp(MouseEventArgs e) { }
        public virtual bool OnMouseWheel(MouseEventArgs e, int wheelDelta) { return false; }
        public virtual void OnCommandSend(string value) { }
        public virtual CursorType GetCursorType(MouseEventArgs e) { return CursorType.Default; }
        protected virtual void Resize() { }
        public abstract RegionBase Clone();
        public virtual bool Copy(IClipboardManager clipboard) { return false; }
        public virtual bool Paste(IClipboardManager clipboard) { return false; }
        public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext) { }
        public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext) { }
    }

    public abstract class RegionEvaluable : RegionBase
    {
        /// <summary>The region's input; a new region's is "#".</summary>
        public Term[] Terms = { new Term("#", TermType.Number, 0) };
        public virtual bool InEvaluation { get; set; }

        protected RegionEvaluable() { }
        protected RegionEvaluable(RegionEvaluable region) : base(region) { Terms = region.Terms; }

        public string Input
        {
            get { return Terms.Length == 1 && Terms[0].Text == "#" ? "#" : Converter.ToString(Terms); }
            set { Terms = value.Trim() == "#" || value.Trim() == "" ? new[] { new Term("#", TermType.Number, 0) } : Converter.ToTerms(value); }
        }

        public virtual void InitLayout(Store store) { }
        public virtual void OnEvaluation(Store store) { }

        public void ShowError(Exception ex, int index, Term term)
        {
            if (Owner != null) { ((RegionEvaluable)Owner).ShowError(ex, index, term); return; }
            ErrorText = ex.Message;
            Invalidate();
        }

        public void RequestForEvaluation()
        {
            if (Sheet != null) Sheet.Evaluate();
        }

        /// <summary>Reads the region's input, up to the region's end.</summary>
        public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "region" && reader.IsEmptyElement) return;
            while (!(reader.NodeType == XmlNodeType.EndElement && reader.Name == "region") && reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "input")
                    Input = reader.ReadElementContentAsString();
        }

        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
            writer.WriteElementString("input", Input);
        }
    }

    internal interface IHolder
    {
        Rectangle Grip { get; }
        void ResizeTo(Size size, MouseEventArgs e);
    }

    /// <summary>A region that shows a canvas region of type T.</summary>
    public abstract class RegionHolder<T> : RegionEvaluable, IHolder where T : RegionEvaluable, new()
    {
        protected T canv;

        protected RegionHolder() { canv = new T(); canv.Owner = this; }
        protected RegionHolder(RegionHolder<T> region) : base(region) { canv = (T)region.canv.Clone(); canv.Owner = this; }

        public override Size Size { get { return canv == null ? base.Size : canv.Size; } set { if (canv != null) canv.Size = value; } }

        /// <summary>The part of the canvas whose bottom right corner holds the resize grip.</summary>
        protected virtual Rectangle ResizeBounds { get { return new Rectangle(canv.Location, canv.Size); } }
        public Rectangle Grip { get { Rectangle r = ResizeBounds; return new Rectangle(r.Right - 6, r.Bottom - 6, 8, 8); } }

        /// <summary>Called when the resize grip has changed the canvas size.</summary>
        protected virtual void OnSizeChanged(MouseEventArgs e) { }
        public void ResizeTo(Size size, MouseEventArgs e)
        {
            canv.Size = new Size(System.Math.Max(size.Width, 10), System.Math.Max(size.Height, 10));
            OnSizeChanged(e);
        }

        public override bool InEvaluation { get { return base.InEvaluation; } set { base.InEvaluation = value; canv.InEvaluation = value; } }
        public override void InitLayout(Store store) { canv.InitLayout(store); }
        public override void OnEvaluation(Store store) { canv.OnEvaluation(store); }
        public override void OnPaint(PaintEventArgs e) { canv.OnPaint(e); }
        public override void OnMouseDown(MouseEventArgs e) { canv.OnMouseDown(e); }
        public override void OnMouseMove(MouseEventArgs e) { canv.OnMouseMove(e); }
        public override void OnMouseUp(MouseEventArgs e) { canv.OnMouseUp(e); }
        public override bool OnMouseWheel(MouseEventArgs e, int wheelDelta) { return canv.OnMouseWheel(e, wheelDelta); }
        public override void OnCommandSend(string value) { canv.OnCommandSend(value); }
        public override CursorType GetCursorType(MouseEventArgs e) { return canv.GetCursorType(e); }
    }
}
