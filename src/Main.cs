/*
 * The main window: its menu drives one simulator, using settings from the parameters object given
 * to the constructor, and its status label shows either the listening address and port or
 * "Stopped". Start reads ip_address, mpe_port, flash_file and sdcard_directory again on each call,
 * so a setting stored after the window opens is used at the next Start. When the start fails, the
 * label shows "Stopped" and the communications error dialog opens. Stop and Minimize are public,
 * so they can be called directly without a click, as the tests do.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;

namespace SimulatorForm
{
    /// <summary>
    /// The main window. Its Start, Stop and Minimize handlers are also called by pipe_command for
    /// the commands another copy hands on, so it must be Application.OpenForms[0].
    /// </summary>
    public class Main : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem simulatorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem minimizeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;

        protected communications_parameters parameters;
        /// <summary>
        /// One engine serves the window for its whole life. Its Start stops any earlier listener
        /// first, so a second Start restarts on the current settings instead of failing on its own
        /// busy port.
        /// </summary>
        protected MC400SimulatorLib.Simulator simulator = new MC400SimulatorLib.Simulator();

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public Main(communications_parameters parameters)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            this.parameters = parameters;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.simulatorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.minimizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.simulatorToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(284, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // simulatorToolStripMenuItem
            // 
            this.simulatorToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.minimizeToolStripMenuItem});
            this.simulatorToolStripMenuItem.Name = "simulatorToolStripMenuItem";
            this.simulatorToolStripMenuItem.Text = "&Simulator";
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Text = "&Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Text = "S&top";
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // minimizeToolStripMenuItem
            // 
            this.minimizeToolStripMenuItem.Name = "minimizeToolStripMenuItem";
            this.minimizeToolStripMenuItem.Text = "&Minimize";
            this.minimizeToolStripMenuItem.Click += new System.EventHandler(this.minimizeToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Text = "&About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 140);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(284, 22);
            this.statusStrip1.TabIndex = 1;
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Text = "Stopped";
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 162);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Main";
            this.Text = "MC400 Simulator";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Starts the simulator on the address and port in the parameters. When it cannot listen
        /// there, the communications error dialog names them and the simulator stays stopped.
        /// </summary>
        public void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            IPAddress address = null;
            string mpe_port;

            mpe_port = parameters.read("mpe_port");
            try
            {
                // ip_address holds the address as a decimal unsigned integer. If this parse
                // throws, address stays null and the error message shows an empty address.
                address = new IPAddress(uint.Parse(parameters.read("ip_address")));
                // int.Parse of a non-numeric mpe_port also lands in the catch below.
                simulator.Start(address, int.Parse(mpe_port), parameters.read("flash_file"), parameters.read("sdcard_directory"));
                statusLabel.Text = string.Format("{0}:{1}", address, mpe_port);
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Stopped";
                new CommunicationsParameterError().ShowDialog(string.Format("The simulator cannot listen on address {0}, port {1}.", address, mpe_port), ex.Message);
            }
        }

        public void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            simulator.Stop();
            statusLabel.Text = "Stopped";
        }

        public void minimizeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            About about = new About();

            // The version shown is the file version of the simulator library on disk, not the
            // version of this executable.
            about.SetDllVersion(FileVersionInfo.GetVersionInfo(typeof(MC400SimulatorLib.Simulator).Assembly.Location).FileVersion);
            about.SetSystem(Environment.OSVersion.ToString());
            about.ShowDialog(this);
        }
    }
}
