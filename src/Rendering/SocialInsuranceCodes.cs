/*
 * Translates short codes from the stock files into German display names, and returns null for any
 * code it does not know. Every public method first passes the code through Normalize, so null,
 * padded or lower-case input is matched alike. Carrier and stock names come from two dictionaries
 * built once when the class is first used. The smaller code sets are held in switch statements.
 * The same code can mean different things in different sets, so the caller must pick the method by
 * the field the code came from.
 */
using System;
using System.Collections.Generic;

namespace BrataDex.Rendering
{
	/// <summary>
	/// German names for the stock names and carrier names the stock files report.
	/// </summary>
	internal static class SocialInsuranceCodes
	{
		/// <summary>
		/// Both share Lookup, so an unknown or null code yields null rather than an exception; for
		/// example " kb" normalizes to "KB" and StockName returns Krankenstandsbescheinigung.
		/// </summary>
		public static string CarrierName(string code) { return Lookup(Carriers, code); }
		public static string StockName(string code) { return Lookup(Stocks, code); }

		/// <summary>The report types; null when the code is not one of them.</summary>
		public static string ReportType(string code)
		{
			// Matching is exact after normalization: "n" and " N " both give Neuzugang, while an
			// unknown code such as "X" falls to default and returns null.
			switch (Normalize(code))
			{
				case "N": return "Neuzugang";
				case "S": return "Storno";
				case "A": return "Änderung";
				default: return null;
			}
		}

		/// <summary>Reasons for incapacity of work (stock kb).</summary>
		public static string IncapacityReason(string code)
		{
			switch (Normalize(code))
			{
				case "K": return "Krankheit";
				case "KU": return "Arbeitsunfall";
				case "U": return "Unfall";
				default: return null;
			}
		}

		/// <summary>Reasons a spell of incapacity ended (stock kb).</summary>
		public static string IncapacityEndReason(string code)
		{
			// Codes are compared as text, not as numbers: "34 " trims to "34" and matches, but
			// "034" does not and returns null.
			switch (Normalize(code))
			{
				case "34": return "26 Wochen";
				case "35": return "52 Wochen";
				case "36": return "78 Wochen";
				case "38": return "Pensionszuerkennung";
				default: return null;
			}
		}

		/// <summary>Reasons a clearing case was delivered (stock cm).</summary>
		public static string DeliveryReason(string code)
		{
			// This U is a different case from the U of IncapacityReason; each method has its own
			// code space.
			switch (Normalize(code))
			{
				case "M": return "Neuer Clearingfall";
				case "U": return "Erinnerung – Clearingfall urgiert";
				case "O": return "Obsolet – Clearingfall nicht mehr aktuell";
				default: return null;
			}
		}

		/// <summary>Urgency codes (stock bg).</summary>
		public static string Urgency(string code)
		{
			// N here means nicht dringend, while the same letter means Neuzugang in ReportType and
			// nein in YesNo.
			switch (Normalize(code))
			{
				case "D": return "dringend";
				case "K": return "Kontrollfall";
				case "N": return "nicht dringend";
				default: return null;
			}
		}

		/// <summary>J/N yes/no codes (stock bg).</summary>
		public static string YesNo(string code)
		{
			switch (Normalize(code))
			{
				case "J": return "ja";
				case "N": return "nein";
				default: return null;
			}
		}

		/// <summary>Clearing record types (stock cm).</summary>
		public static string ClearingRecordType(string code)
		{
			// Only the single code X1 is known; every other value, including null, gives null.
			return Normalize(code) == "X1"
				? "Clearing-Fall ohne Bezug zu Dienstgebermeldung"
				: null;
		}

		private static string Lookup(Dictionary<string, string> table, string code)
		{
			string value;
			// The code is normalized before the lookup and the keys are stored upper-case and
			// trimmed, so a key added in lower case or with spaces could never be found.
			return table.TryGetValue(Normalize(code), out value) ? value : null;
		}

		/// <summary>
		/// Null becomes the empty string, which no table or switch holds, so null input ends as a
		/// null result. ToUpperInvariant keeps the match independent of the current culture.
		/// </summary>
		private static string Normalize(string code) { return (code ?? string.Empty).Trim().ToUpperInvariant(); }

