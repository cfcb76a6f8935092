namespace ValneRia
{
    partial class LOOKMR_Form_SheetRange
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LOOKMR_Form_SheetRange));
            this.lbAnnotation1 = new System.Windows.Forms.Label();
            this.btnCurSht = new System.Windows.Forms.Button();
            this.btnAllSht = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lbAnnotation2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbAnnotation1
            // 
            this.lbAnnotation1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbAnnotation1.AutoSize = true;
            this.lbAnnotation1.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lbAnnotation1.Location = new System.Drawing.Point(33, 9);
            this.lbAnnotation1.Name = "lbAnnotation1";
            this.lbAnnotation1.Size = new System.Drawing.Size(276, 15);
            this.lbAnnotation1.TabIndex = 0;
            this.lbAnnotation1.Text = "「LOOKMR」関数式をExcelの標準関数式に変換します\r\n";
            this.lbAnnotation1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btnCurSht
            // 
            this.btnCurSht.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnCurSht.BackColor = System.Drawing.SystemColors.ControlLight;
            this.btnCurSht.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCurSht.FlatAppearance.BorderColor = System.Drawing.Color.Silver;
            this.btnCurSht.FlatAppearance.BorderSize = 0;
            this.btnCurSht.FlatAppearance.MouseDownBackColor = System.Drawing.Color.PaleGoldenrod;
            this.btnCurSht.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LemonChiffon;
            this.btnCurSht.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCurSht.Location = new System.Drawing.Point(12, 48);
            this.btnCurSht.Name = "btnCurSht";
            this.btnCurSht.Size = new System.Drawing.Size(100, 25);
            this.btnCurSht.TabIndex = 1;
            this.btnCurSht.Text = "Current Sheet";
            this.btnCurSht.UseVisualStyleBackColor = false;
            this.btnCurSht.Click += new System.EventHandler(this.BtnCurSht_Click);
            this.btnCurSht.MouseEnter += new System.EventHandler(this.Btn_HoverIn);
            this.btnCurSht.MouseLeave += new System.EventHandler(this.Btn_HoverOut);
            // 
            // btnAllSht
            // 
            this.btnAllSht.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnAllSht.BackColor = System.Drawing.SystemColors.ControlLight;
            this.btnAllSht.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnAllSht.FlatAppearance.BorderColor = System.Drawing.Color.Silver;
            this.btnAllSht.FlatAppearance.BorderSize = 0;
            this.btnAllSht.FlatAppearance.MouseDownBackColor = System.Drawing.Color.PaleGoldenrod;
            this.btnAllSht.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LemonChiffon;
            this.btnAllSht.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAllSht.Location = new System.Drawing.Point(118, 48);
            this.btnAllSht.Name = "btnAllSht";
            this.btnAllSht.Size = new System.Drawing.Size(100, 25);
            this.btnAllSht.TabIndex = 2;
            this.btnAllSht.Text = "All Sheets";
            this.btnAllSht.UseVisualStyleBackColor = false;
            this.btnAllSht.Click += new System.EventHandler(this.BtnAllSht_Click);
            this.btnAllSht.MouseEnter += new System.EventHandler(this.Btn_HoverIn);
            this.btnAllSht.MouseLeave += new System.EventHandler(this.Btn_HoverOut);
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
            this.btnCancel.Location = new System.Drawing.Point(224, 48);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            this.btnCancel.MouseEnter += new System.EventHandler(this.Btn_HoverIn);
            this.btnCancel.MouseLeave += new System.EventHandler(this.Btn_HoverOut);
            // 
            // lbAnnotation2
            // 
            this.lbAnnotation2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbAnnotation2.AutoSize = true;
            this.lbAnnotation2.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lbAnnotation2.Location = new System.Drawing.Point(95, 31);
            this.lbAnnotation2.Name = "lbAnnotation2";
            this.lbAnnotation2.Size = new System.Drawing.Size(155, 15);
            this.lbAnnotation2.TabIndex = 0;
            this.lbAnnotation2.Text = "（この操作は元に戻せません）";
            this.lbAnnotation2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // LOOKMR_Form_SheetRange
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(336, 81);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnAllSht);
            this.Controls.Add(this.btnCurSht);
            this.Controls.Add(this.lbAnnotation2);
            this.Controls.Add(this.lbAnnotation1);
            this.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AskSheetRange";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LOOKMR ⇒ LOOKUP";
            this.Load += new System.EventHandler(this.ExchSheetRange_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lbAnnotation1;
        private System.Windows.Forms.Button btnCurSht;
        private System.Windows.Forms.Button btnAllSht;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lbAnnotation2;
    }
}
