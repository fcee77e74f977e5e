// Stand-in for the TalviMex Studio host (not part of this project): the worksheet, read from and written to
// its XML file, its regions laid out top to bottom and evaluated in order with one Store.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    /// <summary>A math region: a definition (name := expr, f(a, b) := expr), an evaluation (expr =) or an expression.</summary>
    public class MathRegion : RegionBase
    {
        public string Text;
        public string Result;

        public MathRegion(string text) { Text = text.Trim(); }

        public void Evaluate(Store store)
        {
            Result = ErrorText = null;
            try
            {
                bool evaluation = Text.EndsWith("=") && !Text.EndsWith(":=");
                Term[] terms = Converter.ToTerms(evaluation ? Text.Substring(0, Text.Length - 1) : Text);
                Term root = terms[terms.Length - 1];
                if (root.Text == ":=" && root.ChildCount == 2)
                {
                    Term[][] parts = Manager.Expression.Split(terms, terms.Length - 1);
                    Term left = parts[0][parts[0].Length - 1];
                    if (left.Type == TermType.Function)
                        store.AddDefinition(left.Text, parts[1], parts[0].Take(parts[0].Length - 1).ToArray());
                    else
                        store.AddDefinition(left.Text, Decision.SymbolicCalculation(parts[1], ref store), new Term[0]);
                    return;
                }
                Term[] value = Decision.SymbolicCalculation(terms, ref store);
                if (evaluation) Result = Converter.ToString(value);
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }

        /// <summary>What the worksheet shows: the evaluation with its value, or the error.</summary>
        public override string ToString()
        {
            if (ErrorText != null) return Text + "  Error: " + ErrorText;
            return Result == null ? Text : Text + " " + Result;
        }

        public override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawString(Result == null ? Text : Text + " " + Result, Font, Brushes.Black, e.ClipRectangle.Location);
        }

        public override RegionBase Clone() { return new MathRegion(Text); }
    }

    public class Worksheet
    {
        public readonly List<RegionBase> Regions = new List<RegionBase>();
        public string FileName = "";
        public bool IsInEvalution;
        public RegionBase FocusedRegion;
        /// <summary>Asks for the path of a context-menu button that saves; a test may answer in its place.</summary>
        public Func<string, string> AskSavePath = filter =>
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = filter })
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        };
        /// <summary>Raised when a region asks to be drawn again.</summary>
        public event EventHandler Changed;

        public static IEnumerable<IPluginCustomRegion> RegionPlugins { get { return PluginManager.Plugins.OfType<IPluginCustomRegion>(); } }

        public static Worksheet Load(string path)
        {
            Worksheet sheet = new Worksheet { FileName = Path.GetFullPath(path) };
            using (XmlTextReader reader = new XmlTextReader(path))
            {
                reader.MoveToContent();
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.NodeType != XmlNodeType.Element)
                        reader.Read();
                    else if (reader.Name == "math")
                        sheet.Add(new MathRegion(reader.ReadElementContentAsString()));
                    else if (reader.Name == "region")
                    {
                        string tag = reader.GetAttribute("tag");
                        IPluginCustomRegion plugin = RegionPlugins.FirstOrDefault(p => p.TagName == tag);
                        if (plugin == null) throw new InvalidDataException("no plug-in handles the region tag \"" + tag + "\"");
                        RegionBase region = Create(plugin);
                        sheet.Add(region);
                        region.FromXml(reader, new FileParsingContext());
                        reader.Read();
                    }
                    else reader.Skip();
                }
            }
            return sheet;
        }

        public void Add(RegionBase region)
        {
            region.Parent = this;
            Regions.Add(region);
        }

        static readonly Dictionary<Type, string> tags = new Dictionary<Type, string>();

        /// <summary>Notes which plug-in's tag a region of this type is written with.</summary>
        public static RegionBase Created(IPluginCustomRegion plugin, RegionBase region)
        {
            if (region != null) tags[region.GetType()] = plugin.TagName;
            return region;
        }

        static RegionBase Create(IPluginCustomRegion plugin) { return Created(plugin, plugin.CreateNew()); }

        public static string TagOf(RegionBase region)
        {
            string tag;
            return tags.TryGetValue(region.GetType(), out tag) ? tag : null;
        }

        public void Save(string path)
        {
            using (XmlTextWriter writer = new XmlTextWriter(path, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                writer.WriteStartElement("worksheet");
                foreach (RegionBase region in Regions)
                {
                    if (region is MathRegion)
                    {
                        writer.WriteElementString("math", ((MathRegion)region).Text);
                        continue;
                    }
                    writer.WriteStartElement("region");
                    writer.WriteAttributeString("tag", TagOf(region));
                    region.ToXml(writer, new FileParsingContext());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>Saves .xml itself, any other extension through the file-type plug-in that saves it.</summary>
        public void SaveAs(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".xml")
            {
                Save(path);
                return;
            }
            FileContext context = new FileContext { Extension = extension, FileName = Path.GetFullPath(path) };
            foreach (IPluginSaveFileTypes plugin in PluginManager.Plugins.OfType<IPluginSaveFileTypes>())
                if (plugin.FileTypesHandled.Any(t => t.Behavior == FileBehavior.Save && t.Extensions.Contains(extension)))
                    using (FileStream stream = File.Create(path))
                        if (plugin.SaveFileType(stream, new RegionsEnumerator(this), context)) return;
            throw new NotSupportedException("no plug-in saves " + extension + " files");
        }

        /// <summary>The context menu of the region, from its plug-in.</summary>
        public MenuButton[] ContextButtons(RegionBase region)
        {
            string tag = TagOf(region);
            IPluginCustomRegion plugin = RegionPlugins.FirstOrDefault(p => p.TagName == tag);
            if (plugin == null) return new MenuButton[0];
            MenuContext context = new MenuContext();
            context.CurrentRegions.Add(region);
            return plugin.GetContextMenuItems(context);
        }

        /// <summary>Clicks a context-menu button of the region; one with a SaveFileFilter asks for the path first.</summary>
        public void Click(MenuButton button, RegionBase region)
        {
            MenuButtonArgs args = new MenuButtonArgs { CurrentRegion = region, MenuButton = button };
            if (button.SaveFileFilter != null && (args.DialogPath = AskSavePath(button.SaveFileFilter)) == null) return;
            button.Action(args);
        }

        /// <summary>Clicks the context-menu button of that name, or of that path of captions ("Dependent layout/L"), of the region.</summary>
        public bool ClickMenuButton(RegionBase region, string name)
        {
            MenuButton button = Flatten(ContextButtons(region), "").Where(b => b.Value.Action != null && (b.Value.Name == name || b.Key == name)).Select(b => b.Value).FirstOrDefault();
            if (button == null) return false;
            Click(button, region);
            return true;
        }

        static IEnumerable<KeyValuePair<string, MenuButton>> Flatten(IEnumerable<MenuButton> buttons, string path)
        {
            return buttons.SelectMany(b => new[] { new KeyValuePair<string, MenuButton>(path + b.Text, b) }.Concat(Flatten(b.Children, path + b.Text + "/")));
        }

        public void Evaluate()
        {
            if (IsInEvalution) return;
            Store store = new Store { FileName = FileName };
            IsInEvalution = true;
            try
            {
                foreach (RegionBase region in Regions)
                {
                    if (region is MathRegion)
                    {
                        ((MathRegion)region).Evaluate(store);
                        continue;
                    }
                    RegionEvaluable evaluable = region as RegionEvaluable;
                    if (evaluable == null) continue;
                    evaluable.ErrorText = null;
                    evaluable.InEvaluation = true;
                    try
                    {
                        evaluable.InitLayout(store);
                        evaluable.OnEvaluation(store);
                    }
                    catch (Exception ex) { evaluable.ErrorText = ex.Message; }
                    finally { evaluable.InEvaluation = false; }
                }
            }
            finally { IsInEvalution = false; }
            OnChanged();
        }

        internal void OnChanged()
        {
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        /// <summary>Each region's rectangle, top to bottom, with the lines of its error and status under it.</summary>
        public Rectangle BoundsOf(RegionBase region)
        {
            int y = 10;
            foreach (RegionBase r in Regions)
            {
                Size size = r is MathRegion ? new Size(600, 20) : r.Size;
                if (r == region) return new Rectangle(new Point(10, y), size);
                y += size.Height + 8 + (string.IsNullOrEmpty(r.ErrorText) ? 0 : 16) + (string.IsNullOrEmpty(r.Status) ? 0 : 16);
            }
            return Rectangle.Empty;
        }
    }
}
