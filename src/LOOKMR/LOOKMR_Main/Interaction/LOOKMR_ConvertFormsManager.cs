/*
 * Shows the dialogs of array-formula confirmation: a caution before it starts, a modeless progress
 * window with done/total counts, and a dialog asking whether to go on. That dialog's answer lands
 * in the static CSE_Continue, which each new manager resets to true. Texts are Japanese or English
 * depending on the UI language ID.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValneRia
{
    /// <summary>
    /// 配列数式の確定処理で表示する画面（確認、進捗、中止確認）を管理します。
    /// </summary>
    [ComVisible(false)]
    internal class LOOKMR_ConvertFormsManager
    {
        /// <summary>
        /// Japanese only when the ID equals 1041; any other value gets English.
        /// </summary>
        internal static bool IsJapanese => LOOKMR_Contents.LanguageID_UI == 1041;
        private CommonForm progressForm;

        internal LOOKMR_ConvertFormsManager()
        {
            // Resetting here means a stop chosen in an earlier run doesn't end this one.
            LOOKMR_Form_CSE_Stop.CSE_Continue = true;
        }

        /// <summary>確定処理を始める前の注意。</summary>
        internal static DialogResult CautionMsgBeforeConfirm()
        {
            CommonForm caution = new CommonForm
            {
                Text = IsJapanese ? "配列数式の確定" : "Confirm array formulas",
                Label =
                {
                    Text = IsJapanese
                        ? "変換した配列数式を1つずつ確定します。\r\n処理中はキーボードとマウスを操作しないでください。"
                        : "The transformed array formulas will be confirmed one by one.\r\nPlease do not use the keyboard or the mouse while this runs."
                }
            };
            DialogResult result = caution.ShowDialog();
            caution.Dispose();
            return result;
        }

        /// <summary>進捗画面を表示する。</summary>
        internal void ShowCSEform()
        {
            // Created once and reused, even after Hide, until DisposeCSEform.
            if (progressForm == null)
            {
                progressForm = new CommonForm
                {
                    Text = IsJapanese ? "確定処理中" : "Confirming",
                    OK_Btn = { Visible = false },
                    Cancel_Btn = { Visible = false }
                };
            }
            // Modeless, so the caller carries on while it shows.
            progressForm.Show();
        }

        /// <summary>進捗（確定済み / 全体）を更新する。</summary>
        internal void RefreshCSEform(int done, int total)
        {
            // Does nothing before ShowCSEform or after DisposeCSEform.
            if (progressForm == null) return;
            progressForm.Label.Text = (IsJapanese ? "確定済み : " : "Confirmed : ") + done + " / " + total;
            // Repaints now instead of waiting for the message loop.
            progressForm.Refresh();
        }

        /// <summary>進捗画面を隠し、続行か中止かを尋ねる。</summary>
        internal void HideProgressShowDialog()
        {
            // Hidden rather than disposed, so ShowCSEform can show it again.
            progressForm?.Hide();
            using (LOOKMR_Form_CSE_Stop stopForm = new LOOKMR_Form_CSE_Stop())
            {
                // Modal: returns only after the user answers or closes it.
                stopForm.ShowDialog();
            }
        }

        internal void DisposeCSEform()
        {
            progressForm?.Dispose();
            progressForm = null;
        }
    }

    /// <summary>
    /// 確定処理を続けるか中止するかを尋ねる画面。
    /// </summary>
    [ComVisible(false)]
    internal class LOOKMR_Form_CSE_Stop : CommonForm
    {
        // false のとき確定処理を中止する
        internal static bool CSE_Continue = true;

        internal LOOKMR_Form_CSE_Stop()
        {
            bool japanese = LOOKMR_ConvertFormsManager.IsJapanese;
            Text = japanese ? "確定処理の中断" : "Confirmation interrupted";
            Label.Text = japanese
                ? "確定中のセルから移動しました。確定処理を続けますか？"
                : "The cell being confirmed was left. Do you want to continue the confirmation?";
            OK_Btn.Text = japanese ? "続ける" : "Continue";
            Cancel_Btn.Text = japanese ? "中止" : "Stop";
            // Any close other than Continue, including the title-bar close button, sets it to
            // false.
            FormClosed += (s, e) => CSE_Continue = DialogResult == DialogResult.OK;
        }
    }
}
