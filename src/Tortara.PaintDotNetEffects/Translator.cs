/*
 * Reads an embedded XML resource of item elements, each with a key, an optional lang attribute and
 * text, and keeps one string per key, ranked by how well lang matches the UI culture. An exact
 * culture name ranks 3, the two-letter language ranks 2, and an empty or missing lang ranks 1. Get
 * then looks keys up in the final map and returns the supplied default when a key is absent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Tortara.PaintDotNetEffects;

public readonly struct Translator {
	/// <summary>
	/// NoInlining keeps this constructor as a real call frame, so GetCallingAssembly resolves to
	/// the assembly that called it and the resource is found there.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public Translator(string resourceName) : this(Assembly.GetCallingAssembly(), resourceName, CultureInfo.CurrentUICulture) { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public Translator(string resourceName, CultureInfo uiCulture) : this(Assembly.GetCallingAssembly(), resourceName, uiCulture) { }

	private Translator(Assembly assembly, string resourceName, CultureInfo uiCulture) {
		var dict = new Dictionary<string, KeyValuePair<int, string>>();
		using (XmlReader x = XmlReader.Create(assembly.GetManifestResourceStream(resourceName))) {
			x.ReadStartElement("translations");
			while (x.IsStartElement("item")) {
				string key = x.GetAttribute("key");
				string lang = x.GetAttribute("lang");
				string value = x.ReadElementContentAsString();
				if (lang == uiCulture.Name) {
					dict[key] = new(3, value);
				} else if (lang == uiCulture.TwoLetterISOLanguageName) {
					if (!dict.TryGetValue(key, out KeyValuePair<int, string> existing) || existing.Key < 2) {
						dict[key] = new(2, value);
					}
				} else if (lang is not { Length: > 0 } && !dict.ContainsKey(key)) {
					dict[key] = new(1, value);
				}
			}
		}

		this.map = new Dictionary<string, string>(dict.Count);
		foreach (KeyValuePair<string, KeyValuePair<int, string>> translation in dict) {
			this.map.Add(translation.Key, translation.Value.Value);
		}
	}

	public string Get(string key, string defaultValue = null) => map.TryGetValue(key, out string value) ? value : defaultValue;

	private readonly Dictionary<string, string> map;
}
