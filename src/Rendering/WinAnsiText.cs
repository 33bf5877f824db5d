using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrataDex.Rendering
{
	/// <summary>
	/// WinAnsi text for PDF content streams: the folding and the lone-surrogate
	/// defence every text path in this program shares.
	/// </summary>
	internal static class WinAnsiText
	{
		/// <summary>
		/// The WinAnsiEncoding code of a character: its byte in CP-1252, ISO-8859-1
		/// at the ASCII range, or -1 when the character has no code.
		/// </summary>
		/// <remarks>
		/// CP-1252 is not ISO-8859-1 in the C1 range: the twenty-seven bytes
		/// 0x80-0x9F hold the smart quotes, the dashes, ellipsis, euro, daggers and
		/// per-mille sign, and the five code points it leaves undefined (0x81,
		/// 0x8D, 0x8F, 0x90, 0x9D) have no code. Consulting the platform's own
		/// decoder puts those five code points outside the encoding, where the
		/// caller substitutes for them.
		/// </remarks>
		public static int CodeOf(char ch)
		{
			// Printable ASCII and the Latin-1 range 0xA0-0xFF map to their own code, so the
			// character value is the byte.
			if (ch >= ' ' && ch <= '~')
				return ch;
			if (ch >= 0xA0 && ch <= 0xFF)
				return ch;
			int high;
			// Characters between 0x7F and 0x9F and control characters are absent from HighCodes,
			// so they get -1.
			return HighCodes.TryGetValue(ch, out high) ? high : -1;
		}

		/// <summary>
		/// Folds text into WinAnsi: characters with a code pass through intact,
		/// whitespace becomes a space, control and format characters are removed,
		/// and every other character is offered one sensible Latin substitute.
		/// </summary>
		/// <remarks>
		/// A surrogate pair is one character and receives one substitute.
		/// <paramref name="substituted"/> is set when any substitute was made.
		/// </remarks>
		public static string Fold(string text, ref bool substituted)
		{
			if (string.IsNullOrEmpty(text))
				return string.Empty;
			StringBuilder result = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (CodeOf(ch) >= 0)
				{
					result.Append(ch);
					continue;
				}
				// Tab, CR and LF have no code and are turned into a space rather than removed, so
				// words on separate lines do not run together.
				if (ch == '\t' || ch == '\r' || ch == '\n'
					|| char.IsWhiteSpace(ch))
				{
					result.Append(' ');
					continue;
				}
				if (char.IsControl(ch)
					|| char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
					continue;
				// A valid surrogate pair consumes both halves and produces one substitute; a lone
				// surrogate also produces one substitute.
				if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
					i++;
				result.Append(Substitute(ch));
				substituted = true;
			}
			return result.ToString();
		}

		/// <summary>
		/// One Latin character for a character WinAnsi has no code for.
		/// </summary>
		/// <remarks>
		/// Anything beyond the transliteration table and the dashes goes through
		/// NFD: the base letter survives for an accented letter, and a character
		/// with no Latin base becomes `?`.
		/// </remarks>
		private static char Substitute(char ch)
		{
			char known;
			if (Transliterations.TryGetValue(ch, out known))
				return known;
			// Unicode dash punctuation without a WinAnsi code is a hyphen.
			if (ch == 0x2010 || ch == 0x2011 || ch == 0x2012 || ch == 0x2015
				|| ch == 0x2212)
			{
				return '-';
			}
			// A surrogate has no useful NFD decomposition on its own, so it becomes '?' directly.
			if (char.IsSurrogate(ch))
				return '?';
			string decomposed = ch.ToString().Normalize(NormalizationForm.FormD);
			// Only a letter with a WinAnsi code is accepted as base; for example 'ő' decomposes to
			// 'o' plus a combining accent and becomes 'o'.
			if (decomposed.Length > 0 && decomposed[0] != ch
				&& CodeOf(decomposed[0]) >= 0
				&& char.IsLetter(decomposed[0]))
			{
				return decomposed[0];
			}
			return '?';
		}

		private static Dictionary<char, int> BuildHighCodes()
		{
			Dictionary<char, int> codes = new Dictionary<char, int>();
			Encoding cp1252 = Encoding.GetEncoding(1252);
			for (int i = 0x80; i <= 0x9F; i++)
			{
				char ch = cp1252.GetString(new byte[] { (byte)i })[0];
				// Bytes that CP-1252 decodes to a character below 0x100 are skipped; this drops
				// the five undefined bytes, which map to themselves.
				if (ch < 0x100)
					continue;
				codes[ch] = i;
			}
			return codes;
		}

		private static Dictionary<char, char> BuildTransliterations()
		{
			Dictionary<char, char> table = new Dictionary<char, char>();
			table['Ł'] = 'L';
			table['ł'] = 'l';
			table['Đ'] = 'D';
			table['đ'] = 'd';
			table['ı'] = 'i';
			table['Ħ'] = 'H';
			table['ħ'] = 'h';
			table['Ŧ'] = 'T';
			table['ŧ'] = 't';
			return table;
		}

		private static readonly Dictionary<char, int> HighCodes = BuildHighCodes();
		private static readonly Dictionary<char, char> Transliterations = BuildTransliterations();
	}
}
