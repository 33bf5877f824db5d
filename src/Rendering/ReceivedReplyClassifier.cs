using System;
using System.IO;
using System.Text;
using System.Xml;
using BrataDex.Commands;

namespace BrataDex.Rendering
{
	/// <summary>
	/// Decides what kind of reply a given <c>I034</c> data file carries, so the
	/// printed-reply file can be sectioned and labelled by stock.
	/// </summary>
	/// <remarks>
	/// One poll returns every reply still waiting, so a single poll can bring
	/// back replies of different kinds. Each file is classified on its own
	/// content.
	/// </remarks>
	internal static class ReceivedReplyClassifier
	{
		/// <summary>
		/// The number of leading characters inspected by the sick-leave check.
		/// </summary>
		private const int SniffLength = 4096;

		/// <summary>
		/// Classifies the reply stored under <paramref name="fileNameOrPath"/>.
		/// </summary>
		/// <remarks>
		/// A file whose name is not a printable reply is a notice. An empty or
		/// non-text payload is not recognised. Otherwise the content decides:
		/// first the clearing case list, then the sick-leave certificate.
		/// </remarks>
		public static ReplyContentKind Classify(string fileNameOrPath, byte[] payload)
		{
			// A notice is decided by file name alone, before the payload is looked at, so an empty
			// or missing payload under a non-printable name is still a notice. A null or empty
			// name skips this step and falls through to the content checks.
			if (!string.IsNullOrEmpty(fileNameOrPath)
				&& !ReplyPrintPolicy.IsPrintableReplyFile(fileNameOrPath))
				return ReplyContentKind.Notice;
			if (payload == null || payload.Length == 0
				|| !PrinterPageBreakFormatter.IsLikelyTextPayload(payload))
				return ReplyContentKind.Other;
			// The clearing list is tried first because it is recognised by its XML root element,
			// while the sick-leave check only looks at fixed positions in the first record.
			if (LooksLikeClearingList(payload))
				return ReplyContentKind.ClearingList;
			if (LooksLikeSickLeaveCertificate(payload))
				return ReplyContentKind.SickLeaveCertificate;
			return ReplyContentKind.Other;
		}

		/// <summary>
		/// The stock a kind belongs to, for the <c>kind=</c> field of log lines;
		/// <c>"other"</c> when the reply is not from a recognised
		/// stock.
		/// </summary>
		public static string ToToken(ReplyContentKind kind)
		{
			switch (kind)
			{
				// These tokens are lower-case stock codes, while StockName in SocialInsuranceCodes
				// expects upper-case keys; Normalize upper-cases them, so "kb" there finds "KB".
				case ReplyContentKind.SickLeaveCertificate: return "kb";
				case ReplyContentKind.ClearingList: return "cm";
				case ReplyContentKind.Notice: return "notice";
			}
			return "other";
		}

		/// <summary>
		/// Whether the reply's layout is one this build can read: the sick-leave
		/// certificate or the clearing case list.
		/// </summary>
		public static bool HasReadableLayout(ReplyContentKind kind)
		{
			return kind == ReplyContentKind.SickLeaveCertificate
				|| kind == ReplyContentKind.ClearingList;
		}

		/// <summary>
		/// Recognises the clearing case list structurally: an XML document
		/// whose root element is <c>dialogfallListe</c>.
		/// </summary>
		/// <remarks>
		/// A leading byte-order mark and whitespace are skipped. DTDs are
		/// prohibited and no resolver is used.
		/// </remarks>
		private static bool LooksLikeClearingList(byte[] payload)
		{
			int i = 0;
			// A UTF-8 byte-order mark is skipped so that the check for a leading '<' sees the
			// first real character.
			if (payload.Length >= 3 && payload[0] == 0xEF
				&& payload[1] == 0xBB && payload[2] == 0xBF)
				i = 3;
			while (i < payload.Length
				&& (payload[i] == ' ' || payload[i] == '\t'
				|| payload[i] == '\r' || payload[i] == '\n'))
				i++;
			// Anything not starting with '<' is rejected before an XmlReader is created, so the
			// parser is not run on fixed-width text.
			if (i >= payload.Length || payload[i] != '<')
				return false;
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			try
			{
				using (MemoryStream stream = new MemoryStream(payload, false))
				using (XmlReader reader = XmlReader.Create(stream, settings))
				{
					// Only the root element is read; the rest of the document is never parsed, so
					// a list that is malformed after its root still counts as a clearing list.
					if (reader.MoveToContent() != XmlNodeType.Element)
						return false;
					return string.Equals(reader.LocalName, ClearingFileParser.RootElementName,
						StringComparison.Ordinal);
				}
			}
			catch (XmlException) { return false; }
			catch (ArgumentException) { return false; }
		}

		/// <summary>
		/// Recognises the sick-leave certificate by the first data record.
		/// </summary>
		/// <remarks>
		/// A file header is skipped; the first data record must carry <c>00</c>
		/// at position 1 and <c>KB</c> at position 23.
		/// </remarks>
		private static bool LooksLikeSickLeaveCertificate(byte[] payload)
		{
			// At most the first 4096 bytes are decoded; the first one or two records are expected
			// to lie within them.
			int n = Math.Min(payload.Length, SniffLength);
			int start = payload.Length >= 3 && payload[0] == 0xEF
				&& payload[1] == 0xBB && payload[2] == 0xBF ? 3 : 0;
			// Code page 28591 is ISO-8859-1, which maps every byte to one character, so decoding
			// never fails and byte positions match character positions.
			string text = Encoding.GetEncoding(28591)
				.GetString(payload, start, n - start);
			System.Collections.Generic.IList<string> records =
				FixedWidthText.SplitRecords(text);
			// Only two records are examined: an optional file header, then the first data record.
			// The first record that is not a skipped header decides the result.
			for (int i = 0; i < records.Count && i < 2; i++)
			{
				string record = records[i];
				if (i == 0 && FixedWidthText.IsFileHeader(record))
					continue;
				return FixedWidthText.Field(record, 1, 2) == "00"
					&& FixedWidthText.Field(record, 23, 2) == "KB";
			}
			return false;
		}
	}
}
