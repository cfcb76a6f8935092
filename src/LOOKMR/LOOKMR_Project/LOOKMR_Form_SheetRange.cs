/*
 * Shows a three-way choice before LOOKMR formulas are converted: current or selected sheets, all
 * sheets, or cancel. On Load it takes Excel's standard font, counts the selected sheets to word
 * the first button, sets Japanese texts for UI language 1041 and English otherwise, then lays out
 * and centers the controls. Each button writes 1, 2 or 3 into LOOKMR_FormulaConverter.shtRngAnswer
 * and closes, so the caller reads that field once the dialog has closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValneRia
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal partial class LOOKMR_Form_SheetRange : Form
    {
        private string capCurSht;  //「現在のシート」
        private string capAllSht;  //「全てのシート」
        private string capCancel;  //「キャンセル」

        private string txAno1;
        private string txAno2;
        private string TitleTxt;

        /// <summary>
        /// One field serves all three buttons, so restoring works only because each MouseLeave
        /// follows the MouseEnter of the same button.
        /// </summary>
        private Color HoverBtnFrame;   //ﾎﾞﾀﾝのマウスカーソルHoverのﾌﾚｰﾑ元色保管庫
        private readonly Color Goldenrod = Color.Goldenrod; //ﾏｳｽｶｰｿﾙHoverのColor

        internal LOOKMR_Form_SheetRange()
        {
            InitializeComponent();
        }

        private void ExchSheetRange_Load(object sender, EventArgs e)  //Load
        {
            //※メンテメモ※　キャプション「全てのシート」はWindows11「ﾒｲﾘｵUI・12ポイント・左右上ﾌﾚｰﾑﾏｰｼﾞﾝ8px」初期設定値を適用すると「すべてのシート」とワードが切れる。

            Font            = new Font(LOOKMR_Contents.xlApp.StandardFont, Font.SizeInPoints);
            // The designer gives both labels their own Font, so they do not follow the form's new
            // font and must be set here.
            lbAnnotation1.Font = Font;
            lbAnnotation2.Font = Font;

            var activeWindow = LOOKMR_Contents.xlApp.ActiveWindow;
            var selectedSheets = activeWindow.SelectedSheets;
            // Only the count is kept, so both COM objects can be released right after reading it.
            var nSheets        = selectedSheets.Count;
            Xl_DotNetTools.ReleaseOfficeObject(activeWindow);
            Xl_DotNetTools.ReleaseOfficeObject(selectedSheets);

            if (LOOKMR_Contents.LanguageID_UI == 1041)  //1041:日本語
            { 
                // With more than one sheet selected, the first button acts on the selection rather
                // than a single sheet.
                if (nSheets > 1) capCurSht = "選択中のシート";
                else             capCurSht = "現在のシート";

                capAllSht     = "全てのシート";
                capCancel     = "キャンセル";
                txAno1        = "「LOOKMR」関数式をExcelの標準関数式に変換します";
                txAno2        = "（この操作は元に戻せません）";
                TitleTxt      = "変換範囲の選択";
            }
            else
            {
                if (nSheets > 1) capCurSht = "Selected Sheets";
                else             capCurSht = "Current Sheet";

                capAllSht     = "All Sheets";
                capCancel     = "Cancel";
                txAno1        = "Transform \"LOOKMR\" function into Excel's standard functions";
                txAno2        = "(This operation can not be undone)";
                TitleTxt      = "Selection of the transform range";
            }

            lbAnnotation1.Text = txAno1;
            lbAnnotation2.Text = txAno2;
            btnCurSht.Text     = capCurSht;
            btnAllSht.Text     = capAllSht;
            btnCancel.Text     = capCancel;
            Text               = TitleTxt;

            int  yBottom;
            int  hGap       = 12;  //ﾌｫｰﾑの左右隅と内容要素との間隔ﾌﾋﾟｸｾﾙ
            int  vGap       = 6;   //コンテンツ要素間の自動調整後上下間隔ﾌﾋﾟｸｾﾙ
            int  formW;

            //コンテンツの設定

            int lb1W = lbAnnotation1.Width;
            // Runs after the captions are set, so the widths reflect the language chosen above.
            int bnW  = Max(btnCurSht.Width, btnAllSht.Width, btnCancel.Width);  //3ﾎﾞﾀﾝの最大幅
            
            btnCurSht.Width = btnAllSht.Width = btnCancel.Width = bnW;  //幅が最も広いﾎﾞﾀﾝに幅を合わせる

            // With three 100px buttons the row is 100*3 + 6*2 = 312, wider than a 276px label, so
            // formW is 312 and the client width becomes 312 + 24 = 336.
            formW  = Max(bnW * 3 + vGap * 2, lb1W);

            //クライアント領域をWidth調整、ﾌｫｰﾑWidth = 外枠Width - ｸﾗｲｱﾝﾄWidth + 調整後ｸﾗｲｱﾝﾄWidth 
            Width  = Width - ClientSize.Width + formW + hGap * 2;

            lbAnnotation1.Top  =  hGap;
            // Centering has to follow the Width change so that ClientSize.Width is already the new
            // value.
            lbAnnotation1.Left = (ClientSize.Width - lbAnnotation1.Width) / 2;
            yBottom            = lbAnnotation1.Bottom;

            lbAnnotation2.Top  = yBottom + vGap;
            lbAnnotation2.Left = (ClientSize.Width - lbAnnotation2.Width) / 2;
            yBottom            = lbAnnotation2.Bottom;

            btnCurSht.Top  = yBottom + vGap;
            // With client width 336 and bnW 100, the buttons start at (336-312)/2 = 12,
            // (336-100)/2 = 118 and (336+100)/2+6 = 224.
            btnCurSht.Left = (ClientSize.Width - (bnW * 3 + vGap * 2)) / 2;
            btnAllSht.Top  = yBottom + vGap;
            btnAllSht.Left = (ClientSize.Width - bnW) / 2;
            btnCancel.Top  = yBottom + vGap;
            btnCancel.Left = (ClientSize.Width + bnW) / 2 + vGap;
            yBottom        = btnCancel.Bottom;

            // Leaves a 12px margin below the button row, the same as the margin above the first
            // label.
            Height = Height - ClientSize.Height + yBottom + hGap;  //クライアント領域をHeiｇht調整、ﾌｫｰﾑHeight = 外枠Height - ｸﾗｲｱﾝﾄHeight + 調整後ｸﾗｲｱﾝﾄHeight 

            CenterToScreen();
        }

        //「現在のシート」Button Click =====

        private void BtnCurSht_Click(object sender, EventArgs e)  //Click
        {
            //ｺｰﾙ元関数に戻る。
            LOOKMR_FormulaConverter.shtRngAnswer = 1;
            // 1 is the current or selected sheets choice.
            Close();
        }

        //「全てのシート」Button Click =====

        private void BtnAllSht_Click(object sender, EventArgs e)  //Click
        {
            //ｺｰﾙ元関数に戻る。
            LOOKMR_FormulaConverter.shtRngAnswer = 2;
            Close();
        }

        //「キャンセル」Button Click =====

        private void BtnCancel_Click(object sender, EventArgs e)  //Click
        {
            //ｺｰﾙ元関数に戻る。
            LOOKMR_FormulaConverter.shtRngAnswer = 3;
            Close();
        }

        //Max値算出関数 =====

        private T Max<T>(params T[] nums)  //TはDouble、Int32等の実引数型
        {
            // Needs at least one argument; on equal values the earlier element is kept because
            // only a strictly greater value replaces it.
            T max = nums[0];
            foreach (var num in nums)
            {
                //値が現在のmax値より大きい場合max値を更新
                if (Convert.ToDouble(num) > Convert.ToDouble(max)) max = num;
            }
            return max;  //戻り値 = Max値
        }

        //ﾎﾞﾀﾝ背景、ﾌﾚｰﾑ変化 =====

        //マウスカーソル乗り入れ(EntryとHoverは同じ事)
        private void Btn_HoverIn(object sender, EventArgs e)
        {
            //ﾎﾞﾀﾝのﾌﾚｰﾑの色をGoldenrodに塗り替え、もとのｶﾗｰを保管庫に保管

            HoverBtnFrame = ((Button)sender).FlatAppearance.BorderColor;

            ((Button)sender).FlatAppearance.BorderColor = Goldenrod;
        }

        //マウスカーソル離脱
        private void Btn_HoverOut(object sender, EventArgs e)
        {
            //ﾎﾞﾀﾝを元のﾌﾚｰﾑｶﾗｰに戻す

            ((Button)sender).FlatAppearance.BorderColor = HoverBtnFrame;
        }
    }
}
