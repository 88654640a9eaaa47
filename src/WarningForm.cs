/*
 * A borderless window shows an embedded splash image stretched to a client size that keeps the
 * 1536x1024 design aspect. ScalePoint and ScaleSize turn design coordinates into client pixels
 * from the current ClientSize, so ChooseSize has to be applied first. A white panel covers the
 * splash's footer band, and three fixed-size buttons are centred over it. Cancel closes the form,
 * Continue runs ExecuteKill and Sponsor runs OpenSponsorPage, and mouse and key handlers are
 * attached to the form surface.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DorneNix.KillOutlook {
    internal sealed partial class WarningForm : Form {
        private const int DesignWidth = 1536;
        private const int DesignHeight = 1024;
        private Image splash;
        private Button sponsorButton;
        /// <summary>
        /// These hit rectangles are in design-space pixels, not client pixels.
        /// </summary>
        private readonly Rectangle cancelRect = new Rectangle(518, 775, 360, 120);
        private readonly Rectangle continueRect = new Rectangle(940, 775, 438, 120);
        private readonly Rectangle closeRect = new Rectangle(1455, 0, 81, 70);

        public WarningForm() {
            Text = "VE Systems - Kill Outlook Utility";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            KeyPreview = true;
            BackColor = Color.White;
            // This must come before the ScalePoint and ScaleSize calls below, because both divide
            // the current ClientSize by the design size.
            ClientSize = ChooseSize();
            DoubleBuffered = true;
            try {
                // If the icon cannot be read, the empty catch leaves the default form icon in
                // place.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { }

            splash = LoadEmbeddedSplash();
            BackgroundImage = splash;
            BackgroundImageLayout = ImageLayout.Stretch;

            Panel footerMask = new Panel();
            footerMask.BackColor = Color.White;
            // At a 1152x768 client, the footer rectangle (470,748,970,180) becomes a panel at
            // (352,561) of size 728x135. Math.Round sends the .5 cases to the even value.
            footerMask.Location = ScalePoint(470, 748);
            footerMask.Size = ScaleSize(970, 180);
            Controls.Add(footerMask);

            // Button sizes are not scaled. The row is always 3×210+2×18 = 666 px wide and is
            // centred, so at a width of 1152, firstX = (1152−666)/2 = 243.
            int buttonWidth = 210;
            int buttonGap = 18;
            int rowWidth = (buttonWidth * 3) + (buttonGap * 2);
            int firstX = (ClientSize.Width - rowWidth) / 2;
            // Only the Y coordinate is scaled: 790×768/1024 = 592.5, which rounds to 592.
            int buttonY = ScalePoint(0, 790).Y;

            Button cancelButton = CreateActionButton("Cancel", new Point(firstX, buttonY));
            cancelButton.Click += delegate { Close(); };
            Controls.Add(cancelButton);

            sponsorButton = CreateActionButton("Sponsor my Development", new Point(firstX + buttonWidth + buttonGap, buttonY));
            sponsorButton.Click += delegate { OpenSponsorPage(); };
            Controls.Add(sponsorButton);

            Button continueButton = CreateActionButton("Continue", new Point(firstX + ((buttonWidth + buttonGap) * 2), buttonY));
            continueButton.BackColor = Color.FromArgb(22, 119, 220);
            continueButton.ForeColor = Color.White;
            continueButton.FlatAppearance.BorderColor = Color.FromArgb(22, 119, 220);
            continueButton.Click += delegate { ExecuteKill(); };
            Controls.Add(continueButton);

            CancelButton = cancelButton;
            AcceptButton = continueButton;
            // A focused button takes Enter before AcceptButton does, so Continue holds the first focus.
            ActiveControl = continueButton;

            // The panel was added first, so it sits in front of later controls in the z-order.
            // Without these calls it would hide the buttons.
            cancelButton.BringToFront();
            sponsorButton.BringToFront();
            continueButton.BringToFront();

            MouseMove += OnSplashMouseMove;
            MouseClick += OnSplashMouseClick;
            KeyDown += OnSplashKeyDown;
        }

        /// <summary>
        /// Reads the splash drawn in the design space from the assembly into a bitmap of its own, so
        /// the resource stream can be closed at once.
        /// </summary>
        private static Image LoadEmbeddedSplash() {
            using (Stream stream = typeof(WarningForm).Assembly.GetManifestResourceStream("DorneNix.KillOutlook.Splash.png"))
            using (Image image = Image.FromStream(stream)) {
                return new Bitmap(image);
            }
        }

        private Button CreateActionButton(string text, Point location) {
            Button button = new Button();
            button.Text = text;
            button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            button.Size = new Size(210, 48);
            button.Location = location;
            button.Anchor = AnchorStyles.Bottom;
            button.Cursor = Cursors.Hand;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(180, 190, 200);
            button.BackColor = Color.White;
            button.ForeColor = Color.FromArgb(35, 54, 74);
            return button;
        }

        private Point ScalePoint(int x, int y) {
            return new Point((int)Math.Round((double)x * ClientSize.Width / DesignWidth), (int)Math.Round((double)y * ClientSize.Height / DesignHeight));
        }

        private Size ScaleSize(int width, int height) {
            return new Size((int)Math.Round((double)width * ClientSize.Width / DesignWidth), (int)Math.Round((double)height * ClientSize.Height / DesignHeight));
        }

        private Size ChooseSize() {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Keeps a 40 px margin inside the working area and caps the window at 1152x768.
            int maxWidth = Math.Min(1152, area.Width - 40);
            int maxHeight = Math.Min(768, area.Height - 40);
            // The smaller ratio keeps the aspect ratio. For a 1366x728 working area, maxHeight is
            // 688, so the scale is min(0.75, 0.671875) and the size is 1032x688 after truncation.
            double scale = Math.Min((double)maxWidth / DesignWidth, (double)maxHeight / DesignHeight);
            if (scale > 1.0) scale = 1.0;
            return new Size((int)(DesignWidth * scale), (int)(DesignHeight * scale));
        }
    }
}
