/*
 * Reads slash- or dash-prefixed arguments into an InstallContext, then runs every type in the
 * installer assembly that has RunInstaller(true) and derives from Installer, all sharing that one
 * context. Each installer gets its own empty state dictionary. An install runs Install and then
 * Commit, and stops with exit code 1 after Rollback on the first failure. An uninstall runs only
 * Uninstall. Main returns 0 once every installer has run.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace Example
{
    /// <summary> Does the setup host's part: runs the installers of the installer assembly with InstallUtil's arguments </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Mono's InstallContext(string, string[]) keeps the leading '/' and lowercases values, so the parameters are filled here
            InstallContext context = new InstallContext();
            bool uninstall = false;
            foreach (string arg in args)
            {
                // Any number of leading '/' or '-' are stripped. A switch with no '=' counts only
                // when it is exactly u, and other bare switches are ignored. The key is what comes
                // before the first '=' and the value is everything after it, so "/x=a=b" stores
                // key x with value "a=b".
                string option = arg.TrimStart('/', '-');
                int equals = option.IndexOf('=');
                if (equals < 0)
                    uninstall |= option == "u";
                else
                    context.Parameters[option.Substring(0, equals)] = option.Substring(equals + 1);
            }

            foreach (Type type in typeof(SobekCM_Web_Setup_Custom_Installer.Installer1).Assembly.GetTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute) Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (runInstaller == null || !runInstaller.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;

                Installer installer = (Installer) Activator.CreateInstance(type);
                installer.Context = context;
                // The dictionary is new for each installer and each run, so Uninstall never sees
                // what an earlier Install stored.
                IDictionary savedState = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(savedState);
                    continue;
                }
                // Only Install is guarded. Installers that already committed stay as they are, and
                // the installers after a failed one never run.
                try
                {
                    installer.Install(savedState);
                }
                catch (Exception ee)
                {
                    Console.Error.WriteLine("Install failed: " + ee.Message);
                    installer.Rollback(savedState);
                    return 1;
                }
                installer.Commit(savedState);
            }
            return 0;
        }
    }
}
