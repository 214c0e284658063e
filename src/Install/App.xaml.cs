using System.Windows;

namespace Install
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Reads from this installer assembly's resources, using the current UI culture.
        /// </summary>
        internal static Tortara.PaintDotNetEffects.Translator Translator { get; } = new Tortara.PaintDotNetEffects.Translator("Install.Translations.xml");
    }
}
