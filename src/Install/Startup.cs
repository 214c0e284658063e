/*
 * Entry point: relaunches itself elevated when earlier files sit in the editor's own folder and
 * the user is not an administrator. Otherwise it builds the application and its window and runs
 * them. Any exception that escapes is written to a crash log on the desktop.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace Install
{
    internal static class Startup
    {
        [STAThread]
        internal static void Main()
        {
            try
            {
                // Files already in the editor's own Effects folder get deleted during install, and
                // that can need administrator rights. This relaunches the installer elevated and
                // ends this instance; a relaunch that fails, or is declined, is logged as below.
                if (Installer.ExistingInstallationInPdnFolder() &&
                    !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    Uri assemblyUri = new Uri(Assembly.GetEntryAssembly().CodeBase);
                    var info = System.Diagnostics.Process.GetCurrentProcess().StartInfo;
                    info.Verb = "runas";
                    // Uri treats "#" as the start of a fragment, so the fragment is added back to
                    // rebuild a local path that contains "#".
                    info.FileName = assemblyUri.IsFile ? assemblyUri.LocalPath + Uri.UnescapeDataString(assemblyUri.Fragment) : assemblyUri.ToString();
                    System.Diagnostics.Process.Start(info);
                    return;
                }

                StartApp();
            }
            catch (Exception ex)
            {
                // File.CreateText overwrites the log, so only the latest crash is kept.
                using (var writer = File.CreateText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Tortara.PaintDotNetEffects.Crashlog.txt")))
                {
                    writer.WriteLine("Installer Crash log");
                    writer.WriteLine();
                    writer.WriteLine("Exception:");
                    writer.WriteLine(ex.ToString());
                    writer.WriteLine();
                    writer.WriteLine("Loaded Assemblies:");
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        writer.WriteLine(assembly.ToString());
                    }
                    writer.WriteLine();
                    writer.WriteLine("Operating System: " + Environment.OSVersion.ToString());
                    writer.WriteLine("Processor Count:  " + Environment.ProcessorCount.ToString());
                    writer.WriteLine("CLR Version:      " + Environment.Version.ToString());
                }
            }
        }

        /// <summary>
        /// Keeping this body out of Main means the types it uses are resolved when StartApp is
        /// compiled, inside Main's try, so load failures reach the crash log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartApp()
        {
            var app = new App();
            app.MainWindow = new MainWindow();
            app.Run(app.MainWindow);
        }
    }
}
