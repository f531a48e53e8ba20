/*
 * Builds and shows the prompt window: an icon, a logo, a white header panel holding a title, a
 * subtitle and a message, up to three buttons, and a timeout timer. Each way the form ends sets
 * Result before closing, and Main returns it as the exit code: 1 to 3 for the buttons, 4 for the
 * timeout, and 10 to 12 for failures during construction. Closing the window any other way leaves
 * Result at its default of 0. The constructor also shows the window, so Main only runs the message
 * loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VALRORIOMessageUI
{
    class MyForm : Form
    {
        private readonly Panel fondblanc;
        private readonly PictureBox pictureBox;
        private readonly Label instructionLabelSoftware;
        private readonly Label instructionLabel1;
        private readonly Label instructionLabel2;
        private readonly Button TheButton1;
        private readonly Button TheButton2;
        private readonly Button TheButton3;
        private readonly Timer timeoutTimer;
        /// <summary>
        /// Main reads this as the exit code after the form closes.
        /// </summary>
        public int Result { get; private set; }

        public MyForm(string WindowsTitle, string Title, string SubTitle, string Message, string Button1, string Button2, string Button3, int timeout)
        {
            try
            {
                // Load icon
                var assembly = Assembly.GetExecutingAssembly();
                // The icon is an embedded resource, unlike the logo, which is a loose PNG file
                // that Main located.
                using (Stream iconStream = assembly.GetManifestResourceStream("VALRORIOMessageUI.Ressources.logo.ico"))
                {
                    if (iconStream != null)
                    {
                        Icon = new Icon(iconStream);
                    }
                    else
                    {
                        Fonction.LOG("Error : logo.ico not found");
                        // Close before the window has a handle disposes the form, so construction
                        // stops here and Main returns this code without running the form.
                        Result = 11;
                        Close();
                        return;
                    }
                }

                Size = new Size(600, 320);
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                Text = "GarriTix - " + WindowsTitle;

                // Set background color
                fondblanc = new Panel()
                {
                    Size = new Size(600, 220),
                    Left = 0,
                    Top = 0,
                    BackColor = Color.White
                };

                // PictureBox
                if (File.Exists(GlobaleVariables.LogoPath))
                {
                    // Image.FromFile keeps the file open for as long as the image exists.
                    pictureBox = new PictureBox()
                    {
                        Size = new Size(70, 70),
                        Left = 30,
                        Top = 30,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = Image.FromFile(GlobaleVariables.LogoPath),
                        BackColor = Color.White
                    };
                    Controls.Add(pictureBox);
                }
                else
                {
                    Fonction.LOG("Error : Png File not found");
                    // Same rule as the icon: the form is disposed and Main returns 12.
                    Result = 12;
                    Close();
                    return;
                }

                // Labels
                instructionLabelSoftware = new Label()
                {
                    Size = new Size(450, 30),
                    AutoSize = false,
                    Left = 115,
                    Top = 40,
                    Text = Title,
                    Font = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold),
                    BackColor = Color.Transparent
                };

                instructionLabel1 = new Label()
                {
                    Size = new Size(450, 20),
                    AutoSize = true,
                    Left = 117,
                    Top = 70,
                    Text = SubTitle,
                    Font = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Bold),
                    ForeColor = Color.Green,
                    BackColor = Color.Transparent
                };

                // Centres the 520-pixel message within the client area. With a client width of
                // 584, Left is (584 - 520) / 2 = 32.
                instructionLabel2 = new Label()
                {
                    Size = new Size(520, 100),
                    AutoSize = false,
                    Left = (ClientSize.Width - 520) / 2,
                    Top = 120,
                    Text = Message,
                    BackColor = Color.Transparent
                };

                // Button1
                TheButton1 = new Button()
                {
                    Size = new Size(150, 30),
                    Top = 235,
                    Left = 30,
                    Text = Button1,
                    AutoSize = true
                };
                // Each button stores its own code (1, 2 or 3) before closing, so the exit code
                // tells Main which one was clicked.
                TheButton1.Click += (sender, e) => { Result = 1; Close(); };

                // Button2
                TheButton2 = new Button()
                {
                    Size = new Size(150, 30),
                    Top = 235,
                    Left = 210,
                    Text = Button2,
                    AutoSize = true
                };
                TheButton2.Click += (sender, e) => { Result = 2; Close(); };

                // Button3
                TheButton3 = new Button()
                {
                    Size = new Size(150, 30),
                    Top = 235,
                    Left = 400,
                    Text = Button3,
                    AutoSize = true
                };
                TheButton3.Click += (sender, e) => { Result = 3; Close(); };

                // Addings
                fondblanc.Controls.Add(instructionLabelSoftware);
                // The labels sit inside the white panel, whose 220-pixel height ends above the
                // buttons at 235. Their transparent background shows the panel's white.
                fondblanc.Controls.Add(instructionLabel1);
                fondblanc.Controls.Add(instructionLabel2);
                Controls.Add(fondblanc);
                // An empty caption leaves that button out, so a prompt can offer fewer choices.
                // Positions stay fixed, so a missing Button2 leaves a gap between the other two.
                if (!string.IsNullOrEmpty(Button1))
                {
                    Controls.Add(TheButton1);
                }
                if (!string.IsNullOrEmpty(Button2))
                {
                    Controls.Add(TheButton2);
                }
                if (!string.IsNullOrEmpty(Button3))
                {
                    Controls.Add(TheButton3);
                }

                // Timer
                timeoutTimer = new Timer
                {
                    Interval = timeout * 60 * 1000
                };
                // The interval set above is in milliseconds, so the default 10 minutes gives
                // 600000. A timeout below 1 makes the Interval setter throw, and the catch below
                // sets Result to 10.
                timeoutTimer.Tick += (sender, e) =>
                {
                    // Stopping first keeps the timer from firing again while the form closes; 4
                    // tells Main that the prompt timed out.
                    timeoutTimer.Stop();
                    Result = 4;
                    Close();
                };
                // The countdown starts during construction, but ticks are delivered only once the
                // message loop in Main is running.
                timeoutTimer.Start();

                // Keeps the prompt above other windows. It is shown minimized and then restored to
                // normal here, before Application.Run takes over.
                TopMost = true;
                WindowState = FormWindowState.Minimized;
                Show();
                WindowState = FormWindowState.Normal;
            }
            catch (Exception ex)
            {
                // Any other failure during construction, such as an unreadable image or an invalid
                // timeout, ends with Result 10.
                Fonction.LOG(ex.ToString());
                Result = 10;
                Close();
            }
        }
    }
}
