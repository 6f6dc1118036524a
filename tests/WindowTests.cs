/*
 * These tests drive the main window and two dialogs without showing any of them modally, and they
 * read results from controls by their designer names. The menu handlers are called directly, the
 * way pipe_command calls them. A second communications_parameters load hands /start to the running
 * copy, whose window then starts the simulator. The files go to a temporary folder, and each test
 * that starts the simulator stops it, which frees its TCP port.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using SimulatorForm;
using Xunit;

namespace SimulatorForm.Tests
{
    /// <summary>
    /// The main window and the dialogs under Xvfb; none is shown modally.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// The flash file and SD card folder go here. Start creates them when they are missing, so
        /// the folder needs no setup.
        /// </summary>
        static string folder = Path.Combine(Path.GetTempPath(), "mc400-tests");

        static communications_parameters loaded(params string[] args)
        {
            communications_parameters parameters = new communications_parameters();

            Assert.True(parameters.load(args));
            return parameters;
        }

        static string status(Main main)
        {
            // The label is reached by name through the Controls and Items collections, because the
            // form's fields are private.
            return ((StatusStrip)main.Controls["statusStrip1"]).Items["statusLabel"].Text;
        }

        [Fact]
        public void start_stop_and_minimize_as_pipe_command_calls_them()
        {
            string flash_file = Path.Combine(folder, "simulator.flash");
            // No ip_address or hostname is given, so Start listens on the default loopback
            // address.
            Main main = new Main(loaded("mpe_port=4104", "flash_file=" + flash_file, "sdcard_directory=" + Path.Combine(folder, "SDCARD")));

            // Not shown: with no window manager under Xvfb, a shown window is never minimized.
            using (main)
            {
                main.startToolStripMenuItem_Click(this, null);
                Assert.Equal("127.0.0.1:4104", status(main));
                // Start creates the missing flash file before it listens.
                Assert.True(File.Exists(flash_file));
                // A successful connection proves the listener is up, and Close releases the client
                // at once.
                new TcpClient("127.0.0.1", 4104).Close();

                main.stopToolStripMenuItem_Click(this, null);
                Assert.Equal("Stopped", status(main));
                // After Stop the port refuses connections, which TcpClient reports as a
                // SocketException.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 4104));

                main.minimizeToolStripMenuItem_Click(this, null);
                Assert.Equal(FormWindowState.Minimized, main.WindowState);
            }
        }

        [Fact]
        public void start_sent_by_a_second_copy_starts_the_running_one()
        {
            communications_parameters running = loaded("mpe_port=4105", "flash_file=" + Path.Combine(folder, "simulator.flash"), "sdcard_directory=" + folder);
            Main main = new Main(running);

            using (main)
            {
                // Showing the form gives it a handle and places it in Application.OpenForms, where
                // pipe_command finds it.
                main.Show();
                // From here the running copy accepts commands from another copy, until stop in the
                // finally block.
                running.start();
                try
                {
                    // The second copy hands /start on and does not start itself.
                    Assert.False(new communications_parameters().load(new string[] { "/start" }));
                    // The loop pumps window messages with DoEvents until the label leaves
                    // "Stopped" or ten seconds pass.
                    for (DateTime end = DateTime.Now.AddSeconds(10); status(main) == "Stopped" && DateTime.Now < end; )
                    {
                        Application.DoEvents();
                    }
                    Assert.Equal("127.0.0.1:4105", status(main));
                }
                finally
                {
                    running.stop();
                    // This stops the simulator that the handed-on /start began, freeing port 4105
                    // for later runs.
                    main.stopToolStripMenuItem_Click(this, null);
                }
            }
        }

        [Fact]
        public void about_shows_the_program_version_and_copyright()
        {
            using (About about = new About())
            {
                about.Show();
                Assert.Equal("1,0,0,0", about.Controls["versionText"].Text);
                Assert.Contains("BellaDex", about.Controls["copyrightText"].Text);
            }
        }

        /// <summary>
        /// A subclass sets ErrorDetails directly, so the dialog can be shown modelessly instead of
        /// through the two-argument ShowDialog.
        /// </summary>
        class shown_error : CommunicationsParameterError
        {
            public shown_error(string details)
            {
                ErrorDetails = details;
            }
        }

        [Fact]
        public void error_details_replace_the_message_once_and_ok_closes()
        {
            using (shown_error error = new shown_error("details"))
            {
                Button details;

                error.Show();
                details = (Button)error.Controls["buttonDetails"];
                details.PerformClick();
                Assert.Equal("details", error.Controls["ErrorMessage"].Text);
                // The details button disables itself after one click, so the message is replaced
                // only once.
                Assert.False(details.Enabled);

                ((Button)error.Controls["buttonOK"]).PerformClick();
                // The OK button sets DialogResult even on a dialog that is not modal.
                Assert.Equal(DialogResult.OK, error.DialogResult);
            }
        }
    }
}
