/*
 * Hosts a drawing canvas as a worksheet region and ties its shapes to definitions in a Store.
 * GetPossibleItemsLists scans the store for definitions that can serve as template,
 * predefined-layout and layout-table sources. OnEvaluation then uses the chosen ones in order: it
 * loads shape templates, parses the layout table into Layouts, stores the user's primitives as a
 * matrix under the region's name, runs the predefined-layout definition with canvas state passed
 * in, reads its outputs back into the canvas, and compiles each shape. The canvas field canv is
 * the state all of these steps share, and FromXml/ToXml persist the selections, zoom factor, flags
 * and user primitives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;

namespace TalviMex.Control
{
    /// <summary>
    /// Region whose content is a DrawingCanvas. Shapes the user draws live in canv.Primitives and
    /// shapes produced by evaluation live in canv.PredifinedPrimitives; the selected definition
    /// names below decide where templates and layouts come from.
    /// </summary>
    public class ModellerRegion : RegionHolder<DrawingCanvas>
    {
        /// <summary>
        /// Names of the chosen template, predefined-layout and layout-table definitions. An empty
        /// string means nothing is chosen, and GetPossibleItemsLists resets to empty any name the
        /// store no longer holds.
        /// </summary>
        internal string selectedTemplateName, selectedPredifinedLayout, selectedDependedLayout;
        /// <summary>
        /// Candidate names for the three selections, rebuilt from the store on every InitLayout and
        /// OnEvaluation; each name appears once even when several store entries carry it.
        /// </summary>
        internal List<string> possibleTemplateNames = new List<string>(), possiblePredifinedLayouts = new List<string>(), possibleDependedLayouts = new List<string>();

        /// <summary>
        /// Layout id mapped to scale value, replaced by ParseLayout whenever a numerically named
        /// region is evaluated; after a successful parse it is never empty.
        /// </summary>
        public Dictionary<long, TNumber> Layouts = new Dictionary<long, TNumber>();
        /// <summary>
        /// Both drawing flags live on the canvas and the region only forwards them, so ToXml and
        /// FromXml reach the canvas through these properties.
        /// </summary>
        public bool DrawTemplates { get { return canv.DrawTemplates; } set { canv.DrawTemplates = value; } }
        public bool DrawScale { get { return canv.DrawScale; } set { canv.DrawScale = value; } }
        /// <summary>
        /// Last value read back from the predefined-layout function's seventh parameter. It is
        /// passed into that parameter on the next run, and a change in it makes OnEvaluation click
        /// the modeller_exporttodxf menu button.
        /// </summary>
        public double printValue;

        /// <summary>
        /// Keeps the canvas flag in step with the region's own flag; the canvas copy is set first.
        /// </summary>
        public override bool InEvaluation
        {
            get { return base.InEvaluation; }
            set
            {
                canv.InEvaluation = value;
                base.InEvaluation = value;
            }
        }

        /// <summary>
        /// Area used for resizing: the canvas bounds with ButtonSize taken off the width when
        /// template buttons are drawn, so that strip does not count as drawing area.
        /// </summary>
        protected override Rectangle ResizeBounds
        {
            get
            {
                Point location = canv.Location;
                return new Rectangle(location.X, location.Y, canv.Size.Width - (canv.DrawTemplates ? canv.ButtonSize : 0), canv.Size.Height);
            }
        }


        #region Constructors
        /// <summary>
        /// Starts with no selections and printValue 0; the candidate lists and Layouts stay empty
        /// until the first InitLayout or OnEvaluation fills them.
        /// </summary>
        public ModellerRegion()
            : base()
        {
            printValue = 0;
            selectedTemplateName = string.Empty;
            selectedPredifinedLayout = String.Empty;
            selectedDependedLayout = string.Empty;
        }

        /// <summary>
        /// Copies the three selections and printValue only; the candidate lists and Layouts start
        /// empty, so the clone depends on its next evaluation to rebuild them.
        /// </summary>
        public ModellerRegion(ModellerRegion region)
            : base(region)
        {
            printValue = region.printValue;
            selectedTemplateName = region.selectedTemplateName;
            selectedPredifinedLayout = region.selectedPredifinedLayout;
            selectedDependedLayout = region.selectedDependedLayout;
        }
        #endregion

        #region Methods
        public DrawingCanvas GetCanvas()
        {
            return canv;
        }

        /// <summary>
        /// Rebuilds the three candidate lists from every store entry and clears any selection not
        /// found in its list, so later lookups by name see only names the store still holds. Null
        /// selections, which FromXml leaves when an attribute is absent, become empty first.
        /// </summary>
        private void GetPossibleItemsLists(Store store)
        {
            if (selectedTemplateName == null)
                selectedTemplateName = string.Empty;
            possibleTemplateNames.Clear();
            // Template sources are answers of more than two terms whose last term is the Sys
            // operator, i.e. the postfix form of a Sys expression.
            for (int i = 0; i < store.Count; i++)
                #region Get templates list
                if (store[i].Answer.Length > 2 && store[i].Answer[store[i].Answer.Length - 1].Text == Functions.Sys && store[i].Answer[store[i].Answer.Length - 1].Type == TermType.Operator && !possibleTemplateNames.Contains(store[i].Name))
                    possibleTemplateNames.Add(store[i].Name);
            if (!possibleTemplateNames.Contains(selectedTemplateName))
                selectedTemplateName = string.Empty;
            #endregion
            if (selectedPredifinedLayout == null)
                selectedPredifinedLayout = string.Empty;
            possiblePredifinedLayouts.Clear();
            // Predefined-layout sources: because && binds tighter than ||, an entry qualifies when
            // its answer ends with the Mat operator or when it has at least one variable, so every
            // function with parameters is listed whatever it returns.
            for (int i = 0; i < store.Count; i++)
                #region Get predifined layouts list
                if (store[i].Answer.Length > 0 && store[i].Answer[store[i].Answer.Length - 1].Text == Functions.Mat && store[i].Answer[store[i].Answer.Length - 1].Type == TermType.Operator || store[i].Variables.Length >= 1)
                    if (!possiblePredifinedLayouts.Contains(store[i].Name))
                        possiblePredifinedLayouts.Add(store[i].Name);
            if (!possiblePredifinedLayouts.Contains(selectedPredifinedLayout))
                selectedPredifinedLayout = string.Empty;
            #endregion
            if (selectedDependedLayout == null)
                selectedDependedLayout = string.Empty;
            possibleDependedLayouts.Clear();
            // Layout-table sources are only the entries whose answer ends with the Mat operator,
            // which ParseLayout then expects to evaluate to a matrix.
            for (int i = 0; i < store.Count; i++)
                #region Get depended layouts list
                if (store[i].Answer.Length > 0 && store[i].Answer[store[i].Answer.Length - 1].Text == Functions.Mat && store[i].Answer[store[i].Answer.Length - 1].Type == TermType.Operator && !possibleDependedLayouts.Contains(store[i].Name))
                    possibleDependedLayouts.Add(store[i].Name);
            if (!possibleDependedLayouts.Contains(selectedDependedLayout))
                selectedDependedLayout = string.Empty;
            #endregion
        }

        /// <summary>
        /// Sets the store's optimization mode and refreshes the candidate lists before the base
        /// layout runs, so the selection lists match the store as it stands at layout time.
        /// </summary>
        public override void InitLayout(Store store)
        {
            store.Optimization = Manager.OptimizationType.NumericAndFind;
            GetPossibleItemsLists(store);
            base.InitLayout(store);
        }

        //returns true if depended layout was parsed successful or depended layout is empty
        private bool ParseLayout(Store store, out Dictionary<long, TNumber> layouts)
        {
            // Called as ParseLayout(store, out Layouts), so this assignment already replaces the
            // field and every later use of Layouts in this method reads the new dictionary. Each
            // row of the evaluated table gives a key from column 0, converted to long, and a scale
            // from column 1; for example, rows (1, 100) and (2, 50) give {1: 100, 2: 50}.
            layouts = new Dictionary<long, TNumber>();
            if (!string.IsNullOrEmpty(selectedDependedLayout))
            {
                Term[] terms = GetDefinitionByName(store, selectedDependedLayout, false, new Term[] { }).Answer;
                // Any failure here, including a one-column table or a repeated key that
                // Dictionary.Add rejects, shows a runtime error and returns false before the
                // default entry is added and before the canvas is touched.
                try
                {
                    TNumber layoutCalc = Decision.NumericCalculation(terms, ref store);
                    if (layoutCalc.obj is TMatrix)
                    {
                        TMatrix tmpLayout = (TMatrix)layoutCalc.obj;
                        for (int i = 0; i < tmpLayout.unit.GetLength(0); i++)
                            layouts.Add(Convert.ToInt64(tmpLayout.unit[i, 0].obj.ToDouble()), tmpLayout.unit[i, 1]);
                    }
                }
                catch
                {
                    ShowError(new RegionException(Errors.RegionRuntime, -1, null), -1, Term.Empty);
                    return false;
                }
            }
            // When no table is chosen or the result is not a matrix, a single layout 0 with the
            // canvas default scale is used.
            if (layouts.Count == 0)
                layouts.Add(0, canv.DefaultScale);
            // The first entry the dictionary enumerates becomes the current layout; the loop stops
            // after one pass.
            foreach (KeyValuePair<long, TNumber> item in Layouts)
            {
                canv.CurrentLayout = item;
                break;
            }
            // A selected shape from another layout is dropped, and user primitives whose layout id
            // is not a key are removed, iterating backwards so RemoveAt skips nothing. With a
            // table {1: 100, 2: 50}, primitives of layout 0 are removed as well.
            if (canv.CurrentShape != null)
                if (canv.CurrentShape.LayoutId != canv.CurrentLayout.Key)
                    canv.CurrentShape = null;
            for (int i = canv.Primitives.Count - 1; i >= 0; i--)
                if (!Layouts.ContainsKey(canv.Primitives[i].LayoutId))
                    canv.Primitives.RemoveAt(i);
            return true;
        }

        //create template list
        public override void OnEvaluation(Store store)
        {
            // A lone '#' term is rejected before any change to the store or canvas, and on this
            // path base.OnEvaluation is not reached.
            if (Terms.Length == 1 && Terms[0].Text == "#") { ShowError(new EvaluationException(Errors.Common), 0, Terms[0]); return; }

            canv.ParentWorksheet = Parent;

            // Same mode and refresh as InitLayout, so a selection whose definition has disappeared
            // is cleared before it is looked up.
            store.Optimization = Manager.OptimizationType.NumericAndFind;
            GetPossibleItemsLists(store);
            #region Templates
            // The variable definition is tried first, and the function definition only when no
            // variable of that name exists; GetDefinitionByName signals that case by returning an
            // empty answer.
            if (!string.IsNullOrEmpty(selectedTemplateName))
            {
                Definition def = GetDefinitionByName(store, selectedTemplateName, false, new Term[] { });
                if (def.Answer.Length < 1)
                    def = GetDefinitionByName(store, selectedTemplateName, true, new Term[] { });
                List<Shape> newShapes = FunctionLoader2D(def, store);
                // For a function template, its first parameter, which FunctionLoader2D made each
                // shape's Variable, is defined as 0, so the thumbnail compiles below find it
                // defined.
                if (def.IsFunction)
                    store.AddDefinition(def.Variables[0].Text, new Term[] { new Term(0.ToString(), TermType.Number, 0) }, new Term[] { });
                if (newShapes != null)
                {
                    List<ShapeTemplate> templates = new List<ShapeTemplate>(newShapes.Count);
                    // Each loaded shape becomes a fresh template, and index i matches the position
                    // in the previous template list, which is how user choices are carried over.
                    for (int i = 0; i < newShapes.Count; i++)
                    {
                        if (newShapes[i] != null)
                        {
                            ShapeTemplate item = new ShapeTemplate();
                            item.Shape = new Shape(newShapes[i].Terms);
                            item.Shape.Name = newShapes[i].Name;
                            item.Shape.Variable = newShapes[i].Variable;
                            item.Shape.Visible = newShapes[i].Visible;
                            item.Shape.Parent = newShapes[i].Parent;
                            ParamValue pvRes;
                            foreach (KeyValuePair<string, ParamValue> item2 in newShapes[i].Params)
                            {
                                // A parameter keeps the unit index the user picked only when the
                                // old template at the same index has the same shape name and the
                                // same parameter key; otherwise the loaded index stands.
                                if (canv.Templates.Count > i && canv.Templates[i].Shape.Name == newShapes[i].Name && canv.Templates[i].Shape.Params.TryGetValue(item2.Key, out pvRes))
                                    item2.Value.SelectedUnitIndex = pvRes.SelectedUnitIndex;
                                item.Shape.Params.Add(item2.Key, item2.Value);
                            }
                            // A default size counts as given only when both dimensions are
                            // non-zero; otherwise the Shape keeps its own DefaultSize.
                            bool needThumbRecalc = !(newShapes[i].DefaultSize.Width == 0 || newShapes[i].DefaultSize.Height == 0);
                            if (needThumbRecalc)
                                item.Shape.DefaultSize = new Size(newShapes[i].DefaultSize.Width, newShapes[i].DefaultSize.Height);
                            item.Shape.Thumbnail = new Primitive(0, 0, item.Shape.DefaultSize.Width, item.Shape.DefaultSize.Height);
                            item.Shape.Compile(item.Shape.Thumbnail, store);
                            // With a given size, W * X / W in integer arithmetic returns X (e.g.
                            // 40 * 10 / 40 = 10), so the loaded origin is kept. Without one, the
                            // origin is the centre of the default size, rounded down (a width of
                            // 25 gives 12).
                            if (needThumbRecalc)
                                item.Shape.CoordOrigin = new Point(item.Shape.DefaultSize.Width * newShapes[i].CoordOrigin.X / item.Shape.DefaultSize.Width, item.Shape.DefaultSize.Height * newShapes[i].CoordOrigin.Y / item.Shape.DefaultSize.Height);
                            else
                                item.Shape.CoordOrigin = new Point(item.Shape.DefaultSize.Width / 2, item.Shape.DefaultSize.Height / 2);
                            templates.Add(item);
                        }
                    }
                    canv.Templates.Clear();
                    canv.Templates = templates;
                    // Each user primitive's Values is fitted to its template's parameter count. A
                    // primitive with 5 values and a 3-parameter template is cut to 3, and one with
                    // 1 value gets the defaults of the 2nd and 3rd parameters in the order the
                    // Params dictionary enumerates them. Primitives that match no template keep
                    // their values.
                    foreach (Primitive item in canv.Primitives)
                        for (int i = 0; i < canv.Templates.Count; i++)
                            if (item.TemplateId == i)
                            {
                                item.Values = item.Values.GetRange(0, System.Math.Min(item.Values.Count, canv.Templates[i].Shape.Params.Count));
                                int j = 0;
                                foreach (KeyValuePair<string, ParamValue> item2 in canv.Templates[i].Shape.Params)
                                    if (j++ >= item.Values.Count)
                                        item.Values.Add(item2.Value.ToDouble());
                            }
                }
                else
                    canv.Templates.Clear();
            }
            else
                canv.Templates.Clear();
            #endregion
            // Only a region named by one term of type Number, the type also used below for
            // variable references, gets layouts and predefined shapes; anything else is reported
            // as an error at the last term.
            if (Terms.Length == 1 && Terms[0].Type == TermType.Number && Terms[0].Text != "#")
            {
                // The parse result does not gate the steps below; a failed parse has already shown
                // its error.
                ParseLayout(store, out Layouts);

                #region predefined
                // User primitives are stored under the region's name as an n x 10 matrix in
                // postfix form: each primitive's row terms, then n, then 10, then the Mat
                // operator, whose count 10 * n + 2 covers the elements and the two dimensions. For
                // example, 3 primitives end with 3, 10, Mat(32). With no primitives the name is
                // defined as 0.
                if (canv.Primitives.Count > 0)
                {
                    List<Term> terms = new List<Term>();
                    foreach (Primitive item in canv.Primitives)
                        terms.AddRange(item.ToTerms(this, store));
                    terms.Add(new Term(canv.Primitives.Count.ToString(), TermType.Number, 0));
                    terms.Add(new Term(10.ToString(), TermType.Number, 0));
                    terms.Add(new Term(Functions.Mat, TermType.Operator, 10 * canv.Primitives.Count + 2));
                    store.AddDefinition(Terms[0].Text, terms.ToArray(), new Term[] { });
                }
                else
                    store.AddDefinition(Terms[0].Text, new Term[] { new Term("0", TermType.Number, 0) }, new Term[] { });

                // Starting values for the zoom animation are the current predefined factor and
                // coordinate shift, kept unless the layout function returns new ones.
                float newFactor = canv.PredefinedFactor;
                float x = canv.CoordShift.X, y = canv.CoordShift.Y;

                bool requestRepaint = false, requestUITask = false;
                List<Primitive> newVisiblePrimitives = new List<Primitive>();
                // The function definition is tried first, then a variable of the same name.
                // funcName is an operator with one operand per parameter for a function, or a
                // plain reference for a variable.
                if (!string.IsNullOrEmpty(selectedPredifinedLayout))
                    try
                    {
                        Definition fctn = GetDefinitionByName(store, selectedPredifinedLayout, true, new Term[] { });
                        if (fctn.Answer.Length == 0)
                            fctn = GetDefinitionByName(store, selectedPredifinedLayout, false, new Term[] { });
                        Term funcName = new Term(fctn.Name, fctn.IsFunction ? TermType.Operator : TermType.Number, fctn.Variables.Length);

                        Term[] resTerms;
                        // Parameters 2 to 7, when present, are appended as definitions that carry
                        // canvas state: scale divided by PredefinedFactor, the X and Y shifts
                        // converted by scale / (100 * Factor), the selected shape type id, 1 or 0
                        // for whether a shape was moved, and printValue. For example, scale 100
                        // and PredefinedFactor 2 give 50 for parameter 2.
                        if (fctn.IsFunction)
                        {
                            if (fctn.Variables.Length > 1)
                                store.AppendDefinition(fctn.Variables[1].Text, (canv.CurrentLayout.Value / (TNumber)canv.PredefinedFactor).obj.ToTerms(), new Term[] { });
                            if (fctn.Variables.Length > 2)
                                store.AppendDefinition(fctn.Variables[2].Text, (canv.CurrentLayout.Value * (TNumber)canv.CoordShift.X / (TNumber)(100f * canv.Factor)).obj.ToTerms(), new Term[] { });
                            if (fctn.Variables.Length > 3)
                                store.AppendDefinition(fctn.Variables[3].Text, (canv.CurrentLayout.Value * (TNumber)canv.CoordShift.Y / (TNumber)(100f * canv.Factor)).obj.ToTerms(), new Term[] { });

                            if (fctn.Variables.Length > 4)
                            {
                                store.AppendDefinition(fctn.Variables[4].Text, new Term[] { new Term(canv.SelectedShapeTypeId.ToString(), TermType.Number, 0) }, new Term[] { });
                            }
                            if (fctn.Variables.Length > 5)
                            {
                                store.AppendDefinition(fctn.Variables[5].Text, new Term[] { new Term(canv.IsShapeMoved() ? "1" : "0", TermType.Number, 0) }, new Term[] { });
                            }
                            
                            if (fctn.Variables.Length > 6)
                            {
                                store.AppendDefinition(fctn.Variables[6].Text, new Term[] { new Term(printValue.ToString(), TermType.Number, 0) }, new Term[] { });
                            }

                            // The call is built in postfix as f(regionName, p2, ..., pn): the
                            // region's name fills the first argument, the other parameter names
                            // refer to the definitions just appended, and funcName ends the array.
                            // Three parameters give [regionName, p2, p3, f].
                            resTerms = new Term[fctn.Variables.Length + 1];
                            int j = 0;
                            resTerms[j++] = Terms[0];
                            int i = 1;
                            while (j < fctn.Variables.Length)
                            {
                                resTerms[j++] = fctn.Variables[i];
                                i++;
                            }
                            resTerms[j++] = funcName;
                        }
                        else
                            resTerms = new Term[] { funcName };
                        TNumber res = Decision.NumericCalculation(resTerms, ref store);
                        // The shape type id is reset once the call has used it, and it is set
                        // again only if the fifth parameter reads back.
                        canv.SelectedShapeTypeId = 0;
                        // Outputs are read back from the same parameter names, inverting the
                        // conversions above. Parameter 2 left at 50 with scale 100 gives newFactor
                        // 100 / 50 = 2, and an X of 15 with scale 100 and newFactor 2 gives 15 /
                        // 100 * 100 * 2 = 30. A failed read is ignored and keeps the values read
                        // up to that point; the moved flag is not read back.
                        try
                        {
                            if (fctn.Variables.Length > 1)
                            {
                                Term[] tmpTerms = GetDefinitionByName(store, fctn.Variables[1].Text, false, new Term[] { }).Answer;
                                TNumber tmpValue = Decision.NumericCalculation(tmpTerms, ref store);
                                newFactor = (float)(canv.CurrentLayout.Value / tmpValue).obj.ToDouble();
                            }
                            if (fctn.Variables.Length > 2)
                            {
                                Term[] tmpTerms = GetDefinitionByName(store, fctn.Variables[2].Text, false, new Term[] { }).Answer;
                                TNumber tmpValue = Decision.NumericCalculation(tmpTerms, ref store);
                                x = (float)(tmpValue / canv.CurrentLayout.Value).obj.ToDouble() * 100f * newFactor;
                            }
                            if (fctn.Variables.Length > 3)
                            {
                                Term[] tmpTerms = GetDefinitionByName(store, fctn.Variables[3].Text, false, new Term[] { }).Answer;
                                TNumber tmpValue = Decision.NumericCalculation(tmpTerms, ref store);
                                y = (float)(tmpValue / canv.CurrentLayout.Value).obj.ToDouble() * 100f * newFactor;
                            }
                            if (fctn.Variables.Length > 4)
                            {
                                Term[] tmpTerms = GetDefinitionByName(store, fctn.Variables[4].Text, false, new Term[] { }).Answer;
                                TNumber tmpValue = Decision.NumericCalculation(tmpTerms, ref store);
                                canv.SelectedShapeTypeId = (long)tmpValue.obj.ToDouble();
                            }
                            if (fctn.Variables.Length > 6)
                            {
                                Term[] tmpTerms = GetDefinitionByName(store, fctn.Variables[6].Text, false, new Term[] { }).Answer;
                                TNumber tmpValue = Decision.NumericCalculation(tmpTerms, ref store);
                                // A changed print value flags the menu action at the end of
                                // OnEvaluation, and the new value is passed in on the next run.
                                requestUITask = (tmpValue != printValue);
                                printValue = tmpValue.obj.ToDouble();
                            }
                        }
                        catch { }
                        // Matrix results are in layout units, and multiplying by 100 / scale gives
                        // canvas units; scale 50 gives koeff 2, so x 3 becomes 6.
                        TNumber koeff = 100 / canv.CurrentLayout.Value;
                        // Each result row holds the template number (1-based), x, y, width and
                        // height, with an optional sixth column for visibility where non-zero
                        // means visible. These shapes go only to PredifinedPrimitives, which ToXml
                        // does not save.
                        if (res.obj is TMatrix)
                        {
                            TMatrix mxr = (TMatrix)res;
                            for (int i = 0; i < mxr.unit.GetLength(0); i++)
                            {
                                double templateId = mxr[i, 0].obj.ToDouble() - 1;
                                double x2 = (mxr[i, 1] * koeff).obj.ToDouble();
                                double y2 = (mxr[i, 2] * koeff).obj.ToDouble();
                                double width = (mxr[i, 3] * koeff).obj.ToDouble(), height = (mxr[i, 4] * koeff).obj.ToDouble();
                                double visible = 1;
                                if (mxr.unit.GetLength(1) > 5)
                                    visible = mxr[i, 5].obj.ToDouble();
                                RectangleF rect = canv.GetAbsoluteCoords((int)templateId, (float)x2, (float)y2, (float)width, (float)height);
                                Primitive prim = new Primitive(rect.X, rect.Y, rect.Width, rect.Height);
                                prim.TemplateId = (int)templateId;
                                prim.Visible = (visible != 0);
                                newVisiblePrimitives.Add(prim);
                            }
                        }
                        // For a function, the region's own definition is evaluated again after the
                        // call and rebuilds the user primitives of layout 0 and the current
                        // layout; primitives of other layouts are kept.
                        if (fctn.IsFunction)
                        {
                            Definition regionDefinition = GetDefinitionByName(store, Terms[0].Text, false, new Term[] { });
                            TNumber regionValue = Decision.NumericCalculation(regionDefinition.Answer, ref store);

                            if (regionValue.obj is TMatrix)
                            {
                                TMatrix regionMatrix = (TMatrix)regionValue.obj;
                                for (int i = canv.Primitives.Count - 1; i >= 0; i--)
                                    if (canv.Primitives[i].LayoutId == 0 || canv.Primitives[i].LayoutId == canv.CurrentLayout.Key)
                                        canv.Primitives.RemoveAt(i);
                                // Columns read here: 0 template number (1-based), 1 to 4 bounds in
                                // layout units, 5 selected flag, 6 layout id, 7 unique id, 8
                                // parameter values as a column matrix, 9 parent id. Rows of other
                                // non-zero layouts are skipped.
                                for (int i = 0; i < regionMatrix.unit.GetLength(0); i++)
                                {
                                    double layoutId = regionMatrix[i, 6].obj.ToDouble();
                                    if (layoutId != 0 && layoutId != canv.CurrentLayout.Key)
                                        continue;
                                    double templateId = regionMatrix[i, 0].obj.ToDouble() - 1;
                                    double shapeX = (regionMatrix[i, 1] * koeff).obj.ToDouble(),
                                        shapeY = (regionMatrix[i, 2] * koeff).obj.ToDouble(),
                                        shapeWidth = (regionMatrix[i, 3] * koeff).obj.ToDouble(),
                                        shapeHeight = (regionMatrix[i, 4] * koeff).obj.ToDouble();
                                    double isSelected = regionMatrix[i, 5].obj.ToDouble();
                                    double uniqueId = regionMatrix[i, 7].obj.ToDouble();
                                    double parentId = regionMatrix[i, 9].obj.ToDouble();
                                    TNumber values = regionMatrix[i, 8];
                                    RectangleF rect = canv.GetAbsoluteCoords((int)templateId, (float)shapeX, (float)shapeY, (float)shapeWidth, (float)shapeHeight);
                                    Primitive prim = new Primitive(rect.X, rect.Y, rect.Width, rect.Height);
                                    prim.TemplateId = (int)templateId;
                                    prim.LayoutId = (int)layoutId;
                                    prim.UniqueId = (int)uniqueId;
                                    // A values cell that is not a matrix yields a single value 0.
                                    if (values.obj is TMatrix)
                                    {
                                        prim.Values = new List<double>();
                                        for (int j = 0; j < ((TMatrix)values.obj).unit.GetLength(0); j++)
                                            prim.Values.Add(((TMatrix)values.obj).unit[j, 0].obj.ToDouble());
                                    }
                                    else
                                        prim.Values = new List<double>(new double[1]);
                                    prim.ParentId = (long)parentId;
                                    canv.Primitives.Add(prim);
                                    // A row with a non-zero selected flag becomes the current
                                    // shape; when several rows are selected, the last one wins.
                                    if (isSelected != 0)
                                        canv.CurrentShape = prim;
                                }
                            }
                        }

                        // Only a layout run that gets this far starts the zoom animation. The
                        // catch below reports the failure under the layout's name and leaves
                        // requestRepaint false.
                        requestRepaint = true;
                    }
                    catch
                    {
                        ShowError(new RegionException(Errors.RegionRuntime, -1, new Term(selectedPredifinedLayout, TermType.Number, 0)), -1, Term.Empty);
                    }
                // Predefined shapes are replaced on every evaluation, so a failed or unselected
                // layout leaves none.
                canv.PredifinedPrimitives.Clear();
                canv.PredifinedPrimitives.AddRange(newVisiblePrimitives);
                // Every shape is compiled, predefined ones first and then the user's. When its
                // template has a Variable, that name is first defined as a 1 x 10 matrix of the
                // shape's row, so the template's terms evaluate against this shape.
                foreach (List<Primitive> primitives in new List<Primitive>[] { canv.PredifinedPrimitives, canv.Primitives })
                    for (int i = 0; i < primitives.Count; i++)
                    {
                        Primitive primitive = primitives[i];
                        ShapeTemplate template = canv.TemplateById(primitive.TemplateId);
                        if (!string.IsNullOrEmpty(template.Shape.Variable))
                        {
                            List<Term> terms = primitive.ToTerms(this, store);
                            terms.Add(new Term(1.ToString(), TermType.Number, 0));
                            terms.Add(new Term(10.ToString(), TermType.Number, 0));
                            terms.Add(new Term(Functions.Mat, TermType.Operator, 10 + 2));
                            store.AddDefinition(template.Shape.Variable, terms.ToArray(), new Term[] { });
                        }
                        template.Shape.Compile(primitive, store);
                    }
                // The animation uses the factor and shift read back from the layout function, or
                // the canvas's own values when none were read.
                if (requestRepaint)
                    canv.StartAnimation(newFactor, x, y);
                if (requestUITask)
                    ClickMenuButton("modeller_exporttodxf");
                #endregion
            }
            else
                ShowError(new RegionException(Errors.RegionRuntime, Terms.Length - 1, Terms[Terms.Length - 1]), -1, Term.Empty);
            // The base evaluation runs on both the success path and the error path.
            base.OnEvaluation(store);
        }

        /// <summary>
        /// Repeats the per-shape compile pass of OnEvaluation, but appends each template variable's
        /// definition instead of adding it.
        /// </summary>
        private void OtherActions(Store store)
        {
            foreach (List<Primitive> primitives in new List<Primitive>[] { canv.PredifinedPrimitives, canv.Primitives })
                foreach (Primitive primitive in primitives)
                {
                    ShapeTemplate template = canv.TemplateById(primitive.TemplateId);
                    if (!string.IsNullOrEmpty(template.Shape.Variable))
                    {
                        List<Term> terms = primitive.ToTerms(this, store);
                        terms.Add(new Term(1.ToString(), TermType.Number, 0));
                        terms.Add(new Term(10.ToString(), TermType.Number, 0));
                        terms.Add(new Term(Functions.Mat, TermType.Operator, 10 + 2));
                        store.AppendDefinition(template.Shape.Variable, terms.ToArray(), new Term[] { });
                    }
                    template.Shape.Compile(primitive, store);
                }
        }

        #region Plot helpers
        /// <summary>
        /// When the exception wraps another, the inner message is taken as an index into newIMG and
        /// the error is shown at that term. The method returns whether it handled the error; a
        /// message that is not an integer makes Convert.ToInt32 throw.
        /// </summary>
        private bool PlotException(Exception ex, Term[] newIMG, bool is3D)
        {
            if (ex.InnerException != null)
            {
                int problemIndex = Convert.ToInt32(ex.InnerException.Message);
                ShowError(ex, problemIndex, newIMG[problemIndex]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluates newIMG and turns the resulting matrix into a Figure; a result whose first cell
        /// is itself a matrix is unwrapped once.
        /// </summary>
        public static Figure Calculate2DPointsMat(Term[] newIMG, Store store, int Width, int Height, double dx, double dy, double startX, double startY)
        {
            Figure points = new Figure();
            try
            {
                TMatrix tmp = (TMatrix)Decision.NumericCalculation(newIMG, ref store);
                if (tmp.unit[0, 0].obj is TMatrix) tmp = (TMatrix)tmp.unit[0, 0];
                points.Points = new Vertex[tmp.unit.GetLength(0)];
                // With two columns, each row is a point mapped by (value - start) / step - offset:
                // x 5, startX 1, dx 0.5 and Width 3 give (5 - 1) / 0.5 - 3 = 5. A NaN coordinate
                // raises UndefinedValue, which the catch below passes on.
                if (tmp.unit.GetLength(1) == 2)
                    for (int j = tmp.unit.GetLength(0) - 1; j >= 0; j--)
                    {
                        double x = tmp.unit[j, 0].obj.ToDouble();
                        double y = tmp.unit[j, 1].obj.ToDouble();
                        if (double.IsNaN(x) || double.IsNaN(y))
                            throw new RegionException(Errors.UndefinedValue, -1, null);
                        points.Points[j] = new Vertex((x - startX) / dx - Width, (y - startY) / dy - Height);
                    }
                else if (tmp.unit.GetLength(1) >= 3)
                    for (int j = tmp.unit.GetLength(0) - 1; j >= 0; j--)
                    {
                        // With three or more columns, each row is a text label from column 0, a
                        // colour from column 1 (a name or an ARGB integer), a font height from
                        // column 2 and, when there are four columns, an angle from column 3.
                        if (tmp.unit[j, 0].obj is TDouble || tmp.unit[j, 0].obj is TFraction)
                        {
                            VertexText vtxt;
                            if ((tmp.unit[j, 0].obj is TDouble) && ((TDouble)tmp.unit[j, 0].obj).isText)
                                vtxt = new VertexText(0, 0, ((TDouble)tmp.unit[j, 0].obj).Text);
                            else
                                vtxt = new VertexText(0, 0, tmp.unit[j, 0].obj.ToString(2, 15, FractionsType.Improper, false).Replace("'", "").Replace("*", " ").Replace('{', '(').Replace('}', ')'));
                            if (tmp.unit.GetLength(1) >= 2)
                            {
                                Color temp;
                                if ((tmp.unit[j, 1].obj is TDouble) && ((TDouble)tmp.unit[j, 1].obj).isText)
                                    temp = GlobalParams.GetColorByName(((TDouble)tmp.unit[j, 1].obj).Text);
                                else
                                    temp = Color.FromArgb((int)tmp.unit[j, 1].obj.ToDouble());
                                vtxt.TextColor = temp;
                            }
                            if (tmp.unit.GetLength(1) >= 3)
                            {
                                vtxt.FontHeight = (float)tmp.unit[j, 2].obj.ToDouble();
                                // A height below 1 is stored as float.MinValue instead of the
                                // small value.
                                if (vtxt.FontHeight < 1) vtxt.FontHeight = float.MinValue;
                            }
                            if (tmp.unit.GetLength(1) >= 4)
                                vtxt.Angle = (float)tmp.unit[j, 3].obj.ToDouble();

                            points.Points[j] = vtxt;
                        }
                        else
                        {
                            // A row whose first cell is neither a double nor a fraction empties
                            // the whole figure instead of dropping only that row.
                            points.Points = new Vertex[] { };
                            break;
                        }
                    }
                else
                    points.Points = new Vertex[] { };
            }
            catch (RegionException)
            {
                // RegionException reaches the caller. Any other failure, such as a result that is
                // not a matrix, is swallowed, and the Figure is returned as it stood.
                throw;
            }
            catch
            {
            }
            return points;
        }

        /// <summary>
        /// Turns a template definition into Shape objects. The answer is rebuilt from new Term
        /// objects, preprocessed and simplified symbolically; a failure there is ignored and the
        /// unsimplified terms are used.
        /// </summary>
        private List<Shape> FunctionLoader2D(Definition def, Store store)
        {
            this.ErrorText = "";
            Term[] imgLoad = def.Answer;
            Term[] tmp2 = new Term[imgLoad.Length];
            for (int i = imgLoad.Length - 1; i >= 0; i--) tmp2[i] = new Term(imgLoad[i]);
            try
            {
                tmp2 = Decision.Preprocessing(tmp2, ref store);
                tmp2 = Decision.SymbolicCalculation(tmp2, ref store);
            }
            catch { }
            // An empty expression yields null, which OnEvaluation treats as having no templates.
            if (tmp2.Length < 1) return null;
            int numberOfShapes = 0;
            Term[][] defMass = null;
            // A Sys or Line expression is split into its operands, and the last two split parts
            // are not shapes, the same trailing pair the matrix splits below skip as dimensions.
            // Any other expression is a single shape candidate.
            if (tmp2[tmp2.Length - 1].Text == Functions.Sys || tmp2[tmp2.Length - 1].Text == Functions.Line)
                if (tmp2[tmp2.Length - 1].Type == TermType.Operator)
                {
                    defMass = Manager.Expression.Split(tmp2, tmp2.Length - 1);
                    numberOfShapes = defMass.Length - 2;
                }
            if (defMass == null)
            {
                defMass = new Term[][] { tmp2 };
                numberOfShapes = defMass.Length;
            }
            List<Shape> shapes = new List<Shape>();
            // Only candidates ending in the Mat operator become shapes; the rest are skipped. A
            // split list ends with two dimension parts, so element k exists when the length
            // exceeds k + 2, which is what each length test below checks.
            for (int i = 0; i < numberOfShapes; i++)
                #region Templates assign
                if (defMass[i][defMass[i].Length - 1].Text == Functions.Mat && defMass[i][defMass[i].Length - 1].Type == TermType.Operator)
                {
                    Term[][] innerTemplate = Manager.Expression.Split(defMass[i], defMass[i].Length - 1);
                    Shape item = new Shape();
                    // Element 0 is the name with quotes removed. Element 1 holds the shape's
                    // terms, replaced by their computed value when Calculate succeeds.
                    item.Name = innerTemplate[0][0].Text.Replace("\"", "");
                    if (def.Variables.Length > 0)
                        item.Variable = def.Variables[0].Text;
                    try { innerTemplate[1] = Math.Numeric.Expression.Calculate(innerTemplate[1], store).obj.ToTerms(); }
                    catch { }
                    item.Terms = innerTemplate[1];
                    // Element 2 is the visibility, 1 by default; an error keeps the shape visible.
                    double visible = 1;
                    try
                    {
                        if (innerTemplate.Length > 4)
                            visible = Decision.NumericCalculation(innerTemplate[2], ref store).obj.ToDouble();
                    }
                    catch { }
                    item.Visible = (visible != 0);
                    // Element 3 is the default size: either a 2 x 1 matrix of width and height, or
                    // one positive number used for both. Anything else leaves 0 x 0, which
                    // OnEvaluation treats as no size given.
                    double defaultSizeWidth = 0, defaultSizeHeight = 0;
                    if (innerTemplate.Length > 5)
                    {
                        TNumber sizeCalc = Decision.NumericCalculation(innerTemplate[3], ref store);
                        if (sizeCalc.obj is TMatrix && ((TMatrix)sizeCalc.obj).unit.GetLength(0) == 2 && ((TMatrix)sizeCalc.obj).unit.GetLength(1) == 1)
                        {
                            defaultSizeWidth = ((TMatrix)sizeCalc.obj).unit[0, 0].obj.ToDouble();
                            defaultSizeHeight = ((TMatrix)sizeCalc.obj).unit[1, 0].obj.ToDouble();
                        }
                        else if (sizeCalc.obj is TDouble)
                        {
                            float size = (float)sizeCalc.obj.ToDouble();
                            if (size > 0)
                            {
                                defaultSizeWidth = size;
                                defaultSizeHeight = defaultSizeWidth;
                            }
                        }
                    }
                    // Element 4 is the coordinate origin as a 2 x 1 matrix, truncated to integers.
                    if (innerTemplate.Length > 6)
                    {
                        TNumber coordCalc = Decision.NumericCalculation(innerTemplate[4], ref store);
                        if (coordCalc.obj is TMatrix && ((TMatrix)coordCalc.obj).unit.GetLength(0) == 2 && ((TMatrix)coordCalc.obj).unit.GetLength(1) == 1)
                        {
                            double coordOriginX = ((TMatrix)coordCalc.obj).unit[0, 0].obj.ToDouble();
                            double coordOriginY = ((TMatrix)coordCalc.obj).unit[1, 0].obj.ToDouble();
                            item.CoordOrigin = new Point((int)coordOriginX, (int)coordOriginY);
                        }
                    }
                    // Element 5 is a parameter table. Its last split part gives the column count,
                    // so rows are stepped by that count, with the name in the first column, the
                    // value (0 by default) in the second and a unit factor (1 by default) in the
                    // third. A 2 x 3 table splits into 6 cells plus 2 dimensions, so j takes 0 and
                    // 3.
                    if (innerTemplate.Length > 7 && innerTemplate[5][innerTemplate[5].Length - 1].Type == TermType.Operator && innerTemplate[5][innerTemplate[5].Length - 1].Text == Functions.Mat)
                    {
                        Term[][] paramMass = Manager.Expression.Split(innerTemplate[5], innerTemplate[5].Length - 1);
                        int fieldsNumber = Convert.ToInt32(paramMass[paramMass.Length - 1][0].Text);
                        for (int j = 0; j < paramMass.Length - 2; j += fieldsNumber)
                        {
                            TNumber value = 0;
                            if (fieldsNumber > 1)
                                value = Decision.NumericCalculation(paramMass[j + 1], ref store);
                            TNumber unitFactor = 1;
                            if (fieldsNumber > 2)
                                unitFactor = Decision.NumericCalculation(paramMass[j + 2], ref store);
                            item.Params.Add(paramMass[j][0].Text.Replace("\"", ""), new ParamValue(value, value.obj.Units * unitFactor.obj.Units));
                        }
                    }
                    // Element 6 is the parent id.
                    if (innerTemplate.Length > 8)
                        item.Parent = (long)Decision.NumericCalculation(innerTemplate[6], ref store).obj.ToDouble();
                    // The size is truncated to integers only here, after all reads.
                    item.DefaultSize = new Size((int)defaultSizeWidth, (int)defaultSizeHeight);
                    shapes.Add(item);
                }
            #endregion
            return shapes;
        }

        /// <summary>
        /// Scans from the newest store entry backwards, so the latest definition of a name wins,
        /// and function and variable forms are looked up separately. When nothing matches, it
        /// returns a placeholder with an empty name and defaultValue as its answer, which callers
        /// detect by the answer length.
        /// </summary>
        private Definition GetDefinitionByName(Store store, string varName, bool isFunction, Term[] defaultValue)
        {
            Definition def = new Definition("", defaultValue, new Term[] { });
            for (int i = store.Count - 1; i >= 0; i--)
                if (store[i].IsFunction == isFunction && store[i].Name == varName)
                {
                    def = store[i];
                    break;
                }
            return def;
        }
        #endregion

        /// <summary>
        /// Clones through the copy constructor, so only what that constructor copies is carried
        /// over.
        /// </summary>
        public override RegionBase Clone()
        {
            return new ModellerRegion(this);
        }

        /// <summary>
        /// Selections are read as given and are null when absent, which the next list refresh turns
        /// into empty. Flags and the factor change only when their attribute is present; the factor
        /// accepts either a comma or the standard decimal symbol, so '1,5' and '1.5' both end up in
        /// the system separator.
        /// </summary>
        public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
        {
            selectedTemplateName = reader.GetAttribute("templates");
            selectedPredifinedLayout = reader.GetAttribute("predifinedLayout");
            selectedDependedLayout = reader.GetAttribute("dependedLayout");
            if (!string.IsNullOrEmpty(reader.GetAttribute("drawTemplates")))
                DrawTemplates = Convert.ToBoolean(reader.GetAttribute("drawTemplates"));
            if (!string.IsNullOrEmpty(reader.GetAttribute("drawScale")))
                DrawScale = Convert.ToBoolean(reader.GetAttribute("drawScale"));
            if (!string.IsNullOrEmpty(reader.GetAttribute("factor")))
                canv.UserFactor = (float)Convert.ToDouble(reader.GetAttribute("factor").Replace(',', GlobalParams.DecimalSymbolSystem).Replace(GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbolSystem));
            // Reads shape elements until the closing or empty shapes element. Each param element
            // appends a value to the shape read last, so params must follow their shape.
            while (reader.Read())
            {
                reader.MoveToContent();
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "shape")
                {
                    int templateId = 0;
                    long layoutId = 0, parentId = 0, id = -1;
                    float x = 0, y = 0, width = 0, height = 0;
                    bool selected = false;
                    if (!string.IsNullOrEmpty(reader.GetAttribute("template")))
                        templateId = Convert.ToInt32(reader.GetAttribute("template"));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("layout")))
                        layoutId = Convert.ToInt64(reader.GetAttribute("layout"));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("parent")))
                        parentId = Convert.ToInt64(reader.GetAttribute("parent"));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("uid")))
                        id = Convert.ToInt64(reader.GetAttribute("uid"));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("x")))
                        x = (float)Convert.ToDouble(reader.GetAttribute("x").Replace(',', GlobalParams.DecimalSymbolSystem).Replace(GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbolSystem));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("y")))
                        y = (float)Convert.ToDouble(reader.GetAttribute("y").Replace(',', GlobalParams.DecimalSymbolSystem).Replace(GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbolSystem));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("width")))
                        width = (float)Convert.ToDouble(reader.GetAttribute("width").Replace(',', GlobalParams.DecimalSymbolSystem).Replace(GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbolSystem));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("height")))
                        height = (float)Convert.ToDouble(reader.GetAttribute("height").Replace(',', GlobalParams.DecimalSymbolSystem).Replace(GlobalParams.DecimalSymbolStandard, GlobalParams.DecimalSymbolSystem));
                    if (!string.IsNullOrEmpty(reader.GetAttribute("selected")))
                        selected = Convert.ToBoolean(reader.GetAttribute("selected"));
                    Primitive prim = new Primitive(x, y, width, height);
                    prim.TemplateId = templateId;
                    prim.LayoutId = layoutId;
                    prim.ParentId = parentId;
                    // A uid is applied only when it is positive; otherwise the primitive keeps its
                    // constructed id.
                    if (id > 0)
                        prim.UniqueId = id;
                    canv.Primitives.Add(prim);
                    if (selected)
                        canv.CurrentShape = prim;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "param")
                    canv.Primitives[canv.Primitives.Count - 1].Values.Add(XmlConvert.ToSingle(reader.ReadString()));
                else if ((reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement) && reader.Name == "shapes")
                    break;
            }
            // The base region reads its part after the shapes.
            base.FromXml(reader, parsingContext);
        }

        /// <summary>
        /// Writes only non-empty selections, and writes the flags only when they are false, so an
        /// absent drawTemplates or drawScale attribute leaves the canvas value unchanged on
        /// reading. The factor is always written, with the standard decimal symbol.
        /// </summary>
        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
        {
            if (!string.IsNullOrEmpty(selectedTemplateName))
                writer.WriteAttributeString("templates", selectedTemplateName);
            if (!string.IsNullOrEmpty(selectedPredifinedLayout))
                writer.WriteAttributeString("predifinedLayout", selectedPredifinedLayout);
            if (!string.IsNullOrEmpty(selectedDependedLayout))
                writer.WriteAttributeString("dependedLayout", selectedDependedLayout);
            writer.WriteAttributeString("factor", canv.UserFactor.ToString().Replace(GlobalParams.DecimalSymbolSystem, GlobalParams.DecimalSymbolStandard));
            if (!DrawTemplates)
                writer.WriteAttributeString("drawTemplates", DrawTemplates.ToString().ToLower());
            if (!DrawScale)
                writer.WriteAttributeString("drawScale", DrawScale.ToString().ToLower());
            // Only user primitives are saved, because predefined ones are rebuilt by evaluation.
            // Layout and parent are written only when non-zero, matching the 0 defaults FromXml
            // uses, and each value is written as a float param element.
            writer.WriteStartElement("shapes");
            foreach (Primitive item in canv.Primitives)
            {
                writer.WriteStartElement("shape");
                writer.WriteAttributeString("template", item.TemplateId.ToString());
                if (item.LayoutId != 0)
                    writer.WriteAttributeString("layout", item.LayoutId.ToString());
                if (item.ParentId != 0)
                    writer.WriteAttributeString("parent", item.ParentId.ToString());
                writer.WriteAttributeString("uid", item.UniqueId.ToString());
                writer.WriteAttributeString("x", item.Bounds.X.ToString().Replace(GlobalParams.DecimalSymbolSystem, GlobalParams.DecimalSymbolStandard));
                writer.WriteAttributeString("y", item.Bounds.Y.ToString().Replace(GlobalParams.DecimalSymbolSystem, GlobalParams.DecimalSymbolStandard));
                writer.WriteAttributeString("width", item.Bounds.Width.ToString().Replace(GlobalParams.DecimalSymbolSystem, GlobalParams.DecimalSymbolStandard));
                writer.WriteAttributeString("height", item.Bounds.Height.ToString().Replace(GlobalParams.DecimalSymbolSystem, GlobalParams.DecimalSymbolStandard));
                if (item == canv.CurrentShape)
                    writer.WriteAttributeString("selected", "true");
                if (item.Values.Count > 0)
                    foreach (float value in item.Values)
                        writer.WriteElementString("param", value.ToString().Replace(GlobalParams.DecimalSymbolSystem, GlobalParams.DecimalSymbolStandard));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            // The base region writes its part after the shapes element is closed.
            base.ToXml(writer, parsingContext);
        }
        #endregion
    }
}
