/*
 * Drives the warning form through a real message loop with xUnit, checking its layout, buttons,
 * keys, mouse handling and the ending of Outlook processes. Each test hands Run a list of steps.
 * Run fires them one per 300 ms timer tick against the live form, then closes whatever forms
 * remain and returns their titles, so a test can assert that none were left open. Tests that need
 * processes start them with the stub script first and end them by id in a finally block. Running
 * counts processes by both names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DorneNix.KillOutlook.Tests {
    public class KillOutlookTests {
        [Fact]
        public void StartShowsTheSplashCentredWithItsButtons() {
            // These are filled in inside the step and asserted only after Run returns.
            bool visible = false;
            Rectangle bounds = Rectangle.Empty;
            Size splash = Size.Empty;
            string[] buttons = null;
            Run(form => {
                visible = form.Visible && form.FormBorderStyle == FormBorderStyle.None;
                // Pairs the window's location with its client size; with no border, both describe
                // the same area.
                bounds = new Rectangle(form.Location, form.ClientSize);
                splash = form.BackgroundImage.Size;
                // Sorting by Left gives the buttons in their on-screen order, left to right.
                buttons = form.Controls.OfType<Button>().OrderBy(b => b.Left).Select(b => b.Text).ToArray();
            });
            Assert.True(visible);
            // The README's test command runs a 1366x768 screen: ChooseSize gives 1092x728, centred.
            Assert.Equal(new Rectangle(137, 20, 1092, 728), bounds);
            // The image is larger than the form, but both have a 3:2 ratio.
            Assert.Equal(new Size(1536, 1024), splash);
            Assert.Equal(new[] { "Cancel", "Sponsor my Development", "Continue" }, buttons);
        }

        [Fact]
        public void ContinueEndsEveryOutlookProcessAndCloseEndsTheProgram() {
            // The stub must start two processes, because later assertions expect 2 terminated and
            // 2 running.
            int[] outlook = StartOutlook();
            try {
                // The defaults fail the assertions if the second step never runs.
                bool warningVisible = true;
                string report = null;
                int running = -1;
                List<string> leftOpen = Run(
                    form => Click(form, "Continue"),
                    form => {
                        warningVisible = form.Visible;
                        running = Running();
                        // The report is taken from the last Label in the dialog's controls.
                        report = Completion().Controls.OfType<Label>().Last().Text;
                        Click(Completion(), "Close");
                    });
                Assert.False(warningVisible);
                Assert.Equal(0, running);
                Assert.Contains("Processes terminated: 2", report);
                // Nothing is left for Run to close, so closing the dialog ended the program.
                Assert.Empty(leftOpen);
            } finally {
                // Ending the processes in finally stops them from leaking into other tests'
                // Running counts.
                End(outlook);
            }
        }

        [Fact]
        public void EnterRunsContinueAndClosesTheCompletionDialog() {
            // No stub is started here, so the report expects that no Outlook process is running on
            // the machine.
            string report = null;
            List<string> leftOpen = Run(
                form => Press(form, Keys.Return),
                form => {
                    report = Completion().Controls.OfType<Label>().Last().Text;
                    // Enter on the completion dialog closes it, and with it the program.
                    Press(Completion(), Keys.Return);
                });
            Assert.StartsWith("No Outlook processes were running.", report);
            Assert.Empty(leftOpen);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelAndEscapeCloseTheFormAndEndNothing(bool escape) {
            int[] outlook = StartOutlook();
            try {
                List<string> leftOpen = Run(form => {
                    if (escape) Press(form, Keys.Escape);
                    else Click(form, "Cancel");
                });
                Assert.Empty(leftOpen);
                // Both stub processes are still running, so nothing was ended.
                Assert.Equal(2, Running());
            } finally {
                End(outlook);
            }
        }

        [Fact]
        public void CloseAreaShowsAHandAndClosesOnALeftClickOnly() {
            Cursor inside = null, outside = null;
            bool openAfterRightClick = false;
            List<string> leftOpen = Run(
                form => {
                    // Corner lies 10 px inside the top-right corner, while (10, 10) lies at the
                    // top left, outside the close area.
                    Mouse(form, "OnMouseMove", MouseButtons.None, Corner(form));
                    inside = form.Cursor;
                    Mouse(form, "OnMouseMove", MouseButtons.None, new Point(10, 10));
                    outside = form.Cursor;
                    // A right click in the close area must leave the form open; this is checked on
                    // the next tick.
                    Mouse(form, "OnMouseClick", MouseButtons.Right, Corner(form));
                },
                form => {
                    openAfterRightClick = form.Visible;
                    Mouse(form, "OnMouseClick", MouseButtons.Left, Corner(form));
                });
            Assert.Equal(Cursors.Default, outside);
            Assert.Equal(Cursors.Hand, inside);
            Assert.True(openAfterRightClick);
            Assert.Empty(leftOpen);
        }

        [Fact]
        public void SponsorFallsBackToAMessageOnBothForms() {
            // Under Mono, Process.Start of a URL throws, so no page is opened and the fallback shows.
            List<string> seen = new List<string>();
            // The last open form is taken to be the message box from the sponsor fallback.
            Action<WarningForm> closeMessage = form => {
                Form message = Application.OpenForms.Cast<Form>().Last();
                seen.Add(message.Text);
                message.Close();
            };
            Run(form => Click(form, "Sponsor my Development"),
                closeMessage,
                form => Click(form, "Continue"),
                form => Click(Completion(), "Sponsor my Development"),
                closeMessage);
            // Both fallbacks show a message titled with the button's text.
            Assert.Equal(new[] { "Sponsor my Development", "Sponsor my Development" }, seen);
        }

        // Runs the warning form as Main does. Each step runs from a one-shot timer of its own, so a
        // step may act on a modal dialog that the step before it opened; after the last step, the
        // forms still open are closed, the top one a tick, and their titles returned.
        private static List<string> Run(params Action<WarningForm>[] steps) {
            WarningForm form = new WarningForm();
            List<string> leftOpen = new List<string>();
            // These are declared before being assigned so that arm and tick can refer to each
            // other.
            Timer timer = null;
            int next = 0;
            EventHandler tick = null;
            Action arm = () => {
                timer = new Timer { Interval = 300 };
                timer.Tick += tick;
                timer.Start();
            };
            tick = delegate {
                // Each timer fires once. The next one is armed before the step runs, so it still
                // ticks while a step is blocked in a dialog it opened.
                timer.Dispose();
                arm();
                if (next < steps.Length) {
                    steps[next++](form);
                    return;
                }
                // Once the main form closes, Application.Run returns and no more ticks come.
                Form top = Application.OpenForms.Cast<Form>().Last();
                leftOpen.Add(top.Text);
                top.Close();
            };
            // Ticks only fire once Application.Run starts the message loop.
            arm();
            Application.Run(form);
            // The timer armed by the last tick is still running, so it is disposed here.
            timer.Dispose();
            return leftOpen;
        }

        private static CompletionForm Completion() {
            // Single throws when no completion dialog, or more than one, is open, which fails the
            // test.
            return Application.OpenForms.OfType<CompletionForm>().Single();
        }

        // A point inside closeRect, the splash's close area at the top right.
        private static Point Corner(Form form) {
            return new Point(form.ClientSize.Width - 10, 10);
        }

        private static void Click(Form form, string button) {
            // Single fails the test when no button, or several buttons, carry that text.
            form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        // Hands a key press to the focused control as the message loop does, before any KeyDown.
        private static void Press(Form form, Keys key) {
            // The key code goes in wParam, with lParam left as zero.
            Message keyDown = Message.Create(form.ActiveControl.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
            form.ActiveControl.PreProcessMessage(ref keyDown);
        }

        private static void Mouse(Form form, string raise, MouseButtons button, Point at) {
            // The mouse handlers are protected, so they are found by reflection with NonPublic;
            // the event reports one click and no wheel delta.
            typeof(Control).GetMethod(raise, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { new MouseEventArgs(button, 1, at.X, at.Y, 0) });
        }

        // Starts the Outlook stand-in from stubs/ and returns the ids it prints.
        private static int[] StartOutlook() {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outlook");
            // The stub runs under sh without shell execute, so that its output can be read.
            ProcessStartInfo start = new ProcessStartInfo("sh", "\"" + stub + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start)) {
                // ReadToEnd waits for the script's output to end. The script is expected to print
                // one id per line: empty lines are dropped, and int.Parse throws on any other
                // text.
                return process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            }
        }

        private static int Running() {
            // Processes named either OUTLOOK or olk are counted together.
            return Process.GetProcessesByName("OUTLOOK").Length + Process.GetProcessesByName("olk").Length;
        }

        private static void End(int[] ids) {
            foreach (int id in ids) {
                // A process that has already exited throws here; the exception is swallowed so the
                // remaining ids are still ended.
                try { Process.GetProcessById(id).Kill(); } catch { }
            }
        }
    }
}
