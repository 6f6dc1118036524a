/*
 * Holds the simulator's run-time settings as child elements of one XML document. load builds that
 * document from key=value arguments, registry values and defaults, all described by the static tag
 * table. store and read lock the document with Monitor, so the pipe thread and the UI can share
 * it; store can also write a value to the registry and turns a hostname into ip_address. A named
 * pipe lets a second copy pass /minimize, /start or /stop to the running copy: start launches the
 * server thread, pipe_thread hands each command to the first open form, and stop waits for that
 * thread to end. load must run first, since it creates the document.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Xml;
using System.Windows.Forms;
using System.Threading;
using System.Net;

namespace SimulatorForm
{
    public partial class communications_parameters
    {
        /// <summary>
        /// The root element is simulator, and each setting is a child named by its xml_tag. This
        /// document is also the lock object for store and read.
        /// </summary>
        protected System.Xml.XmlDocument parameters;

        protected unsafe void* pipe_server_handle;
        /// <summary>
        /// The server in pipe_thread and the client in send_command both use this name, so two
        /// copies meet on the same local pipe.
        /// </summary>
        protected string pipe_name = "MC400Simulator";
        /// <summary>
        /// start sets this to 1 and stop sets it to 0; pipe_thread checks it at least every 100 ms.
        /// It is volatile so that the loop sees a change made on the UI thread.
        /// </summary>
        protected volatile int pipe_run;
        /// <summary>
        /// Stays 1 from start until pipe_thread's finally block runs; stop waits on it.
        /// </summary>
        protected volatile int pipe_running;
        /// <summary>
        /// The table of known settings, shared by all instances. load and store search it linearly
        /// by command_tag or xml_tag, and load rewrites two of its default values.
        /// </summary>
        protected static parameter_tag[] tag;
        protected delegate void invoke_pipe_command(string command);
        /// <summary>
        /// Static entry point for ParameterizedThreadStart; the instance arrives as the thread
        /// argument.
        /// </summary>
        protected static void pipe_thread(object data) { ((communications_parameters)data).pipe_thread(); }

        /// <summary>
        /// Runs on the UI thread through Invoke. It treats the first open form as Main and calls
        /// its menu handlers with null EventArgs. The comparison is case-sensitive, but load
        /// lowercases switches before sending them.
        /// </summary>
        protected void pipe_command(string command)
        {
            if (string.Compare(command, "/minimize") == 0)
            {
                ((Main)Application.OpenForms[0]).minimizeToolStripMenuItem_Click(this, null);
            }
            else if (string.Compare(command, "/start") == 0)
            {
                ((Main)Application.OpenForms[0]).startToolStripMenuItem_Click(this, null);
            }
            else if (string.Compare(command, "/stop") == 0)
            {
                ((Main)Application.OpenForms[0]).stopToolStripMenuItem_Click(this, null);
            }
            else
            {
                MessageBox.Show("Unknown parameter " + command);
            }
        }

        protected uint resolve_hostname(string host)
        {
            int l;
            uint ip = uint.MaxValue;

            if (string.Compare(host, "0.0.0.0") == 0)
            {
                ip = 0;
            }
            else
            {
                IPAddress[] addresses = Dns.GetHostAddresses(host);

                // Stops at the first 4-byte address; 16-byte IPv6 addresses are passed over.
                for (l = 0; ip == uint.MaxValue && l < addresses.Length; l++)
                {
                    byte[] b;
                    b = addresses[l].GetAddressBytes();

                    if (b.Length == 4)
                    {
                        ip = BitConverter.ToUInt32(b, 0);
                    }
                }
            }

            return ip;
        }

        /// <summary>
        /// Creates or overwrites the child element name. When permanent is set, the value is also
        /// written under the tag's registry key, if name is in tag. Any exception leaves the result
        /// false and appends a line to reason.
        /// </summary>
        public bool store(string name, string value, bool permanent, ref string reason)
        {
			int i;
            XmlNode node;
            XmlNode root;
            XmlElement xml = null;
            bool ret;

            ret = false;
            // Monitor is reentrant, so the recursive store of ip_address below enters the same
            // lock again on this thread.
            Monitor.Enter(parameters);
            try
            {
                root = parameters.DocumentElement;
                if (root != null)
                {
                    node = root.SelectSingleNode(name);
                }
                else
                {
                    node = null;
                }
                if (node == null)
                {
                    xml = parameters.CreateElement(name);
                    xml.InnerText = value;
                    root.AppendChild(xml);
                }
                else
                {
                    node.InnerText = value;
                }

                if (permanent)
                {
                    // Linear search. If name is not in the table, i ends at tag.Length and nothing
                    // goes to the registry.
                    for (i = 0; i < tag.Length && string.Compare(tag[i].xml_tag, name) != 0; i++)
                    {
                    }
                    if (i < tag.Length)
                    {
                        simulator_registry.write(tag[i].registry_key, tag[i].registry_tag, value);
                    }
                }


                // If we just set a hostname we need to resolve it 
                // and set the resolved ip address
                if (string.Compare(name, "hostname") == 0)
                {
                    uint ip;

                    ip = resolve_hostname(value);
                    ret = store("ip_address", ip.ToString(), permanent, ref reason);
                }
                else
                {
                    ret = true;
                }
            }
            catch (Exception e)
            {
                // reason gathers one line per failure, for the caller to show.
                reason += string.Format("{0} storing XML tag <{1}>{2}</{1}>\n", e.Message, name, value);
            }
            finally
            {
                Monitor.Exit(parameters);
            }

            return ret;
        }

        public string read(string name)
        {
            return (read(parameters, name));
        }
        /// <summary>
        /// Returns the element's text, or null when the element is missing or the document has no
        /// root. load passes its new document in explicitly. An error shows a message box and
        /// returns null.
        /// </summary>
        public string read(XmlDocument parameters, string name)
        {
            XmlNode xml = null;
            XmlNode root;
            string value = null;

            Monitor.Enter(parameters);
            try
            {
                root = parameters.DocumentElement;
                if (root != null)
                {
                    xml = root.SelectSingleNode(name);
                }
                else
                {
                    xml = null;
                }
                if(xml != null)
                {
                    value = xml.InnerText;
                }
            }
            catch (Exception ee)
            {
                System.Windows.Forms.MessageBox.Show(ee.Message, "MC400Simulator");
            }
            finally
            {
                Monitor.Exit(parameters);
            }

            return value;
        }

        /// <summary>
        /// Serves pipe_name on a background thread until stop(); commands from other copies are
        /// handed to pipe_command.
        /// </summary>
        public void start()
        {
            Thread thread;

            // pipe_running is raised before the thread exists, so a stop called at once still
            // waits for the thread.
            pipe_run = 1;
            pipe_running = 1;
            thread = new Thread(new ParameterizedThreadStart(pipe_thread));
            // A background thread does not keep the process alive once the forms have closed.
            thread.IsBackground = true;
            thread.Start(this);
        }

        /// <summary>
        /// Waits for a client in steps of 100 ms so that stop() is seen. A copy that cannot serve
        /// pipe_name, because another copy does, ends this thread and runs on without it.
        /// </summary>
        protected void pipe_thread()
        {
            try
            {
                while (pipe_run != 0)
                {
                    // Only one server instance is allowed. While another process holds the name,
                    // construction throws and the catch ends the thread. Each client gets a new
                    // stream, because the using block disposes it after one read.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipe_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        IAsyncResult connection;

                        connection = pipe.BeginWaitForConnection(null, null);
                        // Waits in 100 ms steps, so a cleared pipe_run is noticed quickly.
                        while (pipe_run != 0 && !connection.AsyncWaitHandle.WaitOne(100))
                        {
                        }
                        // False when stop came before any client. The stream is then disposed with
                        // the wait still pending, and the outer loop ends.
                        if (connection.IsCompleted)
                        {
                            string command;

                            pipe.EndWaitForConnection(connection);
                            // Reads until the client closes its end, so each connection carries
                            // exactly one command.
                            command = new StreamReader(pipe).ReadToEnd();
                            // Invoke blocks until pipe_command has finished on the UI thread.
                            Application.OpenForms[0].Invoke(new invoke_pipe_command(pipe_command), command);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // another copy serves pipe_name: run on without it
            }
            finally
            {
                pipe_running = 0;
            }
        }

        /// <summary>
        /// Hands command to the copy serving pipe_name; throws when there is none.
        /// </summary>
        protected void send_command(string command)
        {
            // Connect waits up to 1000 ms and throws if no copy serves the pipe. In load, that
            // exception reaches the catch and becomes an error message.
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipe_name, PipeDirection.Out))
            {
                pipe.Connect(1000);
                // Disposing the writer flushes the command and closes the pipe, which lets the
                // server's ReadToEnd return.
                using (StreamWriter writer = new StreamWriter(pipe))
                {
                    writer.Write(command);
                }
            }
        }

        public void stop()
        {
            pipe_run = 0; // ask pipe server thread to stop

            // wait for pipe server thread to stop
            if (pipe_running != 0)
            {
                do
                {
                    // Keeps the UI pumping, because pipe_thread may be blocked in Invoke waiting
                    // for this thread; without this, the two would wait on each other.
                    Application.DoEvents();
                    Thread.Sleep(100);
                } while (pipe_running != 0);
            }
        }

        /// <summary>
        /// Returns true only when the simulator should go on to start. A one-word argument, known
        /// or unknown, sets start to false. An unknown key=value argument only adds a warning.
        /// </summary>
        public bool load(string[] args)
        {
            bool ret;
            bool start;
            string reason;
            string[] kv;
            int i;
            string ip_address;
            string mpe_port;
            string instance;

            ret = true;
            start = true;
            reason = "";

            try
            {
                parameters = new XmlDocument();
                parameters.LoadXml("<simulator/>");

                for (i = 0; ret && i < args.Length; i++)
                {
                    int j;

                    // Splits on every '=', so a=b=c gives three parts and falls to the unknown
                    // branch.
                    kv = args[i].Split(new char[] { '=' });

                    if (kv.Length == 2)  
                    { 
                        // command-line parameter
                        for (j = 0; j < tag.Length && string.Compare(tag[j].command_tag, kv[0]) != 0; j++) {}
                        if (j < tag.Length)
                        {
                            // Not permanent: command-line values apply to this run only and are
                            // not written to the registry.
                            ret &= store(tag[j].xml_tag, kv[1], false, ref reason);
                        }
                        else
                        {
                            reason += "Unknown parameter " + args[i] + "\n";
                        }
                    }
                    else if (kv.Length == 1)
                    {
                        // Lowercased, so /Start matches; keys of key=value arguments are compared
                        // as given.
                        kv[0] = kv[0].ToLower();
                        if (string.Compare(kv[0], "/register") == 0)
                        {
                            // The result replaces ret rather than being combined with it. Because
                            // start is false, load returns false.
                            ret = application_registration.register_application(ref reason);
                            start = false;
                        }
                        else if (string.Compare(kv[0], "/unregister") == 0)
                        {
                            ret = application_registration.unregister_application(ref reason);
                            start = false;
                        }
                        else if (string.Compare(kv[0], "/remove") == 0)
                        {
                            ret = application_registration.remove_application(ref reason);
                            start = false;
                        }
                        else if (string.Compare(kv[0], "/minimize") == 0 ||
                            string.Compare(kv[0], "/start") == 0 ||
                            string.Compare(kv[0], "/stop") == 0)
                        {
                            // Handed to the copy already running; this copy does not start.
                            send_command(kv[0]);
                            start = false;
                        }
                        else
                        {
                            reason += "Unknown parameter " + kv[0];
                            start = false;
                        }
                    }
                    else 
                     {
                        reason += "Unknown parameter " + args[i] + "\n";
                        start = false;
                    }
                }
                if (ret)  // otherwise stop now before we change things by accident
                {
                    // Do some argument rationalisation...
                    // We have too many ways to define 'instance' leading to
                    // problems with the flash file of the instance getting overwritten by the wrong instance!
                    // It may be useful to permit more than one way to define an instance to avoid confusing the customer
                    // so develop a rule of 'higher is more specific, and controlling another
                    mpe_port = read(parameters, "mpe_port");
                    ip_address = read(parameters, "ip_address");
                    instance = null;
                    if (mpe_port != null && ip_address != null)
                    {
                        ip_address = new IPAddress(uint.Parse(ip_address)).ToString(); // normalise
                        instance = string.Format(@"{0}\{1}", ip_address, mpe_port);
                    }
                    else
                    {
                        if (mpe_port == null)
                        {
                            mpe_port = "23"; store("mpe_port", mpe_port, false, ref reason);
                        }
                        if (ip_address == null)
                        {
                            ip_address = "127.0.0.1"; store("hostname", ip_address, false, ref reason);
                        }
                        instance = "default";
                    }
                    // Must come before the registry reads below: set_subkey changes the prefix
                    // that open_key adds, giving each instance its own registry subtree.
                    simulator_registry.set_subkey(instance);

                    // We need to recalculate the default values.
                    for (i = 0; i < tag.Length && string.Compare(tag[i].xml_tag, "flash_file") != 0; i++);
                    if (i < tag.Length)
                    {
                        // Per-instance path under the user's local application data folder; it is
                        // used only when the registry has no value.
                        tag[i].default_value = string.Format(@"{0}\BellaDex\Simulator\{1}\simulator.flash", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), instance);
                    }
                    for (i = 0; i < tag.Length && string.Compare(tag[i].xml_tag, "sdcard_directory") != 0; i++) { ;}
                    if (i < tag.Length)
                    {
                        tag[i].default_value = string.Format(@"{0}\BellaDex\Simulator\{1}\SDCARD\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), instance);
                    }

                    // Load default values if there are not a value
                    for (i = 0; ret && i < tag.Length; i++)
                    {
                        // Only tags with all three names take part, since the others have no
                        // registry place.
                        if (tag[i].xml_tag != null && tag[i].registry_key != null && tag[i].registry_tag != null)
                        {
                            // read() applies the Monitor.Enter()/Monitor.Exit()
                            if (null == read(parameters, tag[i].xml_tag))
                            {
                                // Uses the registry value, or else the tag's default. Values given
                                // on the command line are already present, so they are skipped.
                                store(tag[i].xml_tag, simulator_registry.read_string(tag[i].registry_key, tag[i].registry_tag, tag[i].default_value), false, ref reason);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                reason += e.Message + " processing parameters";
                ret = false;
            }

            if (reason.Length > 0)
            {
                System.Windows.Forms.MessageBoxIcon icon;
                // Warnings alone show an exclamation icon; a failure shows an error icon.
                icon = ret == false ? MessageBoxIcon.Error : MessageBoxIcon.Exclamation;
                System.Windows.Forms.MessageBox.Show(reason, "MC400Simulator", System.Windows.Forms.MessageBoxButtons.OK, icon);
            }

            return (ret == true && start == true); // we are about to start
        }
    }
}
