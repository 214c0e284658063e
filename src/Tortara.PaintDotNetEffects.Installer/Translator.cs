/*
 * Loads localized strings from an XML resource embedded in the calling assembly and keeps, for
 * each key, the best match for a UI culture. The XML items are ranked as exact culture name 3,
 * two-letter language 2 and no language 1, and the ranks are dropped once loading ends. Get then
 * looks up the chosen text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
namespace Tortara.PaintDotNetEffects
{
	public sealed class Translator
	{
		/// <summary>
		/// NoInlining keeps this frame on the stack so GetCallingAssembly reports the real caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Translator(string resourceName)
			: this(Assembly.GetCallingAssembly(), resourceName, CultureInfo.CurrentUICulture)
		{ }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Translator(string resourceName, CultureInfo uiCulture)
			: this(Assembly.GetCallingAssembly(), resourceName, uiCulture)
		{ }
		private Translator(Assembly assembly, string resourceName, CultureInfo uiCulture)
		{
			Dictionary<string,KeyValuePair<int,string>> temp=new Dictionary<string,KeyValuePair<int, string>>();
			using(Stream stream=assembly.GetManifestResourceStream(resourceName))
			using(XmlReader reader=XmlReader.Create(stream))
			{
				// Requires the root element to be named translations.
				reader.ReadStartElement("translations");
				// Reading stops at the first element not named item.
				while(reader.IsStartElement("item"))
				{
					string key=reader.GetAttribute("key");
					string lang=reader.GetAttribute("lang");
					string value=reader.ReadElementContentAsString();
					// For culture de-DE, a de-DE item always wins. A de item is kept only over a
					// neutral one, and a neutral item only fills a missing key.
					if (lang==uiCulture.Name)
						temp[key]=new KeyValuePair<int, string>(3, value);
					else if (lang==uiCulture.TwoLetterISOLanguageName)
					{
						KeyValuePair<int, string> existing;
						if (!temp.TryGetValue(key, out existing)
							|| existing.Key < 2)
							temp[key]=new KeyValuePair<int, string>(2, value);
					}
					else if (String.IsNullOrEmpty(lang))
					{
						KeyValuePair<int, string> existing;
						if (!temp.TryGetValue(key, out existing))
							temp[key]=new KeyValuePair<int, string>(1, value);
					}
				}
			}
			map=new Dictionary<string, string>(temp.Count);
			foreach(KeyValuePair<string ,KeyValuePair<int, string>> item in temp)
				map.Add(item.Key, item.Value.Value);
		}
		private readonly Dictionary<string, string> map;
		/// <summary>
		/// Returns defaultValue when the key has no match in any accepted language.
		/// </summary>
		public string Get(string key, string defaultValue)
		{
			string result;
			if (map.TryGetValue(key, out result))
				return result;
			return defaultValue;
		}
		public string Get(string key)
		{ return Get(key, null); }
	}
}