		private static Dictionary<string, string> BuildCarriers()
		{
			// Ordinal comparison is enough because Normalize has already upper-cased the code;
			// every key written here must therefore be upper-case.
			Dictionary<string, string> carriers = new Dictionary<string, string>(StringComparer.Ordinal);
			carriers["03"] = "Sozialversicherungsanstalt der Selbständigen (Unfallversicherung)";
			carriers["05"] = "BVAEB – Eisenbahn Bergbau";
			carriers["07"] = "BVAEB – Öffentlich Bedienstete";
			carriers["08"] = "Allgemeine Unfallversicherungsanstalt";
			carriers["11"] = "ÖGK Wien";
			carriers["12"] = "ÖGK Niederösterreich";
			carriers["13"] = "ÖGK Burgenland";
			carriers["14"] = "ÖGK Oberösterreich";
			carriers["15"] = "ÖGK Steiermark";
			carriers["16"] = "ÖGK Kärnten";
			carriers["17"] = "ÖGK Salzburg";
			carriers["18"] = "ÖGK Tirol";
			carriers["19"] = "ÖGK Vorarlberg";
			carriers["24"] = "Betriebskrankenkasse Mondi";
			carriers["25"] = "Betriebskrankenkasse voestalpine Bahnsysteme";
			carriers["26"] = "Betriebskrankenkasse Zeltweg";
			carriers["28"] = "Betriebskrankenkasse Kapfenberg";
			carriers["40"] = "Sozialversicherungsanstalt der Selbständigen – gewerbliche Wirtschaft";
			carriers["50"] = "Sozialversicherungsanstalt der Selbständigen – Landwirtschaft";
			carriers["1A"] = "KFA der Bediensteten der Stadt Wien";
			carriers["2A"] = "KF der pragmatisierten Bediensteten der Stadt Baden";
			carriers["4A"] = "KFA der Landeshauptstadt Linz";
			carriers["4B"] = "Kranken- und Unfallfürsorgeträger der OÖ Gemeinden";
			carriers["4C"] = "Kranken- und Unfallfürsorgeträger für OÖ Landesbedienstete";
			carriers["4D"] = "OÖ Lehrer-Kranken- und Unfallfürsorge";
			carriers["4E"] = "KFA der Beamten der Stadt Steyr";
			carriers["4F"] = "KFA der Stadt Wels";
			carriers["5A"] = "KFA der Landeshauptstadt Graz";
			carriers["6A"] = "KFA der Stadt Villach";
			carriers["7A"] = "KFA der MagistratsbeamtInnen der Stadt Salzburg";
			carriers["7C"] = "KF der pragmatisierten Bediensteten der Stadt Hallein";
			carriers["8B"] = "KFA der Tiroler Gemeindebeamten";
			carriers["8C"] = "KFA der Tiroler Landesbeamten";
			carriers["8D"] = "KFA der Tiroler Landeslehrer";
			carriers["94"] = "Bundesrechenzentrum GmbH";
			carriers["99"] = "Dachverband der österreichischen Sozialversicherungen";
			carriers["ST"] = "Statistik Austria";
			// MO is also a key in the stock table; the two tables are separate, so CarrierName and
			// StockName give different names for it.
			carriers["MO"] = "Tabak-Monopolverwaltung GmbH";
			carriers["A0"] = "Bundesarbeitskammer";
			return carriers;
		}

		private static Dictionary<string, string> BuildStocks()
		{
			Dictionary<string, string> stocks = new Dictionary<string, string>(StringComparer.Ordinal);
			stocks["VM"] = "Versichertenmeldungen";
			stocks["BN"] = "Beitragsnachweisungen";
			stocks["BG"] = "Lohnzettel SV (Beitragsgrundlagenmeldung)";
			stocks["AK"] = "Arbeits- und Entgeltbestätigung für Krankengeld";
			stocks["AW"] = "Arbeits- und Entgeltbestätigung für Wochengeld";
			stocks["FH"] = "Familienhospiz";
			stocks["LF"] = "Lohnzettel Finanz";
			stocks["MV"] = "Meldung zum BV-Beitrag durch Vorschreibebetriebe";
			stocks["SE"] = "Meldung zum Service-Entgelt durch Vorschreibebetriebe";
			stocks["MA"] = "Anmeldung fallweise Beschäftigter";
			stocks["EF"] = "Entgeltfortzahlung, Antrag auf Zuschuss";
			stocks["AD"] = "Adresse der Arbeitsstätte";
			stocks["MO"] = "Anzeige einer Versichertenmeldung gemäß Tabakmonopolgesetz";
			stocks["SM"] = "Schwerarbeitsmeldung";
			stocks["VA"] = "Meldung zum verminderten AV-Beitrag durch Vorschreibebetriebe";
			stocks["ES"] = "Entsendungsantrag";
			stocks["AF"] = "Adresse der Arbeitsstätte – Freiwilligenmeldung";
			stocks["FF"] = "Adresse der Arbeitsstätte – Freiwilligenmeldung – Fehlerrückmeldung";
			stocks["VR"] = "Versichertenmeldung reduziert";
			stocks["VS"] = "Versicherungsnummer Anforderung";
			stocks["GM"] = "Gesundheitsberuferegistermeldung";
			stocks["AV"] = "Adresse Versicherter";
			stocks["MB"] = "Monatliche Beitragsgrundlagenmeldung";
			stocks["UA"] = "Unfallmeldung – AUVA";
			stocks["UV"] = "Unfallmeldung – BVAEB";
			stocks["UM"] = "Versichertenmeldung nur unfallversicherter Personen";
			stocks["UK"] = "Meldung einer Berufskrankheit";
			stocks["KB"] = "Krankenstandsbescheinigung";
			return stocks;
		}

		/// <summary>
		/// These static initializers build both tables once, before the class is first used.
		/// Neither builder reads another static field, so the order of these two lines does not
		/// matter.
		/// </summary>
		private static readonly Dictionary<string, string> Carriers = BuildCarriers();
		private static readonly Dictionary<string, string> Stocks = BuildStocks();
	}
}
