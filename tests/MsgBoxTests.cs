/*
 * Tests MsgBox by opening real dialogs and answering them from a timer. Answer starts a Windows
 * Forms timer before the modal Show call; its ticks run on the dialog's own message loop, find the
 * visible box, and let a delegate inspect or click it. Controls are found by the names btn1, btn2,
 * btn3 and cbNoShow. The tests check button texts, visibility, focus, layout, the returned
 * DialogResult, the out flag, and closing boxes by tag.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Syromex.LiveUpdate.Tests
{
    public class MsgBoxTests
    {
        /// <summary>
        /// Shows a box and, once it is open, hands it to answer from a timer of the box's own thread
        /// </summary>
        private static DialogResult Answer(Func<DialogResult> show, Action<MsgBox> answer)
        {
            using (Timer timer = new Timer())
            {
                // Polls every 100 ms because the box appears in OpenForms only once Show has
                // created it.
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    // Only a visible box is taken, so a form still being set up is skipped until a
                    // later tick.
                    MsgBox box = Application.OpenForms.OfType<MsgBox>().FirstOrDefault(form => form.Visible);
                    if (box != null)
                    {
                        // Stopped before answer runs, so a click that closes the box is not
                        // followed by another tick acting on a closed or new form.
                        timer.Stop();
                        answer(box);
                    }
                };
                timer.Start();
                // Show blocks in its modal loop, which is what dispatches the ticks; the timer is
                // disposed only after the box has closed.
                return show();
            }
        }

        private static Button Button(MsgBox box, string name)
        {
            return (Button)box.Controls[name];
        }

        [Fact]
        public void YesNoBoxShowsYesAndNoAndAnswersTheButtonPressed()
        {
            string[] texts = null;
            bool cancelVisible = true, yesFocused = false, yesLeftOfNo = false;
            DialogResult result = Answer(() => MsgBox.Show("Download the update now?", MessageBoxButtons.YesNo, MessageBoxIcon.Question), delegate (MsgBox box)
            {
                // With YesNo, btn1 and btn2 carry Yes and No and btn3 is expected hidden.
                texts = new[] { Button(box, "btn1").Text, Button(box, "btn2").Text };
                cancelVisible = Button(box, "btn3").Visible;
                // Read before the click; with no default button given, the first button is
                // expected to hold focus.
                yesFocused = Button(box, "btn1").Focused;
                yesLeftOfNo = Button(box, "btn1").Right < Button(box, "btn2").Left;
                Button(box, "btn1").PerformClick();
            });

            Assert.Equal(DialogResult.Yes, result);
            Assert.Equal(new[] { "Yes", "No" }, texts);
            Assert.False(cancelVisible);
            Assert.True(yesFocused);
            Assert.True(yesLeftOfNo);
        }

        [Fact]
        public void ClosingAYesNoBoxAnswersNo()
        {
            // Closing without pressing a button is expected to answer No for a YesNo box, not
            // Cancel.
            Assert.Equal(DialogResult.No, Answer(() => MsgBox.Show("Download the update now?", MessageBoxButtons.YesNo), box => box.Close()));
        }

        [Fact]
        public void LongButtonTextsWidenTheButtonsWithoutOverlap()
        {
            Rectangle[] bounds = null;
            bool[] fit = null;
            bool noFocused = false;
            DialogResult result = Answer(() => MsgBox.Show("A new version is ready.", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2, "Download and install the update now", "Remind me again tomorrow"), delegate (MsgBox box)
            {
                Button[] buttons = { Button(box, "btn1"), Button(box, "btn2"), Button(box, "btn3") };
                bounds = buttons.Select(button => button.Bounds).ToArray();
                // Each button must be wider than its measured text, so long custom texts must grow
                // the buttons, and the bounds checked below must not overlap.
                fit = buttons.Select(button => TextRenderer.MeasureText(button.Text, button.Font).Width < button.Width).ToArray();
                // MessageBoxDefaultButton.Button2 is expected to put focus on the second button.
                noFocused = buttons[1].Focused;
                buttons[2].PerformClick();
            });

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Equal(new[] { true, true, true }, fit);
            Assert.True(bounds[0].Right < bounds[1].Left && bounds[1].Right < bounds[2].Left);
            Assert.True(noFocused);
        }

        [Fact]
        public void NoShowAgainReturnsTheCheckBoxState()
        {
            bool noShowAgain = false;
            DialogResult result = Answer(() => MsgBox.Show("The phone is connected.", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, out noShowAgain), delegate (MsgBox box)
            {
                ((CheckBox)box.Controls["cbNoShow"]).Checked = true;
                // The check box is ticked before the click, so its state at closing is what comes
                // back through the out parameter.
                Button(box, "btn1").PerformClick();
            });

            Assert.Equal(DialogResult.OK, result);
            Assert.True(noShowAgain);
        }

        [Fact]
        public void CloseAllMsgBoxClosesTheBoxesOfItsTag()
        {
            bool openAfterOtherTag = false;
            Answer(() => MsgBox.ShowRestoreWarn("Some files could not be restored."), delegate (MsgBox box)
            {
                // Closing boxes of another tag must leave this box open; CloseAllMsgBox(101) then
                // closes it, which returns Show and ends Answer.
                MsgBox.CloseiTunesMsgBox();
                openAfterOtherTag = Application.OpenForms.OfType<MsgBox>().Contains(box);
                MsgBox.CloseAllMsgBox(101);
            });

            Assert.True(openAfterOtherTag);
        }
    }
}
