/*
 * Rewrites a text box as the user types into dash-separated groups of 5, 4, 4, 4 and 4 letters or
 * digits, dropping other characters and any past 21, and keeps the caret after the same typed
 * character.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ValneRia
{
    /// <summary>
    /// 入力中のライセンスコードを XXXXX-XXXX-XXXX-XXXX-XXXX の形に整えます。
    /// </summary>
    internal class LicenseFormatter
    {
        private static readonly int[] Groups = { 5, 4, 4, 4, 4 };
        private const int CodeLength = 21;
        private readonly TextBox textBox;

        // 21文字すべてが入力されたとき true
        internal bool compstr = false;

        internal LicenseFormatter(TextBox textBox)
        {
            this.textBox = textBox;
        }

        /// <summary>
        /// テキストボックスの文字列を区切り直し、キャレットを入力位置に保ちます。
        /// </summary>
        /// <returns>21文字すべてが入力されたとき true</returns>
        internal bool StrFormat()
        {
            string text = textBox.Text;
            int caret = Math.Min(textBox.SelectionStart, text.Length);
            // キャレットより前にある入力文字の数
            int before = text.Take(caret).Count(char.IsLetterOrDigit);
            string code = new string(text.Where(char.IsLetterOrDigit).Take(CodeLength).ToArray());

            string formatted = "";
            int newCaret = 0;
            for (int g = 0, used = 0; g < Groups.Length && used < code.Length; used += Groups[g], g++)
            {
                if (g > 0) formatted += "-";
                string part = code.Substring(used, Math.Min(Groups[g], code.Length - used));
                // E.g. abcdef with the caret at the end: before=6 and the second group starts at
                // used=5, so the caret goes to 6+1=7, after f in abcde-f.
                if (before > used) newCaret = formatted.Length + Math.Min(before - used, part.Length);
                formatted += part;
            }

            // Text that is already formatted isn't reassigned, since reassigning it would raise
            // TextChanged again.
            if (formatted != text)
            {
                textBox.Text = formatted;
                textBox.SelectionStart = newCaret;
            }
            compstr = code.Length == CodeLength;
            return compstr;
        }
    }
}
