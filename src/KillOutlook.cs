/*
 * Shows a warning window that, on Enter, force-ends every running process named "OUTLOOK" or "olk"
 * and then reports what happened in a modal completion dialog before closing itself. Mouse
 * positions over the splash are scaled from the current client size back into fixed design
 * coordinates, so the close hot-spot stays aligned when the window size differs from the design.
 * Escape, or a left click on that spot, closes the window without killing anything. The completion
 * dialog is built entirely in code and closes through a single button that answers both Enter and
 * Escape.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace DorneNix.KillOutlook
{
    internal sealed partial class WarningForm : Form
    {
        /// <summary>
        /// Maps a client point into design space by the ratio of design size to client size: if
        /// DesignWidth were 800 and the client width 400, X 100 would become 200.
        /// </summary>
        private Point ToDesign(Point p)
        {
            return new Point(
                (int)Math.Round((double)p.X * DesignWidth / ClientSize.Width),
                (int)Math.Round((double)p.Y * DesignHeight / ClientSize.Height));
        }

        private void OnSplashMouseMove(object sender, MouseEventArgs e)
        {
            // Uses the same conversion as the click handler, so the hand cursor appears exactly
            // where a click would close the window.
            Cursor = closeRect.Contains(ToDesign(e.Location)) ? Cursors.Hand : Cursors.Default;
        }

        private void OnSplashMouseClick(object sender, MouseEventArgs e)
        {
            // Right and middle clicks are ignored.
            if (e.Button != MouseButtons.Left) return;
            if (closeRect.Contains(ToDesign(e.Location))) Close();
        }

        private void OnSplashKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Marking the key handled stops further default processing of Escape after the
                // form starts closing.
                e.Handled = true;
                Close();
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                ExecuteKill();
            }
        }

        /// <summary>
        /// If the shell cannot open the page, the address is shown in a message box instead of the
        /// exception.
        /// </summary>
        private void OpenSponsorPage()
        {
            try { Process.Start("https://dornenix.net/sponsor.html"); }
            catch { MessageBox.Show("Please visit https://dornenix.net/sponsor.html", "Sponsor my Development", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        private void ExecuteKill()
        {
            // The warning is hidden first, so it is not visible while processes are ended or
            // behind the result dialog.
            Hide();
            // Names are given without the ".exe" extension, as GetProcessesByName expects.
            string[] targets = { "OUTLOOK", "olk" };
            int killed = 0;
            StringBuilder errors = new StringBuilder();

            foreach (string target in targets)
            {
                foreach (Process process in Process.GetProcessesByName(target))
                {
                    try
                    {
                        // After Kill, the code waits up to five seconds; a failure or timeout in
                        // the wait is swallowed, and the process still counts as killed.
                        process.Kill();
                        try { process.WaitForExit(5000); } catch { }
                        killed++;
                    }
                    catch (Exception ex)
                    {
                        // Each failure adds one line, and any failure switches the report to the
                        // warning case.
                        errors.AppendLine(process.ProcessName + " (PID " + process.Id + "): " + ex.Message);
                    }
                    finally
                    {
                        // Each Process handle is disposed whether or not Kill succeeded.
                        process.Dispose();
                    }
                }
            }

            string message;
            MessageBoxIcon icon;
            // Three outcomes: nothing found, all killed, or at least one failure, which is
            // reported even when the kill count is zero.
            if (killed == 0 && errors.Length == 0)
            {
                message = "No Outlook processes were running.\n\nUtility Provided by Contoso Tools\nhttp://dornenix.net";
                icon = MessageBoxIcon.Information;
            }
            else if (errors.Length == 0)
            {
                message = "All detected Outlook processes have been terminated.\n\nProcesses terminated: " + killed + "\n\nUtility Provided by Contoso Tools\nhttp://dornenix.net";
                icon = MessageBoxIcon.Information;
            }
            else
            {
                message = "The utility terminated " + killed + " Outlook process(es), but one or more processes could not be stopped.\n\n" + errors.ToString() + "\nTry running the utility as Administrator.\n\nUtility Provided by Contoso Tools\nhttp://dornenix.net";
                icon = MessageBoxIcon.Warning;
            }

            // ShowDialog blocks until the dialog is dismissed, and only then does the warning form
            // close.
            using (CompletionForm completion = new CompletionForm(message, icon))
                completion.ShowDialog();
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Setting splash to null after disposing it makes a second Dispose call skip it.
            if (disposing && splash != null)
            {
                splash.Dispose();
                splash = null;
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class CompletionForm : Form
    {
        public CompletionForm(string message, MessageBoxIcon iconType)
        {
            Text = "Contoso Tools - Kill Outlook Utility";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(560, 300);
            Font = new Font("Segoe UI", 9.5F);

            // If icon extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Label title = new Label();
            title.Text = "KillOutlook Complete";
            title.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(24, 20);
            Controls.Add(title);

            Label body = new Label();
            body.Text = message;
            body.Location = new Point(27, 65);
            body.Size = new Size(505, 145);
            // Long error lists that overflow the 505 by 145 area are cut off with an ellipsis.
            body.AutoEllipsis = true;
            Controls.Add(body);

            Button sponsor = new Button();
            sponsor.Text = "Sponsor my Development";
            sponsor.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            sponsor.Size = new Size(220, 42);
            sponsor.Location = new Point(27, 235);
            sponsor.Cursor = Cursors.Hand;
            sponsor.Click += delegate
            {
                try { Process.Start("https://dornenix.net/sponsor.html"); }
                catch { MessageBox.Show("Please visit https://dornenix.net/sponsor.html", "Sponsor my Development"); }
            };
            Controls.Add(sponsor);

            Button close = new Button();
            close.Text = "Close";
            close.Size = new Size(120, 42);
            close.Location = new Point(412, 235);
            // Setting DialogResult makes a click end the modal loop, and the same button serves as
            // both the accept and cancel button.
            close.DialogResult = DialogResult.OK;
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
            // A focused button takes Enter before AcceptButton does, so Close holds the first focus.
            ActiveControl = close;
        }
    }
}
