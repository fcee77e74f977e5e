// Stand-in for the TalviMex Studio host (not part of this project): the worksheet window. It paints each
// region in its rectangle, passes the mouse, wheel and keys to the regions in their own coordinates,
// resizes a holder's canvas from its grip, and offers the Insert, File and context menus.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalviMex.Manager;

namespace TalviMex.Control
{
    public class WorksheetView : UserControl
    {
        public readonly Worksheet Sheet;
        RegionBase pressed, copied;
        Point gripStart;
        Size sizeStart;
        bool resizing;
        /// <summary>Asks for a new region's input; a test may answer in its place.</summary>
        public Func<string> AskInput = () => Prompt("Input of the new region (a variable name):");

        public WorksheetView(Worksheet sheet)
        {
            Sheet = sheet;
            DoubleBuffered = true;
            BackColor = Color.White;
            Sheet.Changed += (s, e) => Invalidate();
        }

        RegionBase RegionAt(Point p)
        {
            return Sheet.Regions.FirstOrDefault(r => Sheet.BoundsOf(r).Contains(p));
        }

        static MouseEventArgs Relative(MouseEventArgs e, Point origin)
        {
            return new MouseEventArgs(e.Button, e.Clicks, e.X - origin.X, e.Y - origin.Y, e.Delta);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            foreach (RegionBase region in Sheet.Regions)
            {
                Rectangle r = Sheet.BoundsOf(region);
                e.Graphics.SetClip(r);
                region.OnPaint(new PaintEventArgs(e.Graphics, r));
                e.Graphics.ResetClip();
                if (!(region is MathRegion))
                    e.Graphics.DrawRectangle(region == Sheet.FocusedRegion ? Pens.Blue : Pens.LightGray, r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
                if (region is IHolder)
                    e.Graphics.FillRectangle(Brushes.Gray, r.X + ((IHolder)region).Grip.X + 2, r.Y + ((IHolder)region).Grip.Y + 2, 4, 4);
                int y = r.Bottom + 2;
                foreach (string line in new[] { region.ErrorText, region.Status }.Where(l => !string.IsNullOrEmpty(l)))
                {
                    e.Graphics.DrawString(line, Font, line == region.ErrorText ? Brushes.Red : Brushes.DarkGreen, r.X, y);
                    y += 16;
                }
            }
        }

        public void MouseDownAt(MouseEventArgs e)
        {
            RegionBase region = RegionAt(e.Location);
            Sheet.FocusedRegion = pressed = region;
            if (region == null) return;
            Rectangle r = Sheet.BoundsOf(region);
            if (e.Button == MouseButtons.Right)
            {
                ShowContextMenu(region, e.Location);
                return;
            }
            region.OnMouseDown(Relative(e, r.Location));
            resizing = region is IHolder && ((IHolder)region).Grip.Contains(e.X - r.X, e.Y - r.Y);
            gripStart = e.Location;
            sizeStart = region.Size;
            Invalidate();
        }

        public void MouseMoveAt(MouseEventArgs e)
        {
            if (pressed != null && resizing)
            {
                ((IHolder)pressed).ResizeTo(new Size(sizeStart.Width + e.X - gripStart.X, sizeStart.Height + e.Y - gripStart.Y), e);
                Invalidate();
                return;
            }
            RegionBase region = pressed ?? RegionAt(e.Location);
            if (region == null) { Cursor = Cursors.Default; return; }
            MouseEventArgs inside = Relative(e, Sheet.BoundsOf(region).Location);
            region.OnMouseMove(inside);
            CursorType type = region.GetCursorType(inside);
            Cursor = type == CursorType.Hand ? Cursors.Hand : type == CursorType.LWarrow || type == CursorType.RWarrow ? Cursors.SizeNWSE
                : type == CursorType.Warrow ? Cursors.SizeNS : type == CursorType.SWarrow ? Cursors.SizeWE : Cursors.Default;
        }

        public void MouseUpAt(MouseEventArgs e)
        {
            if (pressed != null) pressed.OnMouseUp(Relative(e, Sheet.BoundsOf(pressed).Location));
            pressed = null;
            resizing = false;
            Invalidate();
        }

        public void WheelAt(MouseEventArgs e)
        {
            RegionBase region = Sheet.FocusedRegion;
            if (region != null && region.OnMouseWheel(Relative(e, Sheet.BoundsOf(region).Location), e.Delta / 40)) Invalidate();
        }

        /// <summary>Delete and Backspace go to the focused region as "DELETE", the arrows as "LEFT", "RIGHT", "TOP", "BOTTOM";
        /// Ctrl+C remembers the focused region, Ctrl+V adds its clone at the end of the sheet.</summary>
        public bool Command(Keys key)
        {
            if (key == (Keys.Control | Keys.C)) return (copied = Sheet.FocusedRegion) != null;
            if (key == (Keys.Control | Keys.V) && copied != null)
            {
                Sheet.Add(Sheet.FocusedRegion = copied.Clone());
                Sheet.Evaluate();
                return true;
            }
            string command = key == Keys.Delete || key == Keys.Back ? "DELETE" : key == Keys.Left ? "LEFT" : key == Keys.Right ? "RIGHT"
                : key == Keys.Up ? "TOP" : key == Keys.Down ? "BOTTOM" : null;
            if (command == null || Sheet.FocusedRegion == null) return false;
            Sheet.FocusedRegion.OnCommandSend(command);
            Invalidate();
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e) { Focus(); MouseDownAt(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            GlobalParams.IsShiftKeyPressed = (ModifierKeys & Keys.Shift) != 0;
            MouseMoveAt(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { MouseUpAt(e); }
        protected override void OnMouseWheel(MouseEventArgs e) { WheelAt(e); }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { return Command(keyData) || base.ProcessCmdKey(ref msg, keyData); }

        void ShowContextMenu(RegionBase region, Point at)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (MenuButton b in Sheet.ContextButtons(region)) menu.Items.Add(MenuItem(b, region));
            menu.Show(this, at);
        }

        ToolStripItem MenuItem(MenuButton button, RegionBase region)
        {
            if (button.Text == "-") return new ToolStripSeparator();
            ToolStripMenuItem item = new ToolStripMenuItem(button.Text) { Checked = button.Checked };
            foreach (MenuButton child in button.Children) item.DropDownItems.Add(MenuItem(child, region));
            if (button.Action != null) item.Click += (s, e) => { Sheet.Click(button, region); Invalidate(); };
            return item;
        }

        /// <summary>An Insert menu item: once its action has set CurrentRegion, the new region asks for its input.</summary>
        public RegionBase Insert(MenuButton button)
        {
            MenuButtonArgs args = new MenuButtonArgs { MenuButton = button };
            button.Action(args);
            RegionEvaluable region = Worksheet.Created(Worksheet.RegionPlugins.First(p => p.MenuItems.Contains(button)), args.CurrentRegion) as RegionEvaluable;
            if (region == null) return null;
            Sheet.Add(region);
            string input = AskInput();
            if (!string.IsNullOrEmpty(input)) region.Input = input;
            Sheet.FocusedRegion = region;
            Sheet.Evaluate();
            return region;
        }

        static string Prompt(string text)
        {
            using (Form form = new Form { Text = "Insert", Width = 360, Height = 130, FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                TextBox box = new TextBox { Left = 10, Top = 30, Width = 320 };
                Button ok = new Button { Text = "OK", Left = 250, Top = 60, DialogResult = DialogResult.OK };
                form.Controls.Add(new Label { Text = text, Left = 10, Top = 8, Width = 320 });
                form.Controls.Add(box);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                return form.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }

    /// <summary>The worksheet window: Insert menu from the region plug-ins' MenuItems, File > Save and Save as.</summary>
    public class WorksheetWindow : Form
    {
        public readonly WorksheetView View;

        public WorksheetWindow(Worksheet sheet)
        {
            Text = sheet.FileName;
            Size = new Size(800, 700);
            View = new WorksheetView(sheet) { Dock = DockStyle.Fill };
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File"), insert = new ToolStripMenuItem("Insert");
            file.DropDownItems.Add("Save", null, (s, e) => sheet.Save(sheet.FileName));
            file.DropDownItems.Add("Save as...", null, (s, e) =>
            {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Worksheets (*.xml)|*.xml|All files (*.*)|*.*" })
                    if (dialog.ShowDialog() == DialogResult.OK) sheet.SaveAs(dialog.FileName);
            });
            foreach (MenuButton b in Worksheet.RegionPlugins.SelectMany(p => p.MenuItems))
            {
                MenuButton button = b;
                insert.DropDownItems.Add(button.Text, null, (s, e) => View.Insert(button));
            }
            menu.Items.Add(file);
            menu.Items.Add(insert);
            Controls.Add(View);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }
    }
}
