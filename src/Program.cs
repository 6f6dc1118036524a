using System;
using System.Windows.Forms;

namespace SimulatorForm
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application. A copy that only registers, or hands a
        /// command to the copy already running, stops after load.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            communications_parameters parameters = new communications_parameters();

            if (parameters.load(args))
            {
                parameters.start();
                Application.Run(new Main(parameters));
                parameters.stop();
            }
        }
    }
}
