/*
 * Loads a validated catalog of UI strings for 48 locales from an embedded JSON resource and
 * chooses the starting UI language. Static fields initialise in textual order, so Data, Indices
 * and Languages exist before InitialLanguage runs. Normalize maps any code to a catalog code. Text
 * and ForLanguageDictionary find translations by the English string's index, and Apply sets the
 * form's layout direction.
 */
namespace GardaTra.Localization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>Shared UI language selection and deterministic first-launch policy for the Windows applications.</summary>
internal static class NativeLocale
{
	/// <summary>
	/// The lowercase public properties are what JavaScriptSerializer fills. Entries in values line
	/// up by index with Catalog.strings.
	/// </summary>
	internal sealed class Language
	{
		public string code { get; set; }
		public string nativeName { get; set; }
		public bool rtl { get; set; }
		public string[] values { get; set; }

		internal string Code { get { return code; } }
		internal string NativeName { get { return nativeName; } }
		internal bool IsRtl { get { return rtl; } }

		public override string ToString()
		{
			return nativeName;
		}
	}

	private sealed class Catalog
	{
		public int schema { get; set; }
		public string[] strings { get; set; }
		public Language[] locales { get; set; }
	}

	private static readonly Catalog Data = Load();
	/// <summary>
	/// Maps each English string to its index. Load has already rejected duplicates, which would
	/// make ToDictionary throw.
	/// </summary>
	private static readonly Dictionary<string, int> Indices = Data.strings.Select((value, index) => new { value, index }).ToDictionary(item => item.value, item => item.index, StringComparer.Ordinal);

	internal static readonly Language[] Languages = Data.locales;
	private static string selected = InitialLanguage();

	internal static string Current { get { return selected; } set { selected = Normalize(value); } }
	internal static bool IsRtl
	{
		get { return Languages.First(language => language.Code == Current).IsRtl; }
	}

	private static Catalog Load()
	{
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Messages.b()))
		{
			// A missing resource or one over 32 MiB is rejected before any reading.
			if (stream == null || stream.Length > 32L * 1024L * 1024L) throw new InvalidDataException(Messages.C());
			// The strict UTF-8 decoder throws on invalid bytes rather than substituting
			// characters.
			using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
			{
				var data = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Catalog>(reader.ReadToEnd());
				// Requires schema 1, exactly 48 distinct codes including the fallback code, unique
				// strings, and a full set of non-blank values per locale. Any failure throws
				// inside the static initialiser, so the first use of the class fails.
				if (data == null || data.schema != 1 || data.strings == null || data.locales == null || data.locales.Length != 48 || data.strings.Distinct(StringComparer.Ordinal).Count() != data.strings.Length || data.locales.Select(language => language.code).Distinct().Count() != 48 || !data.locales.Any(language => language.code == Messages.L()) || data.locales.Any(language => language.values == null || language.values.Length != data.strings.Length || language.values.Any(string.IsNullOrWhiteSpace))) throw new InvalidDataException(Messages.c());
				return data;
			}
		}
	}

	private static string Match(string value)
	{
		// Underscores become hyphens, so an input such as "pt_BR" is compared as "pt-BR".
		var code = (value ?? Messages.D()).Trim().Replace('_', '-');
		// Over-long or malformed codes count as unsupported.
		if (code.Length > 85 || !Regex.IsMatch(code, Messages.d(), RegexOptions.CultureInvariant)) return null;
		// Matching ignores case but returns the catalog's own spelling.
		var exact = Languages.FirstOrDefault(language => string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase));
		if (exact != null) return exact.Code;
		var lower = code.ToLowerInvariant();
		// Fixed special cases are checked before the generic parent fallback.
		if (lower == Messages.E() || lower.StartsWith(Messages.e())) return Messages.F();
		if (lower == Messages.f() || lower.StartsWith(Messages.G(), StringComparison.Ordinal)) return Messages.g();
		if (new[] { Messages.H(), Messages.h(), Messages.I(), Messages.i() }.Any(region => lower == region || lower.StartsWith(region + Messages.aL(), StringComparison.Ordinal))) return Messages.J();
		if (lower == Messages.j() || lower.StartsWith(Messages.K(), StringComparison.Ordinal)) return Messages.k();
		// The parent is the part before the first hyphen, so "xx-YY" is looked up as "xx" with an
		// exact ordinal comparison.
		var parent = lower.Split(new[] { '-' })[0];
		return Languages.FirstOrDefault(language => language.Code == parent)?.Code;
	}

	internal static string Normalize(string language)
	{
		return Match(language) ?? Messages.L();
	}

	internal static bool IsSupported(string language)
	{
		return Match(language) != null;
	}

	private static string PreferencePath
	{
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.l(), Messages.M(), Messages.m()); }
	}

	private static string InitialLanguage()
	{
		var arguments = Environment.GetCommandLineArgs();
		// Exactly one argument equal to this value skips the stored preference.
		if (arguments.Length == 2 && arguments[1] == Messages.N()) return Normalize(System.Globalization.CultureInfo.CurrentUICulture.Name);
		try
		{
			var file = new FileInfo(PreferencePath);
			// Files over 64 bytes are ignored. IO and permission errors fall through to the system
			// culture.
			if (file.Exists && file.Length <= 64L)
			{
				var stored = File.ReadAllText(file.FullName, Encoding.UTF8).Trim();
				if (IsSupported(stored)) return Normalize(stored);
			}
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
		return Normalize(System.Globalization.CultureInfo.CurrentUICulture.Name);
	}

	internal static bool SavePreference(string language)
	{
		if (!IsSupported(language)) return false;
		string temporary = null;
		try
		{
			var target = PreferencePath;
			var directory = Path.GetDirectoryName(target);
			Directory.CreateDirectory(directory);
			// Refuses to write when the directory or the target is a reparse point.
			if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return false;
			if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) return false;
			// The temporary file sits in the target's directory, so the move or replace stays on
			// one volume.
			temporary = Path.Combine(directory, Messages.n() + Guid.NewGuid().ToString(Messages.O()) + Messages.o());
			File.WriteAllText(temporary, Normalize(language) + Environment.NewLine, new UTF8Encoding(false));
			// File.Replace needs an existing target, so a first save uses Move.
			if (File.Exists(target)) File.Replace(temporary, target, null);
			else File.Move(temporary, target);
			// Clearing this keeps finally from deleting a file that has already been moved into
			// place.
			temporary = null;
			// Current changes only after the file is in place.
			Current = language;
			return true;
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
		finally
		{
			if (temporary != null)
			{
				try { File.Delete(temporary); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
	}

	internal static string Text(string sk, string en, string language = null)
	{
		var code = Normalize(language ?? Current);
		int index;
		// The English text is the key. Unknown keys fall back to sk for one language code and to
		// en for all others.
		if (Indices.TryGetValue(en, out index)) return Languages.First(pack => pack.Code == code).values[index];
		if (code == Messages.P()) return sk;
		return en;
	}

	internal static Dictionary<string, string> ForLanguageDictionary(string language = null)
	{
		var values = Languages.First(pack => pack.Code == Normalize(language ?? Current)).values;
		// Builds a new map from each English string to its translation in the chosen language.
		return Indices.ToDictionary(pair => pair.Key, pair => values[pair.Value], StringComparer.Ordinal);
	}

	internal static void Apply(Form window, string language = null)
	{
		var rtl = Languages.First(pack => pack.Code == Normalize(language ?? Current)).IsRtl;
		window.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
		window.RightToLeftLayout = rtl;
		window.AutoScaleMode = AutoScaleMode.Dpi;
	}
}
