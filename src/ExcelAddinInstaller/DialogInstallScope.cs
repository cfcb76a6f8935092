/*
 * Asks whether to install for all users or only the current user, and records the choice in
 * InstallScopeResult for the caller. The text is localized through TextMsg at load time, and the
 * controls are then stacked in code, so the designer positions are overwritten. The OK button
 * carries a shield image only while the all-users option is selected and the process is not
 * running as administrator. The shield comes from the shell's stock icon through NativeMethods,
 * with SystemIcons.Shield as a fallback.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;

namespace ExcelAddinInstaller
{
    public class DialogInstallScope : Form
    {
        /// <summary>
        /// Built once in the Load handler and reused by ShieldIconChange each time the selection
        /// toggles, so the bitmap is not redrawn on every change.
        /// </summary>
        private Bitmap newShieldBmp = null;

        /// <summary>
        /// Set only by the OK handler, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        internal string InstallScopeResult { get; private set; }
        /// <summary>
        /// Evaluated once, when the form is constructed, so a change in privilege after that is not
        /// seen.
        /// </summary>
        readonly bool isAdmin = ChangePrivilege.IsAdministrator();

        public DialogInstallScope() { InitializeComponent(); }

        private void dialogInstallScope_Load(object sender, EventArgs e)
        {
            // Resume
            TextMsg TextMsg = new TextMsg();
            Text = TextMsg.title;
            askInstallScope.Text = TextMsg.ask;
            asAdmin.Text = TextMsg.asAdmin;
            asAdminDetail.Text = TextMsg.asAdminDetail;
            asUser.Text = TextMsg.asUser;
            asUserDetail.Text = TextMsg.asUserDetail;

            // Define Margin
            int mh = 15;

            // Resize to width
            Width = Math.Min(550, Width - ClientSize.Width
                + 2 * mh + Math.Max(Math.Max(asAdmin.Width, asUser.Width), Math.Max(asAdminDetail.Width, asUserDetail.Width) + mh));

            // The form width above is the frame width, plus two margins, plus the widest of the
            // radio buttons or the detail labels with their extra indent, capped at 550. With the
            // designer sizes, 502+15+30 already reaches 547 before the frame is added, so the cap
            // applies. cw is the width left between the margins.
            int cw = ClientSize.Width - 2 * mh;

            // Ask
            askInstallScope.Top = mh;
            askInstallScope.Left = mh;
            // upper holds the bottom edge of the control placed last, and each following control
            // is positioned below it.
            int upper = askInstallScope.Bottom;
            // AsAdmin
            asAdmin.Top = upper + 2 * mh;
            asAdmin.Left = mh;
            upper = asAdmin.Bottom;
            // A detail label too wide for the content area gets a fixed width and twice its
            // height, so its text wraps onto a second line.
            if (asAdminDetail.Width + mh > cw)
            {
                asAdminDetail.AutoSize = false;
                asAdminDetail.Width = cw;
                asAdminDetail.Height = 2 * asAdminDetail.Height;
            }
            // AsAdminDetail
            asAdminDetail.Top = upper;
            asAdminDetail.Left = 2 * mh;
            upper = asAdminDetail.Bottom;
            // AsUser
            asUser.Top = upper + 2 * mh;
            asUser.Left = mh;
            upper = asUser.Bottom;
            if (asUserDetail.Width + mh > cw)
            {
                asUserDetail.AutoSize = false;
                asUserDetail.Width = cw;
                asUserDetail.Height = 2 * asUserDetail.Height;
            }
            // AsUserDetail
            asUserDetail.Top = upper;
            asUserDetail.Left = 2 * mh;
            upper = asUserDetail.Bottom;
            // Buttons
            btnOK.Top = btnCancel.Top = upper + 3 * mh;
            int right;
            // Cancel is right-aligned one margin from the edge, and OK sits 10 pixels to its left.
            btnCancel.Left = right = ClientSize.Width - (btnCancel.Width + mh);
            btnOK.Left = right - (btnOK.Width + 10);

            // Resize to Height
            upper = btnOK.Bottom;
            // Sets the height from the frame, the bottom of the buttons and one margin, so the
            // window fits the stacked content.
            Height = Height - ClientSize.Height + upper + mh;

            // Set image & icon
            Image working = GetShieldIcon();
            if (working == null)
            {
                working = SystemIcons.Shield.ToBitmap();
            }
            // With a button height of 25, the icon is drawn at 17×17 inside a 20×20 bitmap,
            // leaving a transparent gap at the right and bottom.
            int workSize = (int)(btnOK.Height * 0.7);
            int imageSize = (int)(btnOK.Height * 0.8);
            newShieldBmp = new Bitmap(imageSize, imageSize);
            Graphics g = Graphics.FromImage(newShieldBmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(working, 0, 0, workSize, workSize);
            g.Dispose();
            // Applies the shield for the initial selection, then re-centres because the layout
            // above changed the form's size.
            ShieldIconChange();
            CenterToScreen();
        }

        /// <summary>
        /// Returns a managed copy of the shell's large shield icon, or null when the shell gives
        /// back no icon handle.
        /// </summary>
        private Image GetShieldIcon()
        {
            NativeMethods.SHSTOCKICONINFO sii =
                new NativeMethods.SHSTOCKICONINFO();
            // The shell reads cbSize to learn the structure size, so it must be set before the
            // call.
            sii.cbSize = Marshal.SizeOf(sii);
            NativeMethods.SHGetStockIconInfo(
                NativeMethods.SIID_SHIELD,
                NativeMethods.SHGSI_ICON | NativeMethods.SHGSI_LARGEICON,
                ref sii);
            if (sii.hIcon != IntPtr.Zero)
            {
                Bitmap tmp = Icon.FromHandle(sii.hIcon).ToBitmap();
                // The handle can be released here because ToBitmap has already copied the pixels
                // into a separate Bitmap.
                NativeMethods.DestroyIcon(sii.hIcon);
                return tmp;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the checked radio button to the scope string, and sets DialogResult first so the
        /// dialog closes with OK.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            if (asAdmin.Checked)
            {
                InstallScopeResult = InstallScope.perMachine.str;
            }
            else
            {
                InstallScopeResult = InstallScope.perUser.str;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void asAdmin_CheckedChanged(object sender, EventArgs e)
        {
            ShieldIconChange();
        }

        /// <summary>
        /// Called on load and whenever asAdmin changes. Because the two radio buttons are
        /// exclusive, this one handler covers both choices.
        /// </summary>
        private void ShieldIconChange()
        {
            if (asAdmin.Checked && !isAdmin)
            {
                btnOK.Image = newShieldBmp;
            }
            else
            {
                btnOK.Image = null;
            }
        }

        #region Windows フォーム デザイナーで生成されたコード

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.RadioButton asAdmin;
        private System.Windows.Forms.RadioButton asUser;
        private System.Windows.Forms.Label askInstallScope;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label asAdminDetail;
        private System.Windows.Forms.Label asUserDetail;

        /// <summary>
        /// The texts and positions set here are only defaults. The Load handler replaces them.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DialogInstallScope));
            this.asAdmin = new System.Windows.Forms.RadioButton();
            this.asUser = new System.Windows.Forms.RadioButton();
            this.askInstallScope = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.asAdminDetail = new System.Windows.Forms.Label();
            this.asUserDetail = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // asAdmin
            // 
            asAdmin.AutoSize = true;
            asAdmin.Checked = true;
            asAdmin.Cursor = System.Windows.Forms.Cursors.Hand;
            asAdmin.FlatAppearance.BorderSize = 0;
            asAdmin.FlatAppearance.MouseDownBackColor = System.Drawing.Color.PaleGoldenrod;
            asAdmin.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LemonChiffon;
            asAdmin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            asAdmin.Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            asAdmin.Location = new System.Drawing.Point(14, 40);
            asAdmin.Name = "asAdmin";
            asAdmin.Size = new System.Drawing.Size(270, 21);
            asAdmin.TabIndex = 0;
            asAdmin.TabStop = true;
            asAdmin.Text = "管理者として現在のユーザーにインストールする";
            asAdmin.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            asAdmin.UseVisualStyleBackColor = true;
            asAdmin.CheckedChanged += new System.EventHandler(this.asAdmin_CheckedChanged);
            // 
            // asUser
            // 
            this.asUser.AutoSize = true;
            this.asUser.Cursor = System.Windows.Forms.Cursors.Hand;
            this.asUser.FlatAppearance.BorderSize = 0;
            this.asUser.FlatAppearance.MouseDownBackColor = System.Drawing.Color.PaleGoldenrod;
            this.asUser.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LemonChiffon;
            this.asUser.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.asUser.Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.asUser.Location = new System.Drawing.Point(14, 110);
            this.asUser.Name = "asUser";
            this.asUser.Size = new System.Drawing.Size(274, 21);
            this.asUser.TabIndex = 1;
            this.asUser.Text = "ユーザーとして現在のユーザーにインストールする";
            this.asUser.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.asUser.UseVisualStyleBackColor = true;
            // 
            // askInstallScope
            // 
            this.askInstallScope.AutoSize = true;
            this.askInstallScope.Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.askInstallScope.Location = new System.Drawing.Point(12, 9);
            this.askInstallScope.Name = "askInstallScope";
            this.askInstallScope.Size = new System.Drawing.Size(207, 17);
            this.askInstallScope.TabIndex = 2;
            this.askInstallScope.Text = "インストールする範囲を選択してください";
            // 
            // btnOK
            // 
            this.btnOK.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnOK.BackColor = System.Drawing.SystemColors.ControlLight;
            this.btnOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnOK.FlatAppearance.BorderColor = System.Drawing.Color.Silver;
            this.btnOK.FlatAppearance.BorderSize = 0;
            this.btnOK.FlatAppearance.MouseDownBackColor = System.Drawing.Color.PaleGoldenrod;
            this.btnOK.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LemonChiffon;
            this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOK.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOK.Location = new System.Drawing.Point(313, 174);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 25);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnCancel.BackColor = System.Drawing.SystemColors.ControlLight;
            this.btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.Silver;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.FlatAppearance.MouseDownBackColor = System.Drawing.Color.PaleGoldenrod;
            this.btnCancel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LemonChiffon;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btnCancel.Location = new System.Drawing.Point(423, 174);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // asAdminDetail
            // 
            this.asAdminDetail.AutoSize = true;
            this.asAdminDetail.Location = new System.Drawing.Point(28, 63);
            this.asAdminDetail.Name = "asAdminDetail";
            this.asAdminDetail.Size = new System.Drawing.Size(494, 15);
            this.asAdminDetail.TabIndex = 4;
            this.asAdminDetail.Text = "通常はこちらを選択してください。Excel が自動的に管理者として実行される環境でもご利用になれます。";
            // 
            // asUserDetail
            // 
            this.asUserDetail.AutoSize = true;
            this.asUserDetail.Location = new System.Drawing.Point(28, 133);
            this.asUserDetail.Name = "asUserDetail";
            this.asUserDetail.Size = new System.Drawing.Size(502, 15);
            this.asUserDetail.TabIndex = 5;
            this.asUserDetail.Text = "管理者の権限は必要ありません。ただし、管理者として Excel を実行した際にアドインを利用出来ません。";
            // 
            // DialogInstallScope
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(534, 211);
            this.Controls.Add(this.asUserDetail);
            this.Controls.Add(this.asAdminDetail);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.askInstallScope);
            this.Controls.Add(this.asUser);
            this.Controls.Add(this.asAdmin);
            this.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(550, 400);
            this.MinimizeBox = false;
            this.Name = "DialogInstallScope";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "インストール範囲の選択";
            this.Load += new System.EventHandler(this.dialogInstallScope_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }

    /// <summary>
    /// Chooses the dialog strings from the current UI culture's LCID: Japanese for 1041, and
    /// English for every other culture.
    /// </summary>
    internal class TextMsg
    {
        internal int LangID;
        internal string title, ask, asAdmin, asAdminDetail, asUser, asUserDetail;

        internal TextMsg()
        {
            LangID = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
            switch (LangID)
            {
                case 1041:  // japanese = 1041
                    title = "インストール範囲の選択";
                    ask = "インストールする範囲を選択してください";
                    asAdmin = "管理者として全てのユーザーにインストールする";
                    asAdminDetail = "通常はこちらを選択してください。Excel が自動的に管理者として実行される環境でもご利用になれます。";
                    asUser = "ユーザーとして現在のユーザーにインストールする";
                    asUserDetail = "管理者の権限は必要ありません。ただし、管理者として Excel を実行した際にアドインを利用出来ません。";
                    break;
                default:
                    title = "Select Install Scope";
                    ask = "Please select a scope of installation.";
                    asAdmin = "Install for all users as Administrator";
                    asAdminDetail = "Recommended for most users. Add-in is also available in an environment where Excel runs automatically as Administrator.";
                    asUser = "Install for current user as User";
                    asUserDetail = "No need Administrator privileges. However, Add-in is not available when Excel is run as Administrator.";
                    break;
            }
        }
    }

    /// <summary>
    /// P/Invoke declarations for reading a shell stock icon and releasing its handle.
    /// </summary>
    public class NativeMethods
    {
        internal const uint SIID_SHIELD = 77;
        internal const uint SHGSI_ICON = 0x000000100;
        /// <summary>
        /// This flag is zero, so OR-ing it into the call adds no bits, and the large size is what
        /// the shell returns by default.
        /// </summary>
        internal const uint SHGSI_LARGEICON = 0x000000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHSTOCKICONINFO
        {
            public int cbSize;
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            /// <summary>
            /// Holds a fixed 260-character buffer inline, so the marshalled size matches the native
            /// structure that cbSize reports.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO sii);

        [DllImport("User32.dll", SetLastError = true)]
        internal static extern bool DestroyIcon(IntPtr hIcon);
    }
}
