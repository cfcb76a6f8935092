/*
 * Runs a license registration dialog where the user types a regular license code, asks for a trial
 * license, opens the purchase page in the browser, or closes the dialog while saving a "don't ask
 * at startup" choice. The Load handler fills every label from licenseMessages, attaches a
 * LicenseFormatter to the input box and lays out the controls top to bottom from fixed margins and
 * the font size. FormClosed drops the formatter again. The caller must set AppLiStatus before any
 * button is clicked, because all three button handlers call it directly. A successful regular or
 * trial registration sets DialogResult to OK and closes the dialog, while the Close button sets
 * Cancel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;
using ValneRia;

namespace ValneRia
{
    [ComVisible(false)]
    public class LicenseRegistry:Form
    {
        /// <summary>
        /// Null until Load runs and null again after FormClosed, yet both LicenseInput_TextChanged
        /// and RegularLicenseBtn_Click dereference it.
        /// </summary>
        private LicenseFormatter licenseFormatter = null;
        private readonly string appName = "";
        private readonly LicenseNatives licenseNatives = null;
        private readonly LicenseMessages licenseMessages = null;
        internal AppLicenseStatus AppLiStatus = null;
        /// <summary>
        /// One field is shared by both hover handlers: HoverIn saves the entered button's border
        /// colour here and HoverOut writes it back.
        /// </summary>
        private Color HoverBtnFrame = new Color();
        private IContainer components;
        private Button TrialLicenseBtn;
        private TextBox LicenseInput;
        private Button RegularLicenseBtn;
        private LinkLabel PurchasePageLink;
        private PictureBox RegularLicenseFrame;
        private Label TxtPleaseEnterLic;
        private PictureBox TrialLicenseFrame;
        private Button CloseRegDialog;
        private CheckBox DontAsk;

        //使アプリケーションが表示するライセンス登録画面の形態
        internal ULIC FormType = ULIC.ULIC_INVOKE_ON;
        private readonly Color Goldenrod = Color.Goldenrod;
        
        internal LicenseRegistry(string appName, LicenseNatives licenseNatives, LicenseMessages licenseMessages)
        {
            this.appName = appName;
            this.licenseNatives = licenseNatives;
            this.licenseMessages = licenseMessages;
            InitializeComponent();
        }

        private void LicenseRegistry_Load(object sender, EventArgs e)
        {
            licenseFormatter = new LicenseFormatter(LicenseInput);

            Text = licenseMessages.FormParts("FormTitle").Replace("[ProductName]", appName);
            TxtPleaseEnterLic.Text = licenseMessages.FormParts("PleaseEnterLic");
            RegularLicenseBtn.Text = licenseMessages.FormParts("RegularLicenseBtn");
            TrialLicenseBtn.Text = licenseMessages.FormParts("TrialLicenseBtn");
            PurchasePageLink.Text = licenseMessages.FormParts("PurchasePageLink");
            DontAsk.Text = licenseMessages.FormParts("DontAsk");
            CloseRegDialog.Text = licenseMessages.FormParts("CloseRegDialog");

            const int FormMargin = 12;
            const int TextMargin = 6;
            const int VertMargin = 12;

            int os;

            // Starting width for the input box is the font size times 37.5, so 9 pt gives 337
            // after truncation.
            int w = (int)(Font.SizeInPoints * 25 * 1.5);
            RegularLicenseFrame.Left = FormMargin;
            int t1 = DontAsk.Width + TextMargin + CloseRegDialog.Width;
            int t2 = w + VertMargin * 2;
            // The frame takes the larger of the bottom row width (checkbox, gap, Close button) and
            // the input width plus 12 px on each side. With designer sizes t1 = 206 + 6 + 64 = 276
            // and t2 = 337 + 24 = 361, so the width is 361.
            RegularLicenseFrame.Width = Math.Max(t1, t2);
            // Recomputed so the input fills the possibly widened frame minus the 12 px side
            // margins.
            w = RegularLicenseFrame.Width - VertMargin * 2;
            RegularLicenseFrame.Top = FormMargin;
            // os carries the running y-coordinate, and each control is placed just below the
            // previous one's bottom.
            os = RegularLicenseFrame.Top;
            TxtPleaseEnterLic.Top = os + TextMargin;
            TxtPleaseEnterLic.Left = RegularLicenseFrame.Left + TextMargin;

            os = TxtPleaseEnterLic.Bottom;
            LicenseInput.Width = w;
            LicenseInput.Left = RegularLicenseFrame.Left + VertMargin;
            LicenseInput.Top = os + TextMargin;
            os = LicenseInput.Bottom + VertMargin;

            RegularLicenseBtn.Top = os + TextMargin;
            RegularLicenseBtn.Left = RegularLicenseFrame.Left + (RegularLicenseFrame.Width - RegularLicenseBtn.Width) / 2;
            os = RegularLicenseBtn.Bottom;
            PurchasePageLink.Top = os + TextMargin;
            // Right-aligns the link inside the frame with a 6 px inset.
            PurchasePageLink.Left = RegularLicenseFrame.Right - (PurchasePageLink.Width + TextMargin);
            os = PurchasePageLink.Bottom;
            // TextMargin / 3 is integer division, giving 2 px of padding under the link.
            RegularLicenseFrame.Height = (os + TextMargin / 3) - RegularLicenseFrame.Top;
            os = RegularLicenseFrame.Bottom;

            TrialLicenseFrame.Top = os + TextMargin;
            TrialLicenseFrame.Left = FormMargin;
            TrialLicenseFrame.Width = RegularLicenseFrame.Width;
            os = TrialLicenseFrame.Top;
            TrialLicenseBtn.Top = os + TextMargin;
            TrialLicenseBtn.Left = TrialLicenseFrame.Left + (TrialLicenseFrame.Width - TrialLicenseBtn.Width) / 2;
            os = TrialLicenseBtn.Bottom;
            TrialLicenseFrame.Height = os + TextMargin - TrialLicenseFrame.Top;
            os = TrialLicenseFrame.Bottom;

            CloseRegDialog.Top = os + TextMargin;
            CloseRegDialog.Left = TrialLicenseFrame.Right - CloseRegDialog.Width;
            // Bottom-aligns the checkbox with the Close button in the same row.
            DontAsk.Top = CloseRegDialog.Bottom - DontAsk.Height;
            DontAsk.Left = TrialLicenseFrame.Left;
            DontAsk.Checked = licenseNatives.GetInvoke() == ULIC.ULIC_INVOKE_OFF;

            os = CloseRegDialog.Bottom;
            // Height minus ClientSize.Height is the title bar and border height, so the window
            // ends up fitting the content plus the bottom margin. The width line applies the same
            // idea.
            Height = Height - ClientSize.Height + os + FormMargin;
            Width = Width - ClientSize.Width + RegularLicenseFrame.Width + FormMargin * 2;
            CenterToScreen();
        }

        private void LicenseRegistry_FormClosed(object sender, FormClosedEventArgs e)
        {
            licenseFormatter = null;
        }

        private void UseTrial_Click(object sender, EventArgs e)
        {
            // Whatever the result, it is handed to MessageAfterTrialRegistry, and only
            // ULIC_CONSISTENCY_OK closes the dialog; any other result leaves it open.
            ULIC retU = AppLiStatus.QueryTrialLicense();
            AppLiStatus.MessageAfterTrialRegistry(retU);
            if (retU == ULIC.ULIC_CONSISTENCY_OK)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void RegularLicenseBtn_Click(object sender, EventArgs e)
        {
            // When the formatter reports incomplete input, this shows a single-button message and
            // returns without querying.
            if (!licenseFormatter.compstr) //入力の修正中
            {
                CommonForm b = new CommonForm
                {
                    Text = licenseMessages.FormMessage("CodeMissSpelling", "title"),
                    Label = { Text = licenseMessages.FormMessage("CodeMissSpelling", "message") },
                    Cancel_Btn = { Visible = false }
                };
                b.ShowDialog();
                b.Dispose();
                return;
            }
            // Dashes are stripped, so both the query and the follow-up message receive the bare
            // code.
            string licInput = LicenseInput.Text.Replace("-", "");
            ULIC retU = AppLiStatus.QueryRegularLicense(licInput, 21);
            // retU is passed by ref, so the success check below sees any value
            // MessageAfterRegularRegistry writes back.
            AppLiStatus.MessageAfterRegularRegistry(ref retU, licInput);
            if (retU == ULIC.ULIC_CONSISTENCY_OK)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void CloseRegDialog_Click(object sender, EventArgs e)
        {
            // The checkbox state is saved only through this button, not when the dialog closes
            // another way.
            AppLiStatus.DoNotAskRegistry(DontAsk.Checked);
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void Btn_HoverIn(object sender, EventArgs e)
        {
            //ボタンのマウスオーバによる枠線の色の変更
            var B = (Button)sender;
            HoverBtnFrame = B.FlatAppearance.BorderColor;
            B.FlatAppearance.BorderColor = Goldenrod;
        }

        private void Btn_HoverOut(object sender, EventArgs e)
        {
            //ボタンのマウスオーバによる枠線の色の変更
            var B = (Button)sender;
            B.FlatAppearance.BorderColor = HoverBtnFrame;
        }

        private void LicenseInput_TextChanged(object sender, EventArgs e)
        {
            // Only the text colour changes: normal when StrFormat returns true, greyed otherwise.
            // The button stays clickable, and its click handler relies on compstr instead.
            if (licenseFormatter.StrFormat())
            {
                RegularLicenseBtn.ForeColor = SystemColors.ControlText;
            }
            else
            {
                RegularLicenseBtn.ForeColor = SystemColors.ButtonShadow;
            }
        }

        private void PurchasePageLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // A buffer of 255 NUL characters is passed to GetDomain, and the unused trailing NULs
            // are removed afterwards.
            int nSize = 255;
            string url = new string('\0', nSize);
            licenseNatives.GetDomain(ref url, nSize);
            url = url.Replace("\0", "");
            // Opens domain + "/addins/" + appName + "/". The returned Process is disposed at once,
            // and using also accepts a null result.
            using (Process.Start(url + "/addins/" + appName + "/"))
            {
            }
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LicenseRegistry));
            TrialLicenseBtn = new Button();
            LicenseInput = new TextBox();
            RegularLicenseBtn = new Button();
            PurchasePageLink = new LinkLabel();
            RegularLicenseFrame = new PictureBox();
            TxtPleaseEnterLic = new Label();
            TrialLicenseFrame = new PictureBox();
            CloseRegDialog = new Button();
            DontAsk = new CheckBox();
            ((ISupportInitialize)RegularLicenseFrame).BeginInit();
            ((ISupportInitialize)TrialLicenseFrame).BeginInit();
            SuspendLayout();
            // 
            // TrialLicenseBtn
            // 
            TrialLicenseBtn.BackColor = Color.Khaki;
            TrialLicenseBtn.Cursor = Cursors.Hand;
            TrialLicenseBtn.FlatAppearance.BorderColor = Color.Khaki;
            TrialLicenseBtn.FlatAppearance.BorderSize = 0;
            TrialLicenseBtn.FlatStyle = FlatStyle.Flat;
            TrialLicenseBtn.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            TrialLicenseBtn.Location = new Point(125, 133);
            TrialLicenseBtn.Name = "TrialLicenseBtn";
            TrialLicenseBtn.Size = new Size(83, 25);
            TrialLicenseBtn.TabIndex = 8;
            TrialLicenseBtn.Text = "Use Trial";
            TrialLicenseBtn.UseVisualStyleBackColor = false;
            TrialLicenseBtn.Click += UseTrial_Click;
            TrialLicenseBtn.MouseEnter += Btn_HoverIn;
            TrialLicenseBtn.MouseLeave += Btn_HoverOut;
            // 
            // LicenseInput
            // 
            LicenseInput.BackColor = SystemColors.ButtonHighlight;
            LicenseInput.BorderStyle = BorderStyle.FixedSingle;
            LicenseInput.Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            LicenseInput.Location = new Point(22, 35);
            LicenseInput.MaxLength = 25;
            LicenseInput.Name = "LicenseInput";
            LicenseInput.Size = new Size(289, 25);
            LicenseInput.TabIndex = 1;
            LicenseInput.TextAlign = HorizontalAlignment.Center;
            LicenseInput.WordWrap = false;
            LicenseInput.TextChanged += LicenseInput_TextChanged;
            // 
            // RegularLicenseBtn
            // 
            RegularLicenseBtn.BackColor = Color.Khaki;
            RegularLicenseBtn.Cursor = Cursors.Hand;
            RegularLicenseBtn.FlatAppearance.BorderColor = Color.FromArgb(255, 250, 200);
            RegularLicenseBtn.FlatAppearance.BorderSize = 0;
            RegularLicenseBtn.FlatStyle = FlatStyle.Flat;
            RegularLicenseBtn.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            RegularLicenseBtn.ForeColor = SystemColors.ButtonShadow;
            RegularLicenseBtn.Location = new Point(125, 64);
            RegularLicenseBtn.Name = "RegularLicenseBtn";
            RegularLicenseBtn.Size = new Size(83, 25);
            RegularLicenseBtn.TabIndex = 6;
            RegularLicenseBtn.Text = "Register";
            RegularLicenseBtn.UseVisualStyleBackColor = false;
            RegularLicenseBtn.Click += RegularLicenseBtn_Click;
            RegularLicenseBtn.MouseEnter += Btn_HoverIn;
            RegularLicenseBtn.MouseLeave += Btn_HoverOut;
            // 
            // PurchasePageLink
            // 
            PurchasePageLink.ActiveLinkColor = Color.LightSteelBlue;
            PurchasePageLink.AutoSize = true;
            PurchasePageLink.BackColor = Color.FromArgb(255, 250, 200);
            PurchasePageLink.Cursor = Cursors.Hand;
            PurchasePageLink.Font = new Font("Meiryo UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            PurchasePageLink.LinkColor = Color.MidnightBlue;
            PurchasePageLink.Location = new Point(239, 105);
            PurchasePageLink.Name = "PurchasePageLink";
            PurchasePageLink.Size = new Size(80, 14);
            PurchasePageLink.TabIndex = 7;
            PurchasePageLink.TabStop = true;
            PurchasePageLink.Text = "Product page";
            PurchasePageLink.LinkClicked += PurchasePageLink_LinkClicked;
            // 
            // RegularLicenseFrame
            // 
            RegularLicenseFrame.BackColor = Color.FromArgb(255, 250, 200);
            RegularLicenseFrame.Location = new Point(11, 5);
            RegularLicenseFrame.Name = "RegularLicenseFrame";
            RegularLicenseFrame.Size = new Size(315, 118);
            RegularLicenseFrame.TabIndex = 3;
            RegularLicenseFrame.TabStop = false;
            // 
            // TxtPleaseEnterLic
            // 
            TxtPleaseEnterLic.AutoSize = true;
            TxtPleaseEnterLic.BackColor = Color.FromArgb(255, 250, 200);
            TxtPleaseEnterLic.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            TxtPleaseEnterLic.Location = new Point(21, 15);
            TxtPleaseEnterLic.Name = "TxtPleaseEnterLic";
            TxtPleaseEnterLic.Size = new Size(187, 15);
            TxtPleaseEnterLic.TabIndex = 4;
            TxtPleaseEnterLic.Text = "Please enter your license code.";
            // 
            // TrialLicenseFrame
            // 
            TrialLicenseFrame.BackColor = Color.FromArgb(255, 250, 200);
            TrialLicenseFrame.Location = new Point(11, 129);
            TrialLicenseFrame.Name = "TrialLicenseFrame";
            TrialLicenseFrame.Size = new Size(315, 35);
            TrialLicenseFrame.TabIndex = 5;
            TrialLicenseFrame.TabStop = false;
            // 
            // CloseRegDialog
            // 
            CloseRegDialog.BackColor = SystemColors.ControlLight;
            CloseRegDialog.Cursor = Cursors.Hand;
            CloseRegDialog.FlatAppearance.BorderColor = Color.Silver;
            CloseRegDialog.FlatAppearance.BorderSize = 0;
            CloseRegDialog.FlatAppearance.MouseDownBackColor = Color.PaleGoldenrod;
            CloseRegDialog.FlatAppearance.MouseOverBackColor = Color.LemonChiffon;
            CloseRegDialog.FlatStyle = FlatStyle.Flat;
            CloseRegDialog.Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            CloseRegDialog.Location = new Point(262, 170);
            CloseRegDialog.Name = "CloseRegDialog";
            CloseRegDialog.Size = new Size(64, 25);
            CloseRegDialog.TabIndex = 8;
            CloseRegDialog.Text = "Close";
            CloseRegDialog.UseVisualStyleBackColor = false;
            CloseRegDialog.Click += CloseRegDialog_Click;
            // 
            // DontAsk
            // 
            DontAsk.AutoSize = true;
            DontAsk.BackColor = SystemColors.ButtonHighlight;
            DontAsk.Cursor = Cursors.Hand;
            DontAsk.FlatAppearance.CheckedBackColor = Color.Silver;
            DontAsk.FlatAppearance.MouseDownBackColor = Color.PaleGoldenrod;
            DontAsk.FlatAppearance.MouseOverBackColor = Color.LemonChiffon;
            DontAsk.FlatStyle = FlatStyle.Flat;
            DontAsk.Font = new Font("Meiryo UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            DontAsk.Location = new Point(12, 179);
            DontAsk.Name = "DontAsk";
            DontAsk.Size = new Size(206, 18);
            DontAsk.TabIndex = 9;
            DontAsk.Text = "Don't ask me this again at startup";
            DontAsk.UseVisualStyleBackColor = false;
            // 
            // LicenseRegistry
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = SystemColors.ButtonHighlight;
            ClientSize = new Size(333, 203);
            Controls.Add(DontAsk);
            Controls.Add(TxtPleaseEnterLic);
            Controls.Add(PurchasePageLink);
            Controls.Add(CloseRegDialog);
            Controls.Add(TrialLicenseBtn);
            Controls.Add(RegularLicenseBtn);
            Controls.Add(LicenseInput);
            Controls.Add(RegularLicenseFrame);
            Controls.Add(TrialLicenseFrame);
            Font = new Font("Meiryo UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LicenseRegistry";
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "License_Registry";
            FormClosed += LicenseRegistry_FormClosed;
            Load += LicenseRegistry_Load;
            ((ISupportInitialize)RegularLicenseFrame).EndInit();
            ((ISupportInitialize)TrialLicenseFrame).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
    }
}
