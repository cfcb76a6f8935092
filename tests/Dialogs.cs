/*
 * Answers modal dialogs from inside a running test. Answer starts a 50 ms WinForms timer and runs
 * the action. On each tick the timer takes one visible modal form it has not handled yet, records
 * it, and posts the next queued answer to it, or Close once the queue is empty. Find, Click and
 * Type are what answers are built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValneRia.Tests
{
    /// <summary>Answers the (modal) dialogs that a call opens, in the order they appear, and records what each showed.</summary>
    internal static class Dialogs
    {
        internal static readonly Action<Form> OK = form => Click(form, "OK_Btn");
        internal static readonly Action<Form> Cancel = form => Click(form, "Cancel_Btn");
        internal static readonly Action<Form> Close = form => form.Close();

        /// <summary>
        /// Searches nested containers too; a name with no match throws on the [0] index.
        /// </summary>
        internal static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        internal static void Click(Form form, string button) => Find<Button>(form, button).PerformClick();

        internal static void Type(Form form, string box, string text) => Find<TextBox>(form, box).Text = text;

        /// <summary>"title|message" of each dialog shown while action ran (a CommonForm's text box text follows when shown).</summary>
        internal static List<string> Answer(Action action, params Action<Form>[] answers)
        {
            var shown = new List<string>();
            var seen = new List<Form>();
            var queue = new Queue<Action<Form>>(answers);
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
                if (form == null) return;
                seen.Add(form);
                string record = form.Text;
                if (form is CommonForm common)
                    record += "|" + common.Label.Text + (common.TextBox.Visible ? "|" + common.TextBox.Text : "");
                shown.Add(record);
                Action<Form> answer = queue.Count > 0 ? queue.Dequeue() : Close;
                // The answer is posted rather than called, so it runs after the tick handler
                // returns; a click that opens a further modal dialog is then answered by a later
                // tick.
                form.BeginInvoke(answer, form);
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            // Fails the test if fewer dialogs appeared than answers were given.
            Assert.Empty(queue);
            return shown;
        }
    }
}
