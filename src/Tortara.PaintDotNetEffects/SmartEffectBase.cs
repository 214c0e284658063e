/*
 * Common base for these effects. It turns a subclass's smart properties into the host's property
 * collection and dialog settings, and copies the chosen values back into them before each render.
 * It also offers the source image as a bounds-checked layer, plus alpha-blending helpers. The
 * first render setup in the process starts a background check for a newer plugin version that can
 * offer a download page. GetProperties supplies the properties, and the cached array keeps the UI
 * and render steps working on the same instances.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace Tortara.PaintDotNetEffects
{
    public abstract partial class SmartEffectBase : PropertyBasedEffect, IPluginSupportInfo
    {
        /// <summary>
        /// Static, so one check per process is shared by all derived effects; the volatile flag is
        /// read outside the lock first.
        /// </summary>
        private static readonly object updateCheckMutex = new object();
        private static volatile bool updateCheckDone = false;
        private SmartProperty[] smartProperties;

        protected SmartEffectBase(
            string name, Image image, string submenuName, EffectFlags flags)
            : this(name, image, submenuName, new EffectOptions { Flags = flags })
        {
        }

        protected SmartEffectBase(
            string name, Image image, string submenuName, EffectOptions options)
            : base(name, image, submenuName, options)
        {
        }

        public string Author => "Alex Sample";
        public string Copyright => "Copyright © 2008-2022 Alex Sample";
        public string DisplayName => Name + ", from Alex Sample's Paint.NET Effects";
        public Version Version => new Version("4.3.2.0");
        public Uri WebsiteUri => new Uri(@"https://www.effects.example/paintdotnet");

        /// <summary>
        /// Rows outside the surface give a transparent line, and columns outside give
        /// default(ColorBgra), which is all zero. The unsigned casts reject negatives too, since -1
        /// becomes 4294967295.
        /// </summary>
        protected unsafe Func<int, Func<int, ColorBgra>> Source =>
            y =>
            {
                var surface = SrcArgs.Surface;

                if ((uint)y >= (uint)surface.Height)
                    return Layers.TransparentLine();

                var row = surface.GetRowPointerUnchecked(y);
                int width = surface.Width;
                return x => (uint)x < (uint)width ? row[x] : default(ColorBgra);
            };

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            smartProperties = GetProperties();

            if (smartProperties == null)
                return new PropertyCollection(Array.Empty<Property>());

            return new PropertyCollection(
                smartProperties.Select(p => p.ToProperty()));
        }

        /// <summary>
        /// Null means no properties: an empty collection and nothing to copy.
        /// </summary>
        protected virtual SmartProperty[] GetProperties()
            => null;

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            var controlInfo = base.OnCreateConfigUI(props);

            if (smartProperties != null)
            {
                foreach (var smartProperty in smartProperties)
                {
                    smartProperty.Configure(controlInfo);
                }
            }

            return controlInfo;
        }

        protected override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            // Fallback for when OnCreatePropertyCollection has not run on this instance.
            if (smartProperties == null)
                smartProperties = GetProperties();

            if (smartProperties != null)
            {
                foreach (var p in smartProperties)
                {
                    // Done before base.OnSetRenderInfo, so subclasses that read properties after
                    // calling base see the token's values.
                    p.SetValue(newToken.GetProperty(p.Name));
                }
            }

            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);

            CheckForUpdates();
        }

        /// <summary>
        /// The flag is claimed before the check runs, so concurrent callers start it only once and
        /// a failed check is never retried.
        /// </summary>
        private void CheckForUpdates()
        {
            if (updateCheckDone)
                return;

            lock (updateCheckMutex)
            {
                if (updateCheckDone)
                    return;

                updateCheckDone = true;
            }

            CheckForUpdatesCore();
        }

        /// <summary>
        /// Reads an XML document from the server and compares its version with Version. Only if the
        /// online one is higher does it ask whether to open WebsiteUri. As an async void method, it
        /// relies on the empty catch to keep network, parse and dialog errors from escaping.
        /// </summary>
        private async void CheckForUpdatesCore()
        {
            try
            {
                string whatsNew = string.Empty;

                using (var httpClient = new HttpClient())
                using (var response = await httpClient.GetAsync("http://www.effects.example/paintdotnet/currentversion"))
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    var settings = new XmlReaderSettings
                    {
                        CloseInput = true,
                        IgnoreProcessingInstructions = true,
                    };

                    using (var reader = XmlReader.Create(stream, settings))
                    {
                        reader.MoveToContent();
                        reader.ReadStartElement("download");
                        bool newVersion = false;

                        if (reader.IsStartElement("version") || reader.ReadToNextSibling("version"))
                        {
                            var readVersion = new Version(reader.ReadElementString("version"));
                            // A string that Version cannot parse throws, which ends the check
                            // through the catch.
                            newVersion = Version < readVersion;
                        }

                        if (!newVersion)
                            return;

                        if (reader.IsStartElement("whatsnew") || reader.ReadToNextSibling("whatsnew"))
                        {
                            whatsNew = reader.ReadElementString("whatsnew").Trim();
                        }
                    }
                }

                if (Services == null)
                    return;

                // ConfigureAwait(true) keeps the rest on the captured context, where the message
                // box is shown.
                var window = await GetNativeWindowAsync().ConfigureAwait(true);

                var translator = new Translator(
                    "Tortara.PaintDotNetEffects.Translations.xml");

                var message = translator.Get("newVersion")
                    + Environment.NewLine + Environment.NewLine
                    + whatsNew
                    + Environment.NewLine + Environment.NewLine
                    + translator.Get("download?");

                if (MessageBox.Show(window, message, translator.Get("title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    var shellService = Services.GetService<IShellService>();
                    shellService.LaunchUrl(window, WebsiteUri.ToString());
                }

                window.ReleaseHandle();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The message box needs the host's main window as its owner, so this polls once a second
        /// until that window exists.
        /// </summary>
        private static async Task<NativeWindow> GetNativeWindowAsync()
        {
            IntPtr handle;
            while ((handle = Process.GetCurrentProcess().MainWindowHandle) == IntPtr.Zero)
                await Task.Delay(1000);

            var window = new NativeWindow();
            window.AssignHandle(handle);
            return window;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static Color AlphaBlend(Color front, Color back)
        {
            if (front.IsFullyTransparent)
                return back;

            return AlphaBlendNonTransparentFront(front, back);
        }

        protected static Color AlphaBlendNonTransparentFront(Color front, Color back)
        {
            if (back.IsFullyTransparent)
                return front;

            return AlphaBlendCore(front, back);
        }

        private static Color AlphaBlendCore(Color front, Color back)
        {
            uint frontA = front.A;
            uint backA = back.A;
            // Result alpha times 255: both alphas at 128 give 256 * 255 - 16384 = 48896. The front
            // share f is then 32640 / 48896, about 0.668.
            uint combinedA = (frontA + backA) * 255 - frontA * backA;
            float f = (float)(frontA * 255u) / combinedA;

            var f2 = new Vector(front);
            var b2 = new Vector(back);

            var result = Vector.Lerp(b2, f2, f);

            var u = result.ToBgraUInt32();

            // Colour channels come from the interpolation. Alpha is rebuilt as (combinedA + 1) *
            // 257 >> 16, which is about combinedA / 255, so 48897 * 257 >> 16 = 191.
            var newColor = (u & 0x00ffffff) |
                ((combinedA + 1) * 257u >> 16 << 24);

            return Color.FromUInt32(newColor);
        }
    }
}
