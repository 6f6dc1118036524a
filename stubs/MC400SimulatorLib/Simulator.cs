// Stand-in for MC400SimulatorLib.dll, the simulator engine, which is the maker's own and can't be
// had here. It runs no firmware: Start only makes the unit's files where they are missing and
// listens on its MPE port, so that the front end can be built, started and tested.
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MC400SimulatorLib
{
    public class Simulator
    {
        protected TcpListener listener;

        /// <summary>
        /// Restarts when already running. Throws when address:port cannot be listened on.
        /// </summary>
        public void Start(IPAddress address, int port, string flash_file, string sdcard_directory)
        {
            Stop();
            Directory.CreateDirectory(sdcard_directory);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(flash_file)));
            if (!File.Exists(flash_file))
            {
                File.Create(flash_file).Close();
            }
            listener = new TcpListener(address, port);
            listener.Start();
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
        }
    }
}
