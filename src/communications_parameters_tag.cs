namespace SimulatorForm
{
    public partial class communications_parameters
    {
        /// <summary>
        /// The options table: xml_tag, registry_key, registry_tag, command_tag, default_value.
        /// load fills in the defaults of flash_file and sdcard_directory for the instance.
        /// </summary>
        static unsafe communications_parameters()
        {
            fixed (char* hostname = "hostname", mpe_port = "mpe_port", flash_file = "flash_file", sdcard_directory = "sdcard_directory",
                settings = "Settings", FlashFile = "FlashFile", SDCardDirectory = "SDCardDirectory")
            {
                tag = new parameter_tag[] {
                    new parameter_tag(hostname, null, null, hostname, null),
                    new parameter_tag(mpe_port, null, null, mpe_port, null),
                    new parameter_tag(flash_file, settings, FlashFile, flash_file, null),
                    new parameter_tag(sdcard_directory, settings, SDCardDirectory, sdcard_directory, null),
                };
            }
        }
    }
}
