/*
 * Builds a key-to-text map from an XML resource in the calling assembly, picking for each key the
 * entry that best fits a UI culture. An exact culture match ranks 3, a two-letter language match
 * ranks 2, and an item with no lang ranks 1; items in other languages are ignored. After
 * construction the map only serves lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Tortara.PaintDotNetEffects
{
    public readonly struct Translator
    {
        private readonly Dictionary<string, string> map;

        /// <summary>
        /// NoInlining keeps GetCallingAssembly returning the assembly that called this constructor,
        /// so the resource is looked up there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Translator(string resourceName) :
            this(Assembly.GetCallingAssembly(), resourceName, CultureInfo.CurrentUICulture)
        { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Translator(string resourceName, CultureInfo uiCulture) :
            this(Assembly.GetCallingAssembly(), resourceName, uiCulture)
        { }

        private Translator(Assembly assembly, string resourceName, CultureInfo uiCulture)
        {
            var tmpMap = new Dictionary<string, KeyValuePair<int, string>>();
            using (XmlReader reader = XmlReader.Create(assembly.GetManifestResourceStream(resourceName)))
            {
                // The document must have a translations root; reading stops at the first child
                // that is not an item element.
                reader.ReadStartElement("translations");
                while (reader.IsStartElement("item"))
                {
                    var key = reader.GetAttribute("key");
                    var lang = reader.GetAttribute("lang");
                    var val = reader.ReadElementContentAsString();
                    // With culture de-CH, a "de-CH" item always wins; a later "de" item replaces
                    // only a rank-1 entry; an item with no lang is used only when the key has no
                    // entry yet.
                    if (lang == uiCulture.Name)
                    {
                        tmpMap[key] = new KeyValuePair<int, string>(3, val);
                    }
                    else if (lang == uiCulture.TwoLetterISOLanguageName)
                    {
                        if (!tmpMap.TryGetValue(key, out var prev) || prev.Key < 2)
                        {
                            tmpMap[key] = new KeyValuePair<int, string>(2, val);
                        }
                    }
                    else if (string.IsNullOrEmpty(lang) && !tmpMap.TryGetValue(key, out var _))
                    {
                        tmpMap[key] = new KeyValuePair<int, string>(1, val);
                    }
                }
            }

            // The ranks are dropped once selection is done, leaving only the chosen text for each
            // key.
            this.map = new Dictionary<string, string>(tmpMap.Count);
            foreach (var kvp in tmpMap)
            {
                this.map.Add(kvp.Key, kvp.Value.Value);
            }
        }

        public string Get(string key, string defaultValue = null)
        {
            // Returns defaultValue, which is null unless given, when no item supplied the key for
            // any accepted language.
            if (!map.TryGetValue(key, out string value))
            {
                return defaultValue;
            }
            else
            {
                return value;
            }
        }
    }
}
