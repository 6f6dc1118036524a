/*
 * These tests check option loading, per-instance settings and registration against the live
 * registry. load turns hostname and mpe_port into an instance subkey, and store with its permanent
 * flag writes under that subkey. The registration calls add this executable to, and remove it
 * from, a local-machine Versions key. Tests that create keys delete them, because the registry
 * outlives the run. registry_prefix is static, so the registration tests first reset it through
 * the nested registry class.
 */
using Microsoft.Win32;
using System.Net;
using System.Reflection;
using SimulatorForm;
using Xunit;

// The registry, the options table and the pipe name are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimulatorForm.Tests
{
    /// <summary>
    /// Command-line options, per-instance settings and registration, through load and the public
    /// calls. None of these cases writes a reason, so no message box is reached.
    /// </summary>
    public class OptionsTests
    {
        /// <summary>
        /// Lets the tests put registry_prefix back as a new process has it: load sets the
        /// instance, and registration is done before that in the program.
        /// </summary>
        class registry : simulator_registry
        {
            /// <summary>
            /// This puts back the prefix a new process has before load, so that registration sees
            /// no instance left over from an earlier test.
            /// </summary>
            public static void forget_instance()
            {
                registry_prefix = @"Software\BellaDex\MC400\";
            }
        }

        static void forget(string instance)
        {
            // The false argument means a missing key is not an error, so the cleanup also works
            // when the test failed before anything was stored.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\BellaDex\MC400\" + instance, false);
        }

        [Fact]
        public void hostname_and_mpe_port_name_the_instance()
        {
            communications_parameters parameters = new communications_parameters();

            try
            {
                Assert.True(parameters.load(new string[] { "hostname=127.0.0.1", "mpe_port=4101" }));
                // The instance subkey is the hostname, a backslash, and then mpe_port, exactly as
                // they were given.
                Assert.Equal(@"127.0.0.1\4101", simulator_registry.get_subkey());
                Assert.Equal("4101", parameters.read("mpe_port"));
                Assert.EndsWith(@"\BellaDex\Simulator\127.0.0.1\4101\simulator.flash", parameters.read("flash_file"));
            }
            finally
            {
                forget(@"127.0.0.1\4101");
            }
        }

        [Fact]
        public void without_hostname_and_mpe_port_the_default_instance_resolves_127_0_0_1()
        {
            communications_parameters parameters = new communications_parameters();

            Assert.True(parameters.load(new string[] { "flash_file=f", "sdcard_directory=d" }));
            Assert.Equal("default", simulator_registry.get_subkey());
            // Port 23 is used when mpe_port is absent.
            Assert.Equal("23", parameters.read("mpe_port"));
            // ip_address is kept as an unsigned integer in the form that IPAddress's long
            // constructor takes, so it is turned back into an address before comparing.
            Assert.Equal("127.0.0.1", new IPAddress(uint.Parse(parameters.read("ip_address"))).ToString());
        }

        [Fact]
        public void a_permanent_setting_is_read_back_by_its_instance_only()
        {
            string reason = "";
            string[] args = { "hostname=127.0.0.1", "mpe_port=4102" };
            communications_parameters parameters = new communications_parameters();

            try
            {
                Assert.True(parameters.load(args));
                // The true flag makes the value permanent: it goes to this instance's subkey and
                // outlives the object.
                Assert.True(parameters.store("flash_file", "kept.flash", true, ref reason));

                parameters = new communications_parameters();
                Assert.True(parameters.load(args));
                Assert.Equal("kept.flash", parameters.read("flash_file"));

                parameters = new communications_parameters();
                // A different port, 4103, is a different instance, so it does not see the stored
                // value.
                Assert.True(parameters.load(new string[] { "hostname=127.0.0.1", "mpe_port=4103" }));
                Assert.NotEqual("kept.flash", parameters.read("flash_file"));
            }
            finally
            {
                // Both subkeys are deleted, and forget ignores one that is missing.
                forget(@"127.0.0.1\4102");
                forget(@"127.0.0.1\4103");
            }
        }

        [Fact]
        public void an_unresolved_hostname_fails_with_its_reason()
        {
            string reason = "";
            communications_parameters parameters = new communications_parameters();

            Assert.True(parameters.load(new string[] { "flash_file=f", "sdcard_directory=d" }));
            // store reports failure by returning false and filling reason, rather than by
            // throwing. The trailing dot makes the name fully qualified, so no search suffix is
            // tried.
            Assert.False(parameters.store("hostname", "no.such.host.", false, ref reason));
            // The reason quotes the rejected value in its xml_tag form.
            Assert.Contains("<hostname>no.such.host.</hostname>", reason);
        }

        static object registered(string me)
        {
            // The key is opened read-only, and a missing Versions key means nothing is registered.
            RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\BellaDex\MC400\Versions");
            return k == null ? null : k.GetValue(me);
        }

        [Fact]
        public void register_then_unregister_this_executable()
        {
            string reason = "";
            // The value name is this assembly's full path, and its data is the version string.
            string me = typeof(communications_parameters).Assembly.Location;

            registry.forget_instance();
            Assert.True(application_registration.register_application(ref reason));
            Assert.Equal("1.0.0.0", registered(me));

            Assert.True(application_registration.unregister_application(ref reason));
            Assert.Null(registered(me));
            // On success, reason is left empty.
            Assert.Equal("", reason);
        }

        [Fact]
        public void unregister_fails_where_only_another_executable_is_registered()
        {
            string reason = "";

            // Only a foreign value is present, so there is nothing of this executable to delete.
            Registry.LocalMachine.CreateSubKey(@"Software\BellaDex\MC400\Versions").SetValue("other.exe", "1.0");
            try
            {
                Assert.False(application_registration.unregister_application(ref reason));
                Assert.Contains("deleting registry value", reason);
            }
            finally
            {
                // The whole root tree is removed, including the foreign value, so later tests
                // start without it.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\BellaDex", false);
            }
        }

        [Fact]
        public void remove_unregisters_every_executable()
        {
            string reason = "";

            registry.forget_instance();
            Assert.True(application_registration.register_application(ref reason));
            // A second executable is added, so removal has to take more than this one.
            Registry.LocalMachine.OpenSubKey(@"Software\BellaDex\MC400\Versions", true).SetValue("other.exe", "1.0");

            Assert.True(application_registration.remove_application(ref reason));
            // remove_application deletes the whole root key, not only the Versions values.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\BellaDex"));
            Assert.Equal("", reason);
        }
    }
}
