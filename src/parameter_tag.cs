/*
 * Describes one setting: its XML element name, registry key, registry value name, command-line key
 * and default. The constructor copies each non-null, null-terminated character pointer into a
 * managed string.
 */
using System.Windows.Forms;

namespace SimulatorForm
{
    public class parameter_tag
    {
        public string xml_tag;
        public string registry_key;
        public string registry_tag;
        public string command_tag;
        public string default_value;

        /// <summary>
        /// The constructor calls this first, so any field whose pointer is null stays null.
        /// </summary>
        public void initialise()
        {
            xml_tag = null;
            registry_key = null;
            registry_tag = null;
            command_tag = null;
            default_value = null;
        }

        public unsafe parameter_tag(char* xml_tag, char* registry_key, char* registry_tag, char* command_tag, char* default_value)
        {
            initialise();
            if (xml_tag != null)
            {
                this.xml_tag = new string(xml_tag);
            }
            if (registry_key != null)
            {
                this.registry_key = new string(registry_key);
            }
            if (registry_tag != null)
            {
                this.registry_tag = new string(registry_tag);
            }
            if (command_tag != null)
            {
                this.command_tag = new string(command_tag);
            }
            if (default_value != null)
            {
                this.default_value = new string(default_value);
            }
        }
    }
}
