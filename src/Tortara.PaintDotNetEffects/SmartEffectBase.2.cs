/*
 * Turns typed setting objects into Paint.NET properties for property-based effects, and reports
 * plugin details read from assembly attributes. The same setting objects shape the dialog controls
 * and receive the chosen values in OnSetRenderInfo before any OnRender call. SmartAdjustment maps
 * each source pixel to the pixel at the same position through a cached function. SmartEffect
 * instead lets a subclass sample the source anywhere through three Layer views built per render
 * setup. Opening the dialog the first time in a process starts a background version check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace Tortara.PaintDotNetEffects
{
    public abstract class SmartEffectBase : PropertyBasedEffect, IPluginSupportInfo
    {
        /// <summary>
        /// Filled by OnCreatePropertyCollection, or in OnSetRenderInfo if still null.
        /// OnCreateConfigUI loops over it with no null check, so it expects the collection to have
        /// been created first.
        /// </summary>
        private SmartProperty[] smartProperties;
        /// <summary>
        /// Both fields are static, so the update check runs at most once per process across all
        /// effect instances; volatile lets the unlocked first test see a true written by another
        /// thread.
        /// </summary>
        private static readonly object updateCheckMutex = new object();
        private static volatile bool updateCheckDone;

        protected SmartEffectBase(string name, Image image, string submenuName, EffectFlags flags)
            : base(name, image, submenuName, flags)
        {
        }

        public virtual string Author
        {
            // Read from the concrete effect's assembly, and null when it has no company attribute.
            get { return GetAssemblyInfo((AssemblyCompanyAttribute a) => a.Company); }
        }

        public virtual string Copyright
        {
            get
            {
                return GetAssemblyInfo(
                    (AssemblyCopyrightAttribute a) => a.Copyright);
            }
        }

        public virtual string DisplayName
        {
            get
            {
                // A missing title attribute yields null, which concatenates as an empty string,
                // giving ", " followed by the effect name.
                return GetAssemblyInfo((AssemblyTitleAttribute a) => a.Title) + ", " + Name;
            }
        }

        public virtual Version Version
        {
            get
            {
                // The file version string is parsed first; if that attribute is missing (a null
                // string makes the Version constructor throw) or is malformed, the assembly
                // version is returned instead.
                try
                {
                    return
                        new Version(GetAssemblyInfo((AssemblyFileVersionAttribute a) => a.Version));
                }
                catch
                {
                    return GetType().Assembly.GetName().Version;
                }
            }
        }

        public virtual Uri WebsiteUri
        {
            get { return new Uri("http://effects.example/Downloads/PaintDotNetEffects.html"); }
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            // Kept so the same objects can apply their control settings in OnCreateConfigUI and
            // take the configured values in OnSetRenderInfo; each object becomes exactly one
            // framework property.
            smartProperties = GetProperties();
            return new PropertyCollection(
                smartProperties.Select(p => p.ToProperty()));
        }

        /// <summary>
        /// The default yields no settings; it is called on every collection creation, so each call
        /// should build fresh objects.
        /// </summary>
        protected virtual SmartProperty[] GetProperties()
        {
            return new SmartProperty[0];
        }

        protected override PaintDotNet.IndirectUI.ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            CheckForUpdates();
            // The base builds default controls from the property collection; each setting then
            // adjusts its own control, found by its name.
            ControlInfo configUI = base.OnCreateConfigUI(props);
            foreach (var smartProperty in smartProperties)
            {
                smartProperty.Configure(configUI);
            }
            return configUI;
        }

        protected override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken,
            RenderArgs dstArgs,
            RenderArgs srcArgs)
        {
            // Covers render setup on an instance that has not created its collection; the new
            // objects' defaults are overwritten from the token just below.
            if (smartProperties == null)
            {
                smartProperties = GetProperties();
            }
            foreach (var smartProperty in smartProperties)
            {
                // Looked up by name, so each setting's name must match the property it produced in
                // ToProperty; subclasses then read current values through these objects.
                smartProperty.SetValue(newToken.GetProperty(smartProperty.Name));
            }
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

        private static void CheckForUpdates()
        {
            // Double-checked flag: the unlocked test skips the lock once done, and the flag is set
            // inside the lock before the request goes out, so a failed check is not retried.
            if (updateCheckDone)
            {
                return;
            }
            lock (updateCheckMutex)
            {
                if (updateCheckDone)
                {
                    return;
                }
                updateCheckDone = true;
            }
            var request =
                WebRequest.Create(
                    "http://effects.example/Downloads/PaintDotNetEffects.xml");
            // The response is handled on a callback thread, so the dialog is not held up; any
            // exception in it, whether network or XML, is swallowed by the catch below.
            request.BeginGetResponse(
                result =>
                    {
                        try
                        {
                            bool newVersion = false;
                            string whatsnew = string.Empty;
                            using (var response = request.EndGetResponse(result))
                            using (
                                XmlReader reader = XmlReader.Create(
                                    response.GetResponseStream(),
                                    new XmlReaderSettings
                                        {
                                            CloseInput = true,
                                            IgnoreProcessingInstructions = true
                                        }))
                            {
                                reader.MoveToContent();
                                // Expects a root download element; version and then whatsnew are
                                // each taken either at the reader's current position or from a
                                // following sibling.
                                reader.ReadStartElement("download");
                                if (reader.IsStartElement("version") || reader.ReadToNextSibling("version"))
                                {
                                    // The published version is compared with this library's own
                                    // file version, not the derived effect's assembly; an update
                                    // is offered only when the published one is strictly newer,
                                    // e.g. 1.2 against 1.3.
                                    var latestVersion = new Version(reader.ReadElementString("version"));
                                    var attribute =
                                        typeof(SmartEffectBase).Assembly.GetCustomAttributes(
                                            typeof(AssemblyFileVersionAttribute),
                                            false)[0] as AssemblyFileVersionAttribute;
                                    var actualVersion = new Version(attribute.Version);
                                    newVersion = actualVersion < latestVersion;
                                }
                                if (reader.IsStartElement("whatsnew") || reader.ReadToNextSibling("whatsnew"))
                                {
                                    // The release notes are optional; without them, whatsnew stays
                                    // empty and the message shows a blank line in its place.
                                    whatsnew = reader.ReadElementString("whatsnew").Trim();
                                }
                            }
                            if (newVersion)
                            {
                                IntPtr intPtr;
                                // Polls once a second on the callback thread until the host
                                // process has a main window, so the prompt can be owned by it.
                                while (true)
                                {
                                    intPtr = Process.GetCurrentProcess().MainWindowHandle;
                                    if (intPtr != IntPtr.Zero)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(1000);
                                }
                                // Wraps the existing handle without creating a window;
                                // ReleaseHandle below detaches it again without destroying the
                                // host's window.
                                var window = new NativeWindow();
                                window.AssignHandle(intPtr);
                                if (MessageBox.Show(
                                    window,
                                    "A new version of Sam Example's Paint.NET Effects is available."
                                    + Environment.NewLine + whatsnew + Environment.NewLine
                                    + "Do you want to download them now ?",
                                    "Sam Example's Paint.NET Effects",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                                {
                                    Process.Start(
                                        "http://effects.example/Downloads/PaintDotNetEffects.html");
                                }
                                window.ReleaseHandle();
                            }
                        }
                        catch (Exception)
                        {
                            // Don't sweat it if the check fails.
                        }
                    },
                null);
        }

        private T GetAssemblyInfo<T, U>(Func<U, T> propertySelector)
        {
            // Uses the runtime type's assembly, so a derived effect in another assembly reports
            // its own attributes; inherited attributes are not searched, and only the first match
            // counts.
            object[] objs = GetType().Assembly.GetCustomAttributes(typeof(U), false);
            if (objs != null && objs.Length > 0)
            {
                var attr = (U)objs[0];
                return propertySelector(attr);
            }
            // No matching attribute gives default(T), which is null for the string selectors used
            // above.
            return default(T);
        }
    }

    /// <summary>
    /// An effect whose output pixel depends only on the source pixel at the same position.
    /// </summary>
    public abstract class SmartAdjustment : SmartEffectBase
    {
        private Adjustment toRender;

        /// <summary>
        /// No image, and flags of 0.
        /// </summary>
        protected SmartAdjustment(string name)
            : this(name, null, 0)
        {
        }

        protected SmartAdjustment(string name, Image image)
            : this(name, image, 0)
        {
        }

        protected SmartAdjustment(string name, Image image, EffectFlags flags)
            : base(name, image, null, flags)
        {
        }

        protected override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken,
            RenderArgs dstArgs,
            RenderArgs srcArgs)
        {
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
            // Read after the base has copied the settings in, so the getter can build its function
            // from current values; caching means the getter runs once per setup, not per pixel.
            toRender = AdjustmentToRender;
        }

        protected override unsafe void OnRender(Rectangle[] renderRects, int startIndex, int length)
        {
            Adjustment adjustment = toRender;
            for (int si = startIndex; si < startIndex + length; ++si)
            {
                Rectangle rect = renderRects[si];
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    // Cancellation is checked once per row, so a cancelled render finishes the
                    // current row and leaves later rows unwritten.
                    if (IsCancelRequested)
                    {
                        return;
                    }
                    ColorBgra* src = SrcArgs.Surface.GetPointAddressUnchecked(
                        rect.Left, y);
                    ColorBgra* dst = DstArgs.Surface.GetPointAddressUnchecked(
                        rect.Left, y);
                    // Source and destination pointers advance together across one row of the
                    // rectangle, since both surfaces use the same coordinates.
                    int count = rect.Width;
                    while (count-- > 0)
                    {
                        *dst = adjustment(*src);
                        src++;
                        dst++;
                    }
                }
            }
        }

        protected abstract Adjustment AdjustmentToRender { get; }
    }

    /// <summary>
    /// An effect whose output pixel may come from anywhere in the source: the subclass's Layer is
    /// asked for a row function once per output row, then called with each x.
    /// </summary>
    public abstract class SmartEffect : SmartEffectBase
    {
        private Layer toRender;

        protected SmartEffect(string name, Image image, string submenuName, EffectFlags flags)
            : base(name, image, submenuName, flags)
        {
        }

        /// <summary>
        /// Three views of the source that differ only off the image: Source gives the default color
        /// there, TiledSource wraps around, and EdgeExtendedSource repeats the nearest edge pixel.
        /// </summary>
        protected Layer Source { get; private set; }
        protected Layer TiledSource { get; private set; }
        protected Layer EdgeExtendedSource { get; private set; }

        /// <summary>
        /// Sealed so the order stays fixed: settings hold their new values, the source views exist,
        /// PrepareRendering can precompute from both, and only then is LayerToRender read and
        /// cached.
        /// </summary>
        protected sealed override void OnSetRenderInfo(
            PropertyBasedEffectConfigToken newToken,
            RenderArgs dstArgs,
            RenderArgs srcArgs)
        {
            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
            CalculateSources();
            PrepareRendering();
            toRender = LayerToRender;
        }

        /// <summary>
        /// Hook for per-render precomputation; it runs after the source views are set and before
        /// LayerToRender is read.
        /// </summary>
        protected virtual void PrepareRendering()
        {
        }

        protected sealed override unsafe void OnRender(Rectangle[] renderRects, int startIndex, int length)
        {
            for (int si = startIndex; si < startIndex + length; ++si)
            {
                Rectangle rect = renderRects[si];
                for (int y = rect.Top; y < rect.Bottom; y++)
                {
                    if (IsCancelRequested)
                    {
                        return;
                    }
                    ColorBgra* dst = DstArgs.Surface.GetPointAddressUnchecked(
                        rect.Left, y);
                    // Asking once per row lets a layer do per-row work, such as looking up the row
                    // address, only once rather than for every pixel.
                    Func<int, ColorBgra> adjustment = toRender(y);
                    for (int x = 0; x < rect.Width; x++)
                    {
                        *dst = adjustment(rect.Left + x);
                        dst++;
                    }
                }
            }
        }

        protected abstract Layer LayerToRender { get; }

        private unsafe void CalculateSources()
        {
            // The bounds and surface are captured by the lambdas, so the views reflect the source
            // as it stands at this render setup.
            Rectangle rect = SrcArgs.Bounds;
            int width = rect.Width;
            int height = rect.Height;
            var surface = SrcArgs.Surface;

            TiledSource =
                y =>
                    {
                        // C# % keeps the sign of the dividend, so negative results are shifted
                        // back into range. With height 100, y = -1 stays -1 and becomes 99, and y
                        // = 250 becomes 50.
                        y %= height;
                        if (y < 0)
                        {
                            y += height;
                        }
                        ColorBgra* row = surface.GetRowAddress(y);
                        return x =>
                            {
                                x %= width;
                                if (x < 0)
                                {
                                    x += width;
                                }
                                return row[x];
                            };
                    };

            EdgeExtendedSource =
                y =>
                    {
                        // Rows clamp to 0..height-1; e.g. y = -5 reads row 0 and y = height + 3
                        // reads the last row.
                        if (y < 0)
                        {
                            y = 0;
                        }
                        else if (y >= height)
                        {
                            y = height - 1;
                        }
                        ColorBgra* row = surface.GetRowAddress(y);

                        return x =>
                            {
                                // Columns clamp the same way: any x at or below 0 reads the first
                                // pixel, and any x at or past width reads the last.
                                if (x <= 0)
                                {
                                    return *row;
                                }
                                if (x >= width)
                                {
                                    x = width - 1;
                                }
                                return row[x];
                            };
                    };

            Source =
                y =>
                    {
                        // An off-image row returns a function that gives the default color for
                        // every x without touching the surface.
                        if (y < 0 || y >= height)
                        {
                            return x => default(ColorBgra);
                        }
                        ColorBgra* row = surface.GetRowAddress(y);
                        return x =>
                            {
                                if (x >= 0 && x < width)
                                {
                                    return row[x];
                                }
                                return default(ColorBgra);
                            };
                    };
        }
    }
}
