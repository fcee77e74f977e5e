/*
 * Modal, fixed-size options dialog for opening an Excel workbook. It offers a worksheet drop-down
 * and four checkboxes: units, descriptions, moving equations to the collapsed area, and taking the
 * title from the first string. OK and Cancel set DialogResult, which closes the dialog when it is
 * shown with ShowDialog; callers then read the internal controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelFileType
{
    public class Options : Form
    {
        private IContainer components;
        private Button btnCancel;
        private Button btnOK;
        private Label lblWorksheet;
        private Label lblUnits;
        private Label lblDescriptions;
        private Label lblCollapsedArea;
        private Label lblWorksheetTitle;
        /// <summary>
        /// Nothing here fills this list, so the caller must add the worksheet names.
        /// </summary>
        internal ComboBox cbWorksheets;
        internal CheckBox cbDescriptions;
        internal CheckBox cbCollapsedArea;
        internal CheckBox cbWorksheetTitle;
        internal CheckBox cbUnits;

        public Options()
        {
            InitializeComponent();
        }
        private void Options_Load(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The base Form.Dispose still releases the child controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnCancel = new Button();
            this.btnOK = new Button();
            this.lblWorksheet = new Label();
            this.cbWorksheets = new ComboBox();
            this.lblUnits = new Label();
            this.cbDescriptions = new CheckBox();
            this.cbCollapsedArea = new CheckBox();
            this.cbWorksheetTitle = new CheckBox();
            this.lblDescriptions = new Label();
            this.lblCollapsedArea = new Label();
            this.lblWorksheetTitle = new Label();
            this.cbUnits = new CheckBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(295, 139);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(214, 139);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // lblWorksheet
            // 
            this.lblWorksheet.AutoSize = true;
            this.lblWorksheet.Location = new Point(12, 15);
            this.lblWorksheet.Name = "lblWorksheet";
            this.lblWorksheet.Size = new Size(98, 13);
            this.lblWorksheet.TabIndex = 2;
            this.lblWorksheet.Text = "Worksheet to open";
            // 
            // cbWorksheets
            // 
            this.cbWorksheets.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbWorksheets.FormattingEnabled = true;
            this.cbWorksheets.Location = new Point(190, 12);
            this.cbWorksheets.Name = "cbWorksheets";
            this.cbWorksheets.Size = new Size(180, 21);
            this.cbWorksheets.TabIndex = 3;
            // 
            // lblUnits
            // 
            this.lblUnits.AutoSize = true;
            this.lblUnits.Location = new Point(12, 40);
            this.lblUnits.Name = "lblUnits";
            this.lblUnits.Size = new Size(93, 13);
            this.lblUnits.TabIndex = 4;
            this.lblUnits.Text = "Try to define Units";
            // 
            // cbDescriptions
            // 
            this.cbDescriptions.AutoSize = true;
            this.cbDescriptions.Location = new Point(355, 63);
            this.cbDescriptions.Name = "cbDescriptions";
            this.cbDescriptions.Size = new Size(15, 14);
            this.cbDescriptions.TabIndex = 6;
            this.cbDescriptions.UseVisualStyleBackColor = true;
            // 
            // cbCollapsedArea
            // 
            this.cbCollapsedArea.AutoSize = true;
            this.cbCollapsedArea.Location = new Point(355, 86);
            this.cbCollapsedArea.Name = "cbCollapsedArea";
            this.cbCollapsedArea.Size = new Size(15, 14);
            this.cbCollapsedArea.TabIndex = 7;
            this.cbCollapsedArea.UseVisualStyleBackColor = true;
            // 
            // cbWorksheetTitle
            // 
            this.cbWorksheetTitle.AutoSize = true;
            this.cbWorksheetTitle.Location = new Point(355, 109);
            this.cbWorksheetTitle.Name = "cbWorksheetTitle";
            this.cbWorksheetTitle.Size = new Size(15, 14);
            this.cbWorksheetTitle.TabIndex = 8;
            this.cbWorksheetTitle.UseVisualStyleBackColor = true;
            // 
            // lblDescriptions
            // 
            this.lblDescriptions.AutoSize = true;
            this.lblDescriptions.Location = new Point(12, 63);
            this.lblDescriptions.Name = "lblDescriptions";
            this.lblDescriptions.Size = new Size(127, 13);
            this.lblDescriptions.TabIndex = 9;
            this.lblDescriptions.Text = "Try to define Descriptions";
            // 
            // lblCollapsedArea
            // 
            this.lblCollapsedArea.AutoSize = true;
            this.lblCollapsedArea.Location = new Point(12, 86);
            this.lblCollapsedArea.Name = "lblCollapsedArea";
            this.lblCollapsedArea.Size = new Size(169, 13);
            this.lblCollapsedArea.TabIndex = 10;
            this.lblCollapsedArea.Text = "Move equations to Collapsed Area";
            // 
            // lblWorksheetTitle
            // 
            this.lblWorksheetTitle.AutoSize = true;
            this.lblWorksheetTitle.Location = new Point(12, 109);
            this.lblWorksheetTitle.Name = "lblWorksheetTitle";
            this.lblWorksheetTitle.Size = new Size(192, 13);
            this.lblWorksheetTitle.TabIndex = 11;
            this.lblWorksheetTitle.Text = "Use first string to define worksheet Title";
            // 
            // cbUnits
            // 
            this.cbUnits.AutoSize = true;
            this.cbUnits.Location = new Point(355, 40);
            this.cbUnits.Name = "cbUnits";
            this.cbUnits.Size = new Size(15, 14);
            this.cbUnits.TabIndex = 5;
            this.cbUnits.UseVisualStyleBackColor = true;
            // 
            // Options
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(382, 174);
            this.Controls.Add(this.lblWorksheetTitle);
            this.Controls.Add(this.lblCollapsedArea);
            this.Controls.Add(this.lblDescriptions);
            this.Controls.Add(this.cbWorksheetTitle);
            this.Controls.Add(this.cbCollapsedArea);
            this.Controls.Add(this.cbDescriptions);
            this.Controls.Add(this.cbUnits);
            this.Controls.Add(this.lblUnits);
            this.Controls.Add(this.cbWorksheets);
            this.Controls.Add(this.lblWorksheet);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Options";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Options";
            this.Load += new EventHandler(this.Options_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
