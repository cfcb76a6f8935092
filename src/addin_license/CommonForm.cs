/*
 * A topmost fixed dialog laid out when it loads: the label at the top, the text box below it only
 * if the caller made it visible, then OK and Cancel right-aligned under the widest of these.
 * Callers set texts, visibility and each button's DialogResult before showing it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ValneRia
{
    /// <summary>
    /// アドイン共通のメッセージ画面。OK/キャンセルボタンと、必要なときだけ表示するテキストボックスを持ちます。
    /// </summary>
    [ComVisible(false)]
    public class CommonForm : Form
    {
        public Label Label;
        public TextBox TextBox;
        public Label TextBoxWidthDummy;
        public Button OK_Btn;
        public Button Cancel_Btn;
        public DialogResult OK_Btn_Result { get; set; } = DialogResult.OK;
        public DialogResult Cancel_Btn_Result { get; set; } = DialogResult.Cancel;
        internal LicenseFormatter licenseFormatter = null;
        private IContainer components = null;

        public CommonForm()
        {
            InitializeComponent();
        }

        private void CommonForm_Load(object sender, EventArgs e)
        {
            const int FormMargin = 12;
            const int TextMargin = 6;

            Label.Left = FormMargin;
            Label.Top = FormMargin;
            int os = Label.Bottom;
            int w = Label.Width;

            // 呼出し元が表示させたときだけテキストボックスを配置する
            if (TextBox.Visible)
            {
                // The hidden auto-sized dummy label's width, set by whatever text it holds,
                // becomes the text box width.
                TextBox.Width = TextBoxWidthDummy.Width;
                TextBox.Left = FormMargin;
                TextBox.Top = os + TextMargin;
                os = TextBox.Bottom;
                w = Math.Max(w, TextBox.Width);
            }

            // The width never goes below both buttons plus the gap, which is 166 with default
            // sizes.
            w = Math.Max(w, OK_Btn.Width + TextMargin + Cancel_Btn.Width);
            OK_Btn.Top = Cancel_Btn.Top = os + FormMargin;
            Cancel_Btn.Left = FormMargin + w - Cancel_Btn.Width;
            // With Cancel hidden, OK takes its place: for w=200 and 80-wide buttons, Cancel sits
            // at 132 and OK at 46, or OK alone sits at 132.
            OK_Btn.Left = (Cancel_Btn.Visible ? Cancel_Btn.Left - TextMargin : FormMargin + w) - OK_Btn.Width;

            ClientSize = new Size(w + FormMargin * 2, OK_Btn.Bottom + FormMargin);
            CenterToScreen();
        }

        private void OK_Btn_Click(object sender, EventArgs e)
        {
            DialogResult = OK_Btn_Result;
        }

        private void Cancel_Btn_Click(object sender, EventArgs e)
        {
            DialogResult = Cancel_Btn_Result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CommonForm));
            Label = new Label();
            TextBox = new TextBox();
            TextBoxWidthDummy = new Label();
            OK_Btn = new Button();
            Cancel_Btn = new Button();
            SuspendLayout();
            // 
            // Label
            // 
            Label.AutoSize = true;
            Label.MaximumSize = new Size(480, 0);
            Label.Location = new Point(12, 12);
            Label.Name = "Label";
            Label.TabIndex = 0;
            // 
            // TextBox
            // 
            TextBox.BackColor = SystemColors.ButtonHighlight;
            TextBox.BorderStyle = BorderStyle.FixedSingle;
            TextBox.Location = new Point(12, 40);
            TextBox.Name = "TextBox";
            TextBox.ReadOnly = true;
            TextBox.TabIndex = 1;
            TextBox.TextAlign = HorizontalAlignment.Center;
            TextBox.Visible = false;
            // 
            // TextBoxWidthDummy
            // 
            TextBoxWidthDummy.AutoSize = true;
            TextBoxWidthDummy.Name = "TextBoxWidthDummy";
            TextBoxWidthDummy.Visible = false;
            // 
            // OK_Btn
            // 
            OK_Btn.BackColor = SystemColors.ControlLight;
            OK_Btn.Cursor = Cursors.Hand;
            OK_Btn.FlatAppearance.BorderSize = 0;
            OK_Btn.FlatAppearance.MouseDownBackColor = Color.PaleGoldenrod;
            OK_Btn.FlatAppearance.MouseOverBackColor = Color.LemonChiffon;
            OK_Btn.FlatStyle = FlatStyle.Flat;
            OK_Btn.Name = "OK_Btn";
            OK_Btn.Size = new Size(80, 25);
            OK_Btn.TabIndex = 2;
            OK_Btn.Text = "OK";
            OK_Btn.UseVisualStyleBackColor = false;
            OK_Btn.Click += OK_Btn_Click;
            // 
            // Cancel_Btn
            // 
            Cancel_Btn.BackColor = SystemColors.ControlLight;
            Cancel_Btn.Cursor = Cursors.Hand;
            Cancel_Btn.FlatAppearance.BorderSize = 0;
            Cancel_Btn.FlatAppearance.MouseDownBackColor = Color.PaleGoldenrod;
            Cancel_Btn.FlatAppearance.MouseOverBackColor = Color.LemonChiffon;
            Cancel_Btn.FlatStyle = FlatStyle.Flat;
            Cancel_Btn.Name = "Cancel_Btn";
            Cancel_Btn.Size = new Size(80, 25);
            Cancel_Btn.TabIndex = 3;
            Cancel_Btn.Text = "Cancel";
            Cancel_Btn.UseVisualStyleBackColor = false;
            Cancel_Btn.Click += Cancel_Btn_Click;
            // 
            // CommonForm
            // 
            AcceptButton = OK_Btn;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = SystemColors.ButtonHighlight;
            ClientSize = new Size(300, 100);
            Controls.Add(Label);
            Controls.Add(TextBox);
            Controls.Add(TextBoxWidthDummy);
            Controls.Add(OK_Btn);
            Controls.Add(Cancel_Btn);
            Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CommonForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Load += CommonForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
