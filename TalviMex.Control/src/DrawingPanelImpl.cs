/*
 * Plugs a "modeller" region type into the host: it creates ModellerRegion instances, supplies the
 * region's context menu and exports the region's drawing to a DXF file through netDxf.
 * IPlugin.Initialize fills the dependency list, the "Modeller" menu button and the drag-and-drop
 * list; until it runs, Dependences, MenuItems and DragAndDropFileTypes return null. The context
 * menu reads and writes selection fields on the first current region, casting it to
 * ModellerRegion. After a template or layout choice changes, it asks that region to re-evaluate.
 * ExportToDxf is reached only through the export menu button, which supplies the target path in
 * its arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TalviMex.Manager;
using System.Drawing;
using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;
using TalviMex.Math;
using System.Xml;
using netDxf;
using netDxf.Header;
using netDxf.Tables;
using netDxf.Entities;

namespace TalviMex.Control {
    internal class DrawingPanelImpl: IPluginCustomRegion, IPlugin, IDisposable {
        AssemblyInfo[] dependences = null;
            MenuButton[] menuItems = null;
        DragAndDropFileType[] dragAndDropFileTypes = null;

        string IPluginCustomRegion.TagName {
            get {
                return "modeller";
            }
        }

        RegionBase IPluginCustomRegion.CreateNew() {
            return new ModellerRegion();
        }

        DragAndDropFileType[] IPluginCustomRegion.DragAndDropFileTypes {
            get { return dragAndDropFileTypes; }
        }

        /// <summary>
        /// Converts every visible primitive of the current layout into DXF entities and saves them
        /// to args.DialogPath. Success or the exception message is reported in the region's status
        /// line instead of being thrown. Canvas coordinates are divided by 100 and Y is negated, so
        /// a canvas point at (250, 80) becomes (2.5, -0.8) in the file, with Y growing upward.
        /// </summary>
        void ExportToDxf(MenuButtonArgs args)
        {
            ModellerRegion region = (ModellerRegion)args.CurrentRegion;

            DxfDocument doc = new DxfDocument();
            // Predefined primitives are added first, so their entities are written before the
            // user's primitives.
            List<Primitive> primitives = new List<Primitive>();
            primitives.AddRange(region.GetCanvas().PredifinedPrimitives);
            primitives.AddRange(region.GetCanvas().Primitives);
            // All text entities share this one layer, whereas each primitive's polylines get their
            // own layer named after its UniqueId.
            Layer txtLayer = new Layer("text");

            foreach (Primitive primitive in primitives)
            {
                if (!primitive.Visible)
                    continue;
                // LayoutId 0 marks a primitive tied to no layout, which is exported on every
                // layout; any other id must match the canvas's current layout key.
                if(primitive.LayoutId!=0)
                    if (primitive.LayoutId != region.GetCanvas().CurrentLayout.Key)
                        continue;

                ShapeTemplate template = region.GetCanvas().TemplateById(primitive.TemplateId);

                Layer layer = new Layer("polyline#" + primitive.UniqueId);

                // CoordOrigin and DefaultSize are both int, so this ratio is a whole number before
                // it becomes float. With the default origin at half the size (for example 10 of
                // 20), it is 0 and the factor (1 - relXt) below is 1.
                float relXt = template.Shape.CoordOrigin.X / template.Shape.DefaultSize.Width;
                float relYt = template.Shape.CoordOrigin.Y / template.Shape.DefaultSize.Height;
                foreach (Figure fig in primitive.Figures)
                {
                    // Figures whose pen is fully transparent are left out of the file.
                    if (fig.Pen.Color.A == 0)
                        continue;
                    // A figure made of one VertexText becomes a DXF Text entity with middle-centre
                    // alignment, placed at its point offset by half the primitive's width and
                    // height.
                    if (fig.Points.Length == 1 && fig.Points[0] is VertexText)
                    {
                        // Example with relXt 0: bounds X 100 and width 200 with point X 0.5 give
                        // 100 + 100 + 100 = 300, written as 3.0.
                        float tx = primitive.Bounds.X + (float)fig.Points[0].X * primitive.Bounds.Width * (1 - relXt) + primitive.Bounds.Width / 2;
                        float ty = primitive.Bounds.Y + (float)fig.Points[0].Y * primitive.Bounds.Height * (1 - relYt) + primitive.Bounds.Height / 2;
                        VertexText vertexText = (VertexText)fig.Points[0];
                        TextStyle txtStyle = new TextStyle("True type font", "Arial.ttf");
                        Text txt = new Text(vertexText.Text, new Vector3f(tx / 100, -ty / 100, 0), vertexText.FontHeight / 100, txtStyle);
                        txt.Layer = txtLayer;
                        // Negated along with the Y axis, so a canvas Angle of 270 is written as a
                        // rotation of -270.
                        txt.Rotation = -vertexText.Angle;
                        txt.Color = GetColor(vertexText.TextColor);
                        txt.Alignment = netDxf.TextAlignment.MiddleCenter;
                        doc.AddEntity(txt);
                        continue;
                    }
                    if (fig.Points.Length == 0)
                        continue;
                    List<PolylineVertex> points = new List<PolylineVertex>();
                    for (int i = 0; i < fig.Points.Length; i++)
                    {
                        // Null entries are dropped here, so the points on either side of a null
                        // end up in the same polyline.
                        if (fig.Points[i] == null)
                            continue;
                        float xx = primitive.Bounds.X + (float)fig.Points[i].X * primitive.Bounds.Width * (1 - relXt);
                        float yy = primitive.Bounds.Y + (float)fig.Points[i].Y * primitive.Bounds.Height * (1 - relYt);
                        points.Add(new PolylineVertex(new Vector2f(xx / 100, -yy / 100)));
                    }
                    // The polyline is closed only when the first and last exported points have
                    // equal coordinates.
                    Polyline poly = new Polyline(points, points.Count > 0 && points[0].Location.X == points[points.Count - 1].Location.X && points[0].Location.Y == points[points.Count - 1].Location.Y);
                    poly.Layer = layer;
                    poly.Thickness = fig.Pen.Width;
                    poly.Color = GetColor(fig.Pen.Color);

                    doc.AddEntity(poly);
                }
            }
            try
            {
                // Written in the AutoCad2000 DXF format; any exception from saving is caught and
                // only its message is shown.
                doc.Save(args.DialogPath, DxfVersion.AutoCad2000);
                region.ChangeStatus("DXF file created.");
            }
            catch(Exception ex)
            {
                region.ChangeStatus("Export failed: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Pure black, whatever its alpha, maps to AciColor.Default instead of an explicit colour;
        /// every other colour is converted directly.
        /// </summary>
        AciColor GetColor(Color color)
        {
            if (color.B == 0 && color.G == 0 && color.R == 0)
                return AciColor.Default;
            return new AciColor(color);
        }

        /// <summary>
        /// Builds a Templates submenu, a predefined-layout submenu, a dependent-layout submenu that
        /// also holds "Show scale", a separator and the DXF export item. Each name list works as a
        /// toggle: clicking the checked name stores an empty string, clicking another name stores
        /// that name, then the region re-evaluates. Only the clicked button's check mark flips; the
        /// other buttons are not unchecked here.
        /// </summary>
        MenuButton[] IPluginCustomRegion.GetContextMenuItems(MenuContext context) {
            // Each action delegate is created on the first pass of its loop and then shared by
            // every button in that list, because it reads the clicked button from its args.
            ButtonAction templateAction = null;
            ButtonAction predifinedLayoutAction = null;
            ButtonAction dependedLayoutAction = null;
            MenuButton mainMenu = new MenuButton("Templates");
            MenuButton mainMenuLayout = new MenuButton("Predifined layout");
            MenuButton mainMenuDepended = new MenuButton("Dependent layout");
            // ExportToDxf reads its target path from args.DialogPath; this filter limits the
            // choice to .dxf files.
            MenuButton mItemDxf = new MenuButton(GlobalParams.StringsGUI[76] + "...", new ButtonAction(ExportToDxf));
            mItemDxf.Name = "modeller_exporttodxf"; 
            mItemDxf.SaveFileFilter = "Autocad files (*.dxf)|*.dxf";
            // The new flag is taken from the check state before it flips, so DrawTemplates ends
            // equal to the new Checked value; Invalidate then repaints the region.
            MenuButton mShowTemplate = new MenuButton("Show templates", delegate(MenuButtonArgs args)
            {
                   ((ModellerRegion)context.CurrentRegions[0]).DrawTemplates = !args.MenuButton.Checked;
                    args.MenuButton.Checked = !args.MenuButton.Checked;
                    context.CurrentRegions[0].Invalidate();
                });

            mShowTemplate.Checked = ((ModellerRegion)context.CurrentRegions[0]).DrawTemplates;
            mainMenu.AppendChild(mShowTemplate);            

            // The separator and the name list appear only when the region offers at least one
            // template name.
            if (((ModellerRegion)context.CurrentRegions[0]).possibleTemplateNames.Count > 0)
            {
                mainMenu.AppendChild(new MenuButton("-"));
                foreach (string str in ((ModellerRegion)context.CurrentRegions[0]).possibleTemplateNames)
                {
                    if (templateAction == null) templateAction = delegate(MenuButtonArgs args)
                    {
                        ((ModellerRegion)context.CurrentRegions[0]).selectedTemplateName = args.MenuButton.Checked ? string.Empty : args.MenuButton.Text;
                        args.MenuButton.Checked = !args.MenuButton.Checked;
                        ((RegionEvaluable)context.CurrentRegions[0]).RequestForEvaluation();
                    };
                    MenuButton subMItem = new MenuButton(str, templateAction);
                    // Pre-checks the name that equals the region's stored selection.
                    if (str == ((ModellerRegion)context.CurrentRegions[0]).selectedTemplateName)
                        subMItem.Checked = true;
                    mainMenu.AppendChild(subMItem);
                }
            }

            MenuButton mShowScale = new MenuButton("Show scale", delegate(MenuButtonArgs args)
            {
                ((ModellerRegion)context.CurrentRegions[0]).DrawScale = !args.MenuButton.Checked;
                args.MenuButton.Checked = !args.MenuButton.Checked;
                context.CurrentRegions[0].Invalidate();
            });
            mShowScale.Checked = ((ModellerRegion)context.CurrentRegions[0]).DrawScale;
            // "Show scale" goes into the dependent-layout submenu, not the predefined one.
            mainMenuDepended.AppendChild(mShowScale);

            if (((ModellerRegion)context.CurrentRegions[0]).possiblePredifinedLayouts.Count > 0)
            {
                foreach (string str in ((ModellerRegion)context.CurrentRegions[0]).possiblePredifinedLayouts)
                {
                    if (predifinedLayoutAction == null) predifinedLayoutAction = delegate(MenuButtonArgs args)
                    {
                        ((ModellerRegion)context.CurrentRegions[0]).selectedPredifinedLayout = args.MenuButton.Checked ? string.Empty : args.MenuButton.Text;
                        args.MenuButton.Checked = !args.MenuButton.Checked;
                        ((RegionEvaluable)context.CurrentRegions[0]).RequestForEvaluation();
                    };
                    MenuButton subMItem = new MenuButton(str, predifinedLayoutAction);
                    if (str == ((ModellerRegion)context.CurrentRegions[0]).selectedPredifinedLayout)
                        subMItem.Checked = true;
                    mainMenuLayout.AppendChild(subMItem);
                }
            }

            if (((ModellerRegion)context.CurrentRegions[0]).possibleDependedLayouts.Count > 0)
            {
                mainMenuDepended.AppendChild(new MenuButton("-"));
                foreach (string str in ((ModellerRegion)context.CurrentRegions[0]).possibleDependedLayouts)
                {
                    if (dependedLayoutAction == null) dependedLayoutAction = delegate(MenuButtonArgs args)
                    {
                         ((ModellerRegion)context.CurrentRegions[0]).selectedDependedLayout = args.MenuButton.Checked ? string.Empty : args.MenuButton.Text;
                        args.MenuButton.Checked = !args.MenuButton.Checked;
                        ((RegionEvaluable)context.CurrentRegions[0]).RequestForEvaluation();
                    };
                    MenuButton subMItem = new MenuButton(str, dependedLayoutAction);
                    if (str == ((ModellerRegion)context.CurrentRegions[0]).selectedDependedLayout)
                        subMItem.Checked = true;
                    mainMenuDepended.AppendChild(subMItem);
                }
            }            

            

            return new MenuButton[] { mainMenu, mainMenuLayout, mainMenuDepended, new MenuButton("-"), mItemDxf};
        }

        string[] IPluginCustomRegion.SupportedClipboardFormats {
            get {
                // No clipboard formats are offered; the result is an empty array, not null.
                return new string[0];
            }
        }

        MenuButton[] IPluginCustomRegion.MenuItems {
            get {
                return menuItems;
            }
        }

        AssemblyInfo[] IPlugin.Dependences {
            get {
                return dependences;
            }
        }

        /// <summary>
        /// Lists the host and netDxf.dll as dependences and builds the single "Modeller" menu
        /// button. That button's action puts a new ModellerRegion into args.CurrentRegion. The
        /// drag-and-drop list becomes an empty array, so no file types are listed.
        /// </summary>
        void IPlugin.Initialize() {
            dependences = new AssemblyInfo[] {
				new AssemblyInfo("TalviMex Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")),
				new AssemblyInfo("Dxf Reader-Writer", "netDxf.dll")
			};

            MenuButton b = new MenuButton("Modeller", delegate(MenuButtonArgs args) {
                ModellerRegion region = new ModellerRegion();
                args.CurrentRegion = region;
            });
            b.Behavior = MenuButtonBehavior.AutoCheck;

            menuItems = new MenuButton[] { b };
            dragAndDropFileTypes = new DragAndDropFileType[0];
        }

        void IDisposable.Dispose() {
        }
    } 
}
