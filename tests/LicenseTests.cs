/*
 * Tests the license flow on top of the native library loaded from the bundled LOOKMR_Contents.xll.
 * It covers the registration dialog, the trial button, the "don't ask" startup setting, the key
 * formatter and the offline path after a connection error. Each test builds an AppLicenseStatus
 * with NewStatus, answers dialogs through Dialogs.Answer, and checks the recorded "title|message"
 * lines and the ULIC status. The assembly attribute turns off parallel runs for every test, since
 * tests share registry keys, static installer state and the native invoke setting, and the dialog
 * timer would take any open modal form.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValneRia.Tests
{
    public class LicenseTests
    {
        internal static readonly string Xll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LOOKMR_Contents.xll");
        /// <summary>
        /// A full 21-character key, shown as groups of 5-4-4-4-4 once formatted.
        /// </summary>
        private const string FullKey = "ABCDE1234FGHI5678JKLM";

        /// <summary>
        /// The natives come out too, so a test can read or reset the native state directly.
        /// </summary>
        private static AppLicenseStatus NewStatus(out LicenseNatives natives)
        {
            LibraryTests.NewSheet(out Microsoft.Office.Interop.Excel.Application xlApp);
            natives = new LicenseNatives(Xll);
            return new AppLicenseStatus(natives, new Xl_DotNetTools(typeof(LicenseTests).Assembly, xlApp));
        }

        [Fact]
        public void RegistrationDialogRefusesIncompleteAndUnknownKeys()
        {
            AppLicenseStatus status = NewStatus(out _);
            ULIC result = ULIC.ULIC_UNEXPECTED_ERR;
            var shown = Dialogs.Answer(() => result = status.GetAppPermStatus(true),
                registry =>
                {
                    // Each click opens a modal message inside this handler, and PerformClick waits
                    // on it; the timer answers it with the next queued OK, so the steps run in
                    // order.
                    Dialogs.Type(registry, "LicenseInput", "ABCDE1234");
                    Dialogs.Click(registry, "RegularLicenseBtn");
                    Dialogs.Type(registry, "LicenseInput", FullKey);
                    Assert.Equal("ABCDE-1234-FGHI-5678-JKLM", Dialogs.Find<TextBox>(registry, "LicenseInput").Text);
                    Dialogs.Click(registry, "RegularLicenseBtn");
                    Dialogs.Click(registry, "CloseRegDialog");
                },
                Dialogs.OK, Dialogs.OK);
            Assert.Equal(new[]
            {
                "LOOKMR.Tests License Registration",
                "License code|The license code is incomplete. Please enter all 21 characters.",
                "License not accepted|The license code did not match. Please check the code."
            }, shown);
            // After the dialog closes, the result from the last attempt is kept, and GetULIC
            // reports it too.
            Assert.Equal(ULIC.ULIC_CONSISTENCY_NG, result);
            Assert.Equal(ULIC.ULIC_CONSISTENCY_NG, status.GetULIC());
        }

        [Fact]
        public void TrialIsRefusedAsExpired()
        {
            AppLicenseStatus status = NewStatus(out _);
            var shown = Dialogs.Answer(() => status.GetAppPermStatus(true),
                registry =>
                {
                    Dialogs.Click(registry, "TrialLicenseBtn");
                    Dialogs.Click(registry, "CloseRegDialog");
                },
                Dialogs.OK);
            // Index 0 is the registration dialog; index 1 is the message opened by the trial
            // button.
            Assert.Equal("Trial expired|The trial period has expired. Please register a license.", shown[1]);
            Assert.Equal(ULIC.ULIC_EXPIRED_TRIAL, status.GetULIC());
        }

        [Fact]
        public void DontAskStopsTheStartupDialogUntilUnticked()
        {
            AppLicenseStatus status = NewStatus(out LicenseNatives natives);
            // The finally turns the invoke setting back on, so later tests still see the dialog.
            try
            {
                Dialogs.Answer(() => status.GetAppPermStatus(false), registry =>
                {
                    Dialogs.Find<CheckBox>(registry, "DontAsk").Checked = true;
                    Dialogs.Click(registry, "CloseRegDialog");
                });
                // Ticking "don't ask" and closing stores INVOKE_OFF in the native state.
                Assert.Equal(ULIC.ULIC_INVOKE_OFF, natives.GetInvoke());
                // A new status reads the same native state; a start with false then shows no
                // dialog at all.
                Assert.Empty(Dialogs.Answer(() => Assert.Equal(ULIC.ULIC_INVOKE_OFF, NewStatus(out _).GetAppPermStatus(false))));

                // a start by the user still shows the dialog, with "don't ask" ticked
                var shown = Dialogs.Answer(() => NewStatus(out _).GetAppPermStatus(true), registry =>
                {
                    Assert.True(Dialogs.Find<CheckBox>(registry, "DontAsk").Checked);
                    Dialogs.Find<CheckBox>(registry, "DontAsk").Checked = false;
                    Dialogs.Click(registry, "CloseRegDialog");
                });
                // Only the registration dialog appears; unticking the box switches the stored
                // state back to INVOKE_ON.
                Assert.Single(shown);
                Assert.Equal(ULIC.ULIC_INVOKE_ON, natives.AddInRegStatus(false));
            }
            finally { natives.SetInvoke(false); }
        }

        [Fact]
        public void LicenseFormatterGroupsWhatIsTypedAndKeepsTheCaret()
        {
            var box = new TextBox();
            var formatter = new LicenseFormatter(box);
            box.Text = "ABCDEF"; box.SelectionStart = 6;
            // StrFormat returns false while the key is incomplete. "ABCDEF" becomes "ABCDE-F", and
            // the caret moves from 6 to 7 because a dash is inserted before it.
            Assert.False(formatter.StrFormat());
            Assert.Equal("ABCDE-F", box.Text);
            Assert.Equal(7, box.SelectionStart);

            box.Text = "AB-CDE-FG"; box.SelectionStart = 4;
            // Misplaced dashes are dropped and the groups rebuilt. The caret sat after "AB-C",
            // three key characters in, so in "ABCDE-FG" it lands at 3.
            Assert.False(formatter.StrFormat());
            Assert.Equal("ABCDE-FG", box.Text);
            Assert.Equal(3, box.SelectionStart);

            // Twenty-two characters: the extra one is cut, case is kept, and the complete key
            // returns true and sets compstr.
            box.Text = FullKey.ToLower() + "9";
            Assert.True(formatter.StrFormat());
            Assert.True(formatter.compstr);
            Assert.Equal("abcde-1234-fghi-5678-jklm", box.Text);
        }

        [Fact]
        public void ConnectionErrorLeadsIntoOfflineAuthentication()
        {
            AppLicenseStatus status = NewStatus(out _);
            ULIC result = ULIC.ULIC_CONNECTION_ERR;
            // The three OKs close the connection error, the offline authentication notice and the
            // token display. The fourth answer drives the code form, and the last OK closes the
            // rejection message.
            var shown = Dialogs.Answer(() => status.MessageAfterRegularRegistry(ref result, FullKey),
                Dialogs.OK, Dialogs.OK, Dialogs.OK,
                code =>
                {
                    ((CommonForm)code).TextBox.Text = "12345";
                    Dialogs.OK(code);
                    // A 5-character code leaves the form open; the 21-character one is taken and
                    // closes it.
                    Assert.True(code.Visible);  // an incomplete code does not close it
                    ((CommonForm)code).TextBox.Text = "1234567890ABCDEFGHIJK";
                    Dialogs.OK(code);
                },
                Dialogs.OK);
            Assert.Equal("Connection error|Could not connect to the license server.", shown[0]);
            Assert.StartsWith("Offline authentication|", shown[1]);
            Assert.Matches(new Regex(@"^Authentication token\|.*\|[0-9A-Z]{5}(-[0-9A-Z]{4}){4}$"), shown[2]);
            // The trailing "|" is the empty text of the visible input box.
            Assert.Equal("Authentication code|Please enter the authentication code you received.|", shown[3]);
            Assert.StartsWith("License not accepted|", shown[4]);
            // The ref result stays CONNECTION_ERR after the offline code is rejected.
            Assert.Equal(ULIC.ULIC_CONNECTION_ERR, result);
        }
    }
}
