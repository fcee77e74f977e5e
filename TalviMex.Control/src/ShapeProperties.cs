/*
 * A dialog that stacks one row per numeric property, each a label, a text box and a unit combo
 * box, and converts values between coordinates and displayed units. AddProperty converts a
 * coordinate value with CoordsToScale, builds the row and grows the form. GetProperty reads a
 * row's text back through ScaleToCoords. The rows share the props dictionary, the running y offset
 * and DefaultScale. DefaultScale should be set before either call whenever customParam is false,
 * because both conversions use it then.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

namespace TalviMex.Control
{
	public class ShapeProperties : Form
	{
			public ShapeProperties()
			{
				this.InitializeComponent();
			}

			public ShapeProperties(string shapeName)
        : this()
			{
				base.Text = shapeName + " - Properties";
			}

			/// <summary>
			/// An unknown title gives 0 and an index of -1. Otherwise the text is converted with
			/// the row's current unit, which changes whenever the user picks another unit.
			/// </summary>
			public float GetProperty(string title, out int unitSelectedIndex)
			{
				ShapeProperty shapeProperty;

				if (this.props.TryGetValue(title, out shapeProperty))
				{
					unitSelectedIndex = shapeProperty.cbb.SelectedIndex;
					return this.ScaleToCoords(shapeProperty.tb.Text, shapeProperty.initTerms, shapeProperty.customParam);
				}
				
				unitSelectedIndex = -1;
				return 0f;
			}

			public void AddProperty(string title, float value, MItem initTerms, int selIndx, bool customParam)
			{
				// A duplicate title shows a message and adds no row.
				if (this.props.ContainsKey(title))
				{
					MessageBox.Show("Object properties must have unique titles.");
					return;
				}

				TNumber tNumber;
				
				// If the conversion throws, the property is left out without any message.
				try
				{
					tNumber = this.CoordsToScale(value, initTerms, customParam);
				}
				catch
				{
					return;
				}

				int ydist = 24;
				
				// The height is set from y before y advances, and the width is fixed before the
				// row is built, because ShapeProperty places its combo box from
				// form.ClientSize.Width. For the first row, with y at 10 and the button height at
				// 23: 10 + 23 + 16 + 24 = 73.
				base.ClientSize = new Size(365, (this.y + this.btnOk.Height) + 16 + ydist);
				this.props.Add(title, new ShapeProperty(initTerms, this, title, (float)tNumber.obj.ToDouble(), this.y, customParam, selIndx));
				this.y += ydist;
				// Both buttons stay right-aligned with a 10 pixel gap and sit 6 pixels below the
				// last row.
				this.btnCancel.Location = new Point(base.ClientSize.Width - this.btnCancel.Width - 10, this.y + 6);
				this.btnOk.Location = new Point(this.btnCancel.Left - this.btnOk.Width - 10, this.y + 6);
			}

			private void btnOk_Click(object sender, EventArgs e)
			{
				base.DialogResult = DialogResult.OK;
			}

			/// <summary>
			/// Builds a term list with each operator after its operands and computes value × unit,
			/// then ÷ DefaultScale unless customParam is set. With value 50, unit 1 and
			/// DefaultScale 10, the result is 5. A custom parameter with unit 1 returns the value
			/// unchanged.
			/// </summary>
			public TNumber CoordsToScale(float value, MItem initTerms, bool customParam)
			{
				if (initTerms != 1d || !customParam)
				{
					List<Term> terms = new List<Term>();

					terms.Add(new Term(MathMethods.LongNumber(value), TermType.Constant, 0));
					terms.AddRange(initTerms.ToTerms());
					terms.Add(new Term("*", TermType.Operator, 2));

					if (!customParam)
					{
						terms.Add(new Term(this.DefaultScale.ToString(), TermType.Constant, 0));
						terms.Add(new Term("/", TermType.Operator, 2));
					}

					Store store = new Store();
					return Decision.NumericCalculation(terms.ToArray(), ref store);
				}
				else
					return new TNumber(value, 1.0);
			}

			/// <summary>
			/// Computes text × unit × DefaultScale, or only text × unit for custom parameters. With
			/// text "5", unit 1 and DefaultScale 10, the result is 50, which reverses the
			/// CoordsToScale example.
			/// </summary>
			public float ScaleToCoords(string value, MItem initTerms, bool customParam)
			{
				if (initTerms != 1d || !customParam)
				{
					List<Term> terms = new List<Term>();

					// Replacing both ',' and '.' with the application's decimal symbol accepts
					// either separator.
					terms.Add(new Term(value.Replace(',', GlobalParams.DecimalSymbol).Replace('.', GlobalParams.DecimalSymbol), TermType.Constant, 0));
					terms.AddRange(initTerms.ToTerms());
					terms.Add(new Term("*", TermType.Operator, 2));

					if (!customParam)
					{
						terms.Add(new Term(this.DefaultScale.ToString().Replace(',', GlobalParams.DecimalSymbol).Replace('.', GlobalParams.DecimalSymbol), TermType.Constant, 0));
						terms.Add(new Term("*", TermType.Operator, 2));
					}

					Store store = new Store();
					return (float) Decision.NumericCalculation(terms.ToArray(), ref store).obj.ToDouble();
				}
				else
					return (float) Convert.ToDouble(value.Replace(GlobalParams.DecimalSymbol, GlobalParams.DecimalSymbolSystem));
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing && (this.components != null))
				{
					this.components.Dispose();
				}
				base.Dispose(disposing);
			}
			private void InitializeComponent()
			{
				this.btnOk = new System.Windows.Forms.Button();
				this.btnCancel = new System.Windows.Forms.Button();
				this.SuspendLayout();
				// 
				// btnOk
				// 
				this.btnOk.Location = new System.Drawing.Point(126, 227);
				this.btnOk.Name = "btnOk";
				this.btnOk.Size = new System.Drawing.Size(75, 23);
				this.btnOk.TabIndex = 0;
				this.btnOk.Text = "OK";
				this.btnOk.UseVisualStyleBackColor = true;
				this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
				// 
				// btnCancel
				// 
				this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
				this.btnCancel.Location = new System.Drawing.Point(207, 227);
				this.btnCancel.Name = "btnCancel";
				this.btnCancel.Size = new System.Drawing.Size(75, 23);
				this.btnCancel.TabIndex = 0;
				this.btnCancel.Text = "Cancel";
				this.btnCancel.UseVisualStyleBackColor = true;
				// 
				// ShapeProperties
				// 
				this.AcceptButton = this.btnOk;
				this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
				this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
				this.CancelButton = this.btnCancel;
				this.ClientSize = new System.Drawing.Size(294, 262);
				this.Controls.Add(this.btnCancel);
				this.Controls.Add(this.btnOk);
				this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
				this.MaximizeBox = false;
				this.MinimizeBox = false;
				this.Name = "ShapeProperties";
				this.ShowInTaskbar = false;
				this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
				this.Text = "Shape Properties";
				this.ResumeLayout(false);
			}

			/// <summary>
			/// Vertical position of the next row: it starts at 10 and grows by 24 for each added
			/// property.
			/// </summary>
			private int y = 10;
	
			public float DefaultScale;

			private IContainer components = null;
			
			private Button btnOk;
			private Button btnCancel;

			/// <summary>
			/// Rows keyed by title; AddProperty keeps the titles unique.
			/// </summary>
			private Dictionary<string, ShapeProperty> props = new Dictionary<string, ShapeProperty>();

			/// <summary>
			/// One row of controls. initTerms is the unit in which the text box's number is
			/// currently expressed.
			/// </summary>
			private class ShapeProperty
			{
				public ShapeProperty(MItem initTerms, Form form, string title, float value, int y, bool customParam, int selIndx)
				{
					this.customParam = customParam;
					this.initTerms = initTerms;
					
					this.lbl.Text = title;
					this.tb.Text = MathMethods.LongNumber(System.Math.Round(value, 5)).Replace(',', GlobalParams.DecimalSymbol).Replace('.', GlobalParams.DecimalSymbol);
					this.lbl.Location = new Point(10, y + 2);
					this.lbl.Size = new Size(165, this.lbl.Height);

					// For a row with a unit, the combo lists equivalent units, starts on the first
					// one, and initTerms becomes that first unit.
					if (initTerms != Constants.One)
					{
						this.possibleUnits = GetListOfUnits(initTerms);
						
						foreach (MItem item in this.possibleUnits)
						{
							this.cbb.Items.Add(item.ToString().Replace("'", "").Replace("*", " ").Replace("{", "(").Replace("}", ")"));
						}
						this.cbb.SelectedIndex = 0;
						this.initTerms = this.possibleUnits[this.cbb.SelectedIndex];
						this.cbb.DropDownStyle = ComboBoxStyle.DropDownList;
						this.cbb.SelectedIndexChanged += new EventHandler(cbb_SelectedIndexChanged);
					}
					else
					{
						// A unitless row hides its combo box, and the text box takes over its
						// space.
						this.cbb.SelectedText = "1";
						this.cbb.Enabled = false;
						this.cbb.Visible = false;
					}

					this.cbb.Size = new Size(65, this.cbb.Height);
					this.cbb.Location = new Point(form.ClientSize.Width - this.cbb.Width - 10, y);

					// For a hidden combo, extraWidth is 65 + 5 = 70, giving a text box 180 wide.
					// Its left edge is W − 75 − 180 − 5 + 70 = W − 190, so it ends at W − 10, the
					// combo's right edge.
					int extraWidth = this.cbb.Visible ? 0 : this.cbb.Width + 5;
					this.tb.Size = new Size(110 + extraWidth, this.tb.Height);
					this.tb.Location = new Point(cbb.Left - this.tb.Width - 5 + extraWidth, y);
					this.tb.Validating += new System.ComponentModel.CancelEventHandler(tb_Validating);

					form.Controls.Add(this.tb);
					form.Controls.Add(this.cbb);
					form.Controls.Add(this.lbl);

					// A stored unit index is applied only if the list holds it, so unitless rows
					// with an empty list skip it. Calling the handler converts the text into that
					// unit.
					if (selIndx > -1)
					{
						if (this.cbb.Items.Count > selIndx)
						{
							this.cbb.SelectedIndex = selIndx;
							this.cbb_SelectedIndexChanged(this.cbb, null);
						}
					}
				}

				/// <summary>
				/// Rewrites the text as text × old unit ÷ newly selected unit, then records the new
				/// unit. For example, 2 in a unit worth 1000 of the new one becomes 2000.
				/// </summary>
				private void cbb_SelectedIndexChanged(object sender, EventArgs e)
				{
					Store store = new Store();
					List<Term> terms = new List<Term>();

					terms.Add(new Term(this.tb.Text, TermType.Constant, 0));
					terms.AddRange(initTerms.ToTerms());
					terms.Add(new Term("*", TermType.Operator, 2));
					terms.AddRange(this.possibleUnits[this.cbb.SelectedIndex].ToTerms());
					terms.Add(new Term("/", TermType.Operator, 2));
					
					TNumber number = Decision.NumericCalculation(terms.ToArray(), ref store);
					this.tb.Text = MathMethods.LongNumber(number.obj.ToDouble());
					this.initTerms = this.possibleUnits[this.cbb.SelectedIndex];
					this.tb.Focus();
					this.tb.SelectAll();
				}

				/// <summary>
				/// Text that does not parse as a decimal, after the decimal symbol is swapped,
				/// cancels the focus change and selects the text.
				/// </summary>
				private void tb_Validating(object sender, System.ComponentModel.CancelEventArgs e)
				{
					decimal b;

					if (!decimal.TryParse(this.tb.Text.Replace(GlobalParams.DecimalSymbol, GlobalParams.DecimalSymbolSystem), out b))
					{
						e.Cancel = true;
						this.tb.SelectAll();
					}
				}

				/// <summary>
				/// Divides initial by the units of each built-in linear unit that has a relation,
				/// and keeps a quotient as the best so far if its term list is shorter. A quotient
				/// equal to the constant 1 means initial is that unit, so every built-in unit of
				/// the same Type is listed and the search stops.
				/// </summary>
				public static List<MItem> GetListOfUnits(MItem initial)
				{
					List<MItem> result = new List<MItem>();

					if (initial != Constants.One)
					{
						string foundType = string.Empty;
						MItem current = initial;
						Store store = new Store();

						//convert to basis units:
						foreach (var pair in UnitInfo.BuiltInUnitsLinear)
						{
							if (pair.Value.Relation != null)
							{
								MItem baseRelation = initial / Decision.NumericCalculation(pair.Value.Relation, ref store).obj.Units;

								// Until a candidate is found, a quotient must be more than two
								// terms shorter than initial to count as better.
								int compare = 0;
								if (string.IsNullOrEmpty(foundType))
									compare = 2;

								Term[] terms1 = Converter.ToTermsStandard(Converter.CorrectExpressionString(baseRelation.ToString(), GlobalParams.DecimalSymbol, GlobalParams.DecimalSymbolStandard, GlobalParams.ArgumentsSeparator, GlobalParams.ArgumentsSeparatorStandard));
								Term[] terms2 = Converter.ToTermsStandard(Converter.CorrectExpressionString(current.ToString(), GlobalParams.DecimalSymbol, GlobalParams.DecimalSymbolStandard, GlobalParams.ArgumentsSeparator, GlobalParams.ArgumentsSeparatorStandard));

								bool isBetter = terms1.Length + compare < terms2.Length;
								bool isOne = terms1.Length == 1 && terms1[0].Type == TermType.Constant && terms1[0].Text == "1";
								
								if (isBetter || isOne)
								{
									foundType = pair.Key;
									current = baseRelation;

									if (isOne)
									{
										foreach (var pair2 in UnitInfo.BuiltInUnitsLinear)
										{
											if (pair2.Value.Type == pair.Value.Type)
												result.Add(new MItem(pair2.Key));
										}
										break;
									}
								}
							}
						}

					}
					// With no match, the list holds only initial, so the combo always has at least
					// one entry.
					if (result.Count == 0)
						result.Add(initial);

					return result;
				}

				public bool customParam = false;

				public MItem initTerms;

				public List<MItem> possibleUnits;

				public Label lbl = new Label();

				public TextBox tb = new TextBox();

				public ComboBox cbb = new ComboBox();
			}
	}
}
