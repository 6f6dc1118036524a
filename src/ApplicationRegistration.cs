using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace SimulatorForm
{
    public partial class simulator_registry
    {
        /// <summary>
        /// The instance name last given to set_subkey, or null until then.
        /// </summary>
        protected static string subkey;
        
        /// <summary>
        /// Walks hive\registry_prefix\path one level at a time, creating each missing level, and
        /// returns the deepest key opened for writing. Empty parts are dropped, so "a\\\\b\\" gives
        /// just "a" and "b". The path is relative to registry_prefix, so callers pass only the
        /// tail.
        /// </summary>
        public static RegistryKey open_key(RegistryKey hive, string path)
        {
            long i;
            RegistryKey k = null;
            RegistryKey k1;
            string[] keys;

            // T4 target just inserts '\\' which makes the string invalid delimiter
            keys = (registry_prefix + path).Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            // An empty name opens the hive itself, writable, as the start of the walk.
            k = hive.OpenSubKey("", true);
            
            for (i = 0; k != null && i < keys.Length; i++)
            {
                // Each level is opened writable so the returned key can take SetValue.
                k1 = k.OpenSubKey(keys[i], true);
                if (k1 == null) {
                    k1 = k.CreateSubKey(keys[i]);
                }
                k.Close();
                k = k1;
            }

            return (k);
        }

        /// <summary>
        /// Prefix with no instance folder; set_subkey replaces it.
        /// </summary>
        protected static string registry_prefix = @"Software\BellaDex\MC400\";
        public static string get_subkey()
        {
            return subkey;
        }
        public static void set_subkey(string subkey)
        {
            simulator_registry.subkey = subkey;
            registry_prefix = "Software\\BellaDex\\MC400\\" + string.Format("{0}\\", subkey);
        }
        /// <summary>
        /// Per-user settings go under HKCU. If the key cannot be opened, a message box is shown and
        /// the value is not written.
        /// </summary>
        public static void write(string path, string key, string value)
        {
            RegistryKey k;

            k = open_key(Registry.CurrentUser, path);
            if (k == null) {
                System.Windows.Forms.MessageBox.Show("Error opening registry key " + path, "MC400Simulator", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            else {
                k.SetValue(key, value, RegistryValueKind.String);
                k.Close();
            }
        }

        /// <summary>
        /// A missing or non-numeric stored value gives default_value.
        /// </summary>
        public static int read_int32(string key, string value, int default_value)
        {
            int i;
            return (int.TryParse(read_string(key, value, default_value.ToString()), out i) ? i : default_value);
        }

        /// <summary>
        /// Per-user settings, read from where write puts them. A missing value gives default_value.
        /// </summary>
        public static string read_string(string key, string value, string default_value)
        {
            RegistryKey k;
            object o = null;

            k = open_key(Registry.CurrentUser, key);
            if (k != null) {
                o = k.GetValue(value);
                k.Close();
            }

            return (o == null ? default_value : o.ToString());
        }

    }

    public partial class application_registration
    {
        // We should use Singleton here.
        // However there are issues; 
        // the same source module is used in the simulator and in the client
        // which uses a different singleton library development environment:
        // as yet we have been unable to find a way to conditionally use one or 
        // the other or neither in this case
        protected static RegistryKey hive = Registry.LocalMachine;

        /// <summary>
        /// Returns the higher of the file versions of this executable and MC400SimulatorLib.dll.
        /// Parts are split on commas and compared numerically from the left: "1,2,3" against
        /// "1,2,10" picks the library. If all shared parts are equal, the one with more parts wins,
        /// and the executable wins a full tie. A failure, such as a missing library or a
        /// non-numeric part, is shown in a message box and gives null.
        /// </summary>
        protected static string version()
        {
            string version = null;

            try
            {
                int i;

                int ret;
                String[] v, w;
                string executing, library;
                string exe, lib;

                executing = Assembly.GetExecutingAssembly().Location;
                exe = FileVersionInfo.GetVersionInfo(executing).FileVersion;
                library = Path.Combine(Path.GetDirectoryName(executing), "MC400SimulatorLib.dll");
                lib = FileVersionInfo.GetVersionInfo(library).FileVersion;
                v = exe.Split(',');
                w = lib.Split(',');

                // Stops at the first differing part or when either version runs out of parts.
                for (i = 0, ret = 0; ret == 0; i++) 
                {
                    if (i >= v.Length || i >= w.Length) 
                    {
                        break;
                    }
                    ret = int.Parse(v[i]) - int.Parse(w[i]);
                }
                if (ret > 0)  // executable newer than library: OK
                {
                    version = exe;
                }
                else if (ret < 0)
                {
                    version = lib;
                }
                else 
                {
                    // All shared parts are equal, so the number of parts decides.
                    if (v.Length > w.Length)  // executable version has more parts than library version: better
                    {
                        version = exe;
                    }
                    else if (v.Length < w.Length) 
                    {
                        version = lib;
                    }
                    else 
                    {
                        version = exe;    // it will be
                    }
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message + e.StackTrace, "MC400Simulator");
            }

            return (version == null ? null : version.Replace(',', '.')); // all version digits separated by dots
        }
        /// <summary>
        /// Proceeds only when elevate_uac("/register") returns true. It then stores the version
        /// under HKLM in a value named by this executable's path. Returns true only once that value
        /// has been written.
        /// </summary>
        public static bool register_application(ref string reason)
        {
            bool ret;
            String v;
            RegistryKey k;
            
            // Relative to registry_prefix, which open_key adds.
            const string config = @"Versions";

            ret = false;
            if (elevate_uac("/register")) 
            {
                v = version();
                k = simulator_registry.open_key(hive, config);
                if (k != null) 
                {
                    try 
                    {
                        string me;

                        me = Assembly.GetExecutingAssembly().Location;
                        k.SetValue(me, v, RegistryValueKind.String);
                        ret = true;
                    }
                    catch (Exception e)
                    {
                        reason += string.Format("{0} settting registry value {1}\\{2}={3}\n", e.Message, k.ToString(), v, Assembly.GetExecutingAssembly().Location);
                    }
                    k.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Key paths here are relative to the hive, not to registry_prefix. A missing key counts as
        /// success.
        /// </summary>
        public static bool delete_value(string key, string value, ref string reason)
        {
            bool ret;
            RegistryKey k;

            ret = false;
            k = hive.OpenSubKey(key, true);
            if (k == null)
            {
                ret = true; // it doesn't exist so nearly delete succeeded
            }
            else
            {
                try
                {
                    k.DeleteValue(value);
                    ret = true;
                }
                catch (Exception e)
                {
                    reason += string.Format("{0} deleting registry value {1}\\{2}\n", e.Message, k.ToString(), value);
                }
                k.Close();
            }

            return ret;
        }
        /// <summary>
        /// Deletes the child key only when it has no subkeys and no values, so a parent shared with
        /// other entries survives. A missing parent or child counts as success.
        /// </summary>
        public static bool delete_key(string parent_key, string key, ref string reason)
        {
            bool r;
            RegistryKey p, k;

            r = false;
            p = hive.OpenSubKey(parent_key, true);
            if (p == null)
            {
                r = true; // it doesn't exist so nearly delete succeeded
            }
            else
            {
                k = p.OpenSubKey(key, false);
                if (k == null)
                {
                    r = true;
                }
                else
                {
                    if (k.GetSubKeyNames().Length == 0 && k.ValueCount == 0)
                    {
                        try
                        {
                            p.DeleteSubKeyTree(key);
                            r = true;
                        }
                        catch (Exception e)
                        {
                            reason += string.Format("{0} deleting registry SubKeyTree {1}\\{2}\n", e.Message, p.ToString(), key);
                        }

                    }
                    else
                    {
                        reason += string.Format("Cannot delete SubKeyTree {0} as it is not empty\n", k.ToString());
                        r = false;
                    }
                    k.Close();
                }
                p.Close();
            }

            return r;
        }

        /// <summary>
        /// Removes this executable's value, then prunes the emptied keys from the innermost
        /// outwards. Each parent is tried only after its child was removed, so its emptiness check
        /// is meaningful.
        /// </summary>
        public static bool unregister_application(ref string reason)
        {
            bool ret;

            ret = false;
            if (elevate_uac("/unregister"))
            {
                string me = Assembly.GetExecutingAssembly().Location;
                ret = delete_value(@"Software\BellaDex\MC400\Versions", me, ref reason);
                if (delete_key(@"Software\BellaDex\MC400", "Versions", ref reason))
                {
                    if (delete_key(@"Software\BellaDex", "MC400", ref reason)) 
                    {
                        delete_key(@"Software", "BellaDex", ref reason);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Like unregister_application, but removes every executable's value under Versions, then
        /// prunes the emptied keys the same way. Returns true only when all of it was removed.
        /// </summary>
        public static bool remove_application(ref string reason)
        {
            bool ret;
            RegistryKey k;

            ret = false;
            if (elevate_uac("/remove"))
            {
                ret = true;
                k = hive.OpenSubKey(@"Software\BellaDex\MC400\Versions", false);
                if (k != null)
                {
                    foreach (string me in k.GetValueNames())
                    {
                        ret &= delete_value(@"Software\BellaDex\MC400\Versions", me, ref reason);
                    }
                    k.Close();
                }
                ret = ret && delete_key(@"Software\BellaDex\MC400", "Versions", ref reason) &&
                    delete_key(@"Software\BellaDex", "MC400", ref reason) &&
                    delete_key(@"Software", "BellaDex", ref reason);
            }

            return ret;
        }

        /// <summary>
        /// True when this process already has administrator rights. Otherwise this executable is
        /// run again elevated with argument, which does the work, and false is returned once it
        /// has finished; where it cannot be elevated, that throws.
        /// </summary>
        protected static bool elevate_uac(string argument)
        {
            bool admin;

            admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!admin)
            {
                // Only Windows elevates with runas: elsewhere the copy started would lack the
                // rights too and start another in turn.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    throw new UnauthorizedAccessException(argument + " needs administrator rights");
                }
                ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, argument);
                info.Verb = "runas";
                info.UseShellExecute = true;
                Process.Start(info).WaitForExit();
            }

            return admin;
        }
    }
}
