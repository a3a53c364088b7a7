// Plain stand-in for the Windows setup's custom-action host, which does not run here: it loads the
// given assembly, creates each installer marked [RunInstaller(true)] and calls it as the setup would.
// Usage: InstallUtil.exe [/u] [/Name=Value ...] <assembly path>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                bool uninstall = args.Contains("/u");
                Assembly assembly = Assembly.LoadFrom(args.Last());
                foreach (Type type in assembly.GetTypes().Where(IsRunInstaller))
                {
                    var installer = (Installer)Activator.CreateInstance(type);
                    // Mono's InstallContext leaves Parameters empty, so the /Name=Value pairs are added here.
                    installer.Context = new InstallContext();
                    foreach (string arg in args.Where(a => a.StartsWith("/") && a.Contains("=")))
                    {
                        int equals = arg.IndexOf('=');
                        installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                    }

                    var state = new Hashtable();
                    if (uninstall)
                    {
                        // Mono's Uninstall raises no event, so the host raises OnBeforeUninstall itself.
                        typeof(Installer).GetMethod("OnBeforeUninstall", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(installer, new object[] { state });
                        installer.Uninstall(state);
                    }
                    else
                    {
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine((ex.InnerException ?? ex).Message);
                return 1;
            }
        }

        private static bool IsRunInstaller(Type type)
        {
            var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            return typeof(Installer).IsAssignableFrom(type) && attribute != null && attribute.RunInstaller;
        }
    }
}
