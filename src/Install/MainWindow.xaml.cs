/*
 * Shows the effect libraries as a list whose items all start selected, and installs the selected
 * ones from resources embedded in this assembly into the user's effects folder. After the install
 * it switches to a success page or a failure page. Installer looks up the editor's folder once,
 * from the registry or else a fixed default path. The window uses that folder to hide the option
 * to start the editor, or to block installing when the editor is older than 4.303. An install
 * waits until no editor process is running, then deletes earlier Tortara files in both effects
 * folders. It then writes each selected library plus the shared one; if a single file fails, the
 * rest still run and the result becomes false.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Install
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each Name must match the name of an embedded resource after the prefix used in
        /// Installer.Install(string, string). Each Description comes from the translator and is
        /// null when its key has no translation.
        /// </summary>
        readonly EffectDllInfo[] effects = new EffectDllInfo[]
        {
            new EffectDllInfo { Description = App.Translator.Get("Drop Shadow"), Name = "Tortara.PaintDotNetEffects.DropShadow.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Duotones"), Name = "Tortara.PaintDotNetEffects.Duotones.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Monochromes"), Name = "Tortara.PaintDotNetEffects.Monochromes.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Blurs"), Name = "Tortara.PaintDotNetEffects.Blurs.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Color Accent"), Name = "Tortara.PaintDotNetEffects.ColorAccent.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Fade Edge"), Name = "Tortara.PaintDotNetEffects.FadeEdge.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Gradient"), Name = "Tortara.PaintDotNetEffects.Gradient.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Grid"), Name = "Tortara.PaintDotNetEffects.Grid.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Object Align"), Name = "Tortara.PaintDotNetEffects.ObjectAlign.dll" },
            new EffectDllInfo { Description = App.Translator.Get("Make Transparent"), Name = "Tortara.PaintDotNetEffects.MakeTransparent.dll" },
        };

        public MainWindow()
        {
            InitializeComponent();
            // Installer.Install later reads IsSelected from these same instances, so selections
            // made through the window's bindings are what get installed.
            DataContext = effects;
            Title += " v" + GetType().Assembly.GetName().Version.ToString();

            // If no editor is found, only the start option is hidden and installing into the user
            // folder still works. PdnVersion is read only in the else branch, where the path is
            // known to be non-null.
            if (Installer.PdnPath is null)
            {
                startPaintDotNet.Visibility = Visibility.Collapsed;
            }
            else if (Installer.PdnVersion < Installer.RequiredPdnVersion)
            {
                page1.IsEnabled = false;
                message.Text = App.Translator.Get("wrongVersion");
                message.Visibility = Visibility.Visible;
                okButton.IsEnabled = false;
            }
        }

        void PerformCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void PerformInstall(object sender, RoutedEventArgs e)
        {
            // Fixes the window at its current size before the pages change, so it does not resize
            // to fit the success or failure page.
            double width = this.Width;
            double height = this.Height;
            this.SizeToContent = SizeToContent.Manual;
            this.Width = width;
            this.Height = height;

            // Returns false if the user cancels while the editor is running, or if any file could
            // not be written or deleted.
            if (Installer.Install(effects))
            {
                pageSuccess.Visibility = Visibility.Visible;
                // From this point a click on this button also runs StartPaintDotNet, which starts
                // the editor only when its box is checked.
                cancelButton.Click += StartPaintDotNet;
            }
            else
            {
                pageFailed.Visibility = Visibility.Visible;
            }

            page1.Visibility = Visibility.Collapsed;
            okButton.Visibility = Visibility.Collapsed;
            cancelButton.Content = App.Translator.Get("close");
        }

        void StartPaintDotNet(object sender, RoutedEventArgs e)
        {
            if (startPaintDotNet.IsChecked.Value)
            {
                Installer.StartPaintDotNet();
            }
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's address through the shell; marking the event handled keeps the
            // hyperlink from handling the navigation itself.
            System.Diagnostics.Process.Start((sender as System.Windows.Documents.Hyperlink).NavigateUri.ToString());
            e.Handled = true;
        }
    }

    /// <summary>
    /// One installable effect library; IsSelected starts true, so every effect is installed unless
    /// it is unchecked.
    /// </summary>
    sealed class EffectDllInfo
    {
        public EffectDllInfo()
        {
            IsSelected = true;
        }

        public string Description { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }

    static class Installer
    {
        /// <summary>
        /// Resolved once, when Installer is first used; it is null when neither candidate folder
        /// contains PaintDotNet.exe.
        /// </summary>
        static readonly string pdnPath = FindPdnPath();

        /// <summary>
        /// Compared as a Version: 4.2.16 counts as lower and blocks the install, while 4.303.8000
        /// passes.
        /// </summary>
        public static Version RequiredPdnVersion { get { return new Version(4, 303); } }

        /// <summary>
        /// The registry TARGETDIR value is accepted only if the folder it names holds
        /// PaintDotNet.exe; otherwise the fixed default path is tried.
        /// </summary>
        static string FindPdnPath()
        {
            using (var regkey = Microsoft.Win32.Registry.LocalMachine)
            {
                using (var key = regkey.OpenSubKey(@"SOFTWARE\Paint.NET"))
                {
                    if (key != null)
                    {
                        if (key.GetValue("TARGETDIR") is string path && IsPdnPath(path)) return path;
                    }
                }
            }
            if (IsPdnPath(@"C:\Program Files\Paint.NET"))
            {
                return @"C:\Program Files\Paint.NET";
            }
            return null;
        }

        static bool IsPdnPath(string path)
        {
            return Directory.Exists(path) && File.Exists(Path.Combine(path, "PaintDotNet.exe"));
        }

        public static bool IsPdnRunning()
        {
            var processes = System.Diagnostics.Process.GetProcessesByName("PaintDotNet");
            bool result = processes.Length != 0;
            foreach (var process in processes) process.Dispose();
            return result;
        }

        internal static bool ExistingInstallationInPdnFolder()
        {
            if (pdnPath is null) return false;
            // The pattern matches every file whose name starts with Tortara.PaintDotNetEffects,
            // including the shared library; Startup uses the result to decide whether to relaunch
            // with elevation.
            return Directory.GetFiles(Path.Combine(pdnPath, "Effects"), "Tortara.PaintDotNetEffects*.*").Length != 0;
        }

        internal static bool Install(EffectDllInfo[] effects)
        {
            // Each OK checks again for a running editor; Cancel returns false before anything has
            // been deleted.
            while (IsPdnRunning())
            {
                if (MessageBox.Show(App.Translator.Get("pdnRunning"), App.Translator.Get("title"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel) return false;
            }

            if (pdnPath != null)
            {
                // Removing copies from the editor's own Effects folder is the step that Startup
                // may relaunch elevated for.
                DeleteExistingEffects(Path.Combine(pdnPath, "Effects"));
            }

            // The user's effects folder sits under the Documents folder, in "paint.net App
            // Files\Effects", and is created if it is missing.
            var userEffectsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"paint.net App Files\Effects");
            if (Directory.Exists(userEffectsPath))
            {
                DeleteExistingEffects(userEffectsPath);
            }
            else
            {
                Directory.CreateDirectory(userEffectsPath);
            }

            // result stays true only if every copy and delete succeeds. commonRequired is set as
            // soon as any effect is installed.
            bool result = true;
            bool commonRequired = false;
            foreach (var effect in effects)
            {
                try
                {
                    var path = Path.Combine(userEffectsPath, effect.Name);
                    if (effect.IsSelected)
                    {
                        Install(effect.Name, path);
                        commonRequired = true;
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                    result = false;
                }
            }

            var commonPath = Path.Combine(userEffectsPath, "Tortara.PaintDotNetEffects.dll");

            // The shared library is written only when at least one effect was installed; with
            // every box unchecked it is deleted instead.
            if (commonRequired)
            {
                try
                {
                    Install("Tortara.PaintDotNetEffects.dll", commonPath);
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            else if (File.Exists(commonPath))
            {
                File.Delete(commonPath);
            }

            return result;
        }

        static void DeleteExistingEffects(string effectsPath)
        {
            if (Directory.Exists(effectsPath))
            {
                foreach (var path in Directory.GetFiles(effectsPath, "Tortara.PaintDotNetEffects*.*"))
                {
                    File.Delete(path);
                }
            }
        }

        static void Install(string effect, string path)
        {
            // For the Grid entry this gives
            // "Install.Assemblies.net6._0_windows.Tortara.PaintDotNetEffects.Grid.dll";
            // File.Create replaces any existing file at the target path.
            var resourceName = "Install.Assemblies.net6._0_windows." + effect;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var file = File.Create(path))
                stream.CopyTo(file);
        }

        internal static void StartPaintDotNet()
        {
            // Needs PdnPath to be non-null; the window hides the start option when no editor was
            // found.
            System.Diagnostics.Process.Start(Path.Combine(Installer.PdnPath, "PaintDotNet.exe"));
        }

        public static Version PdnVersion
        {
            get
            {
                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(pdnPath, "PaintDotNet.exe"));
                try
                {
                    // If FileVersion does not parse and throws FormatException, the minimum
                    // version is returned instead, so the window does not block the install.
                    return new Version(versionInfo.FileVersion);
                }
                catch (FormatException)
                {
                    return RequiredPdnVersion;
                }
            }
        }

        public static string PdnPath => pdnPath;
    }
}
