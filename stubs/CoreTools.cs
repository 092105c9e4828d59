// Stand-in for the absent platform: dorrador.Sys.Tools (strings, values, dynamic objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using dorrador.Sys.Data;

namespace dorrador.Sys.Tools
{
	public class FastString
	{
		private readonly StringBuilder moBuilder = new StringBuilder();

		public bool bAppend(string sText)
		{
			moBuilder.Append(sText);
			return true;
		}

		public bool bReplace(string sOld, string sNew)
		{
			moBuilder.Replace(sOld, sNew);
			return true;
		}

		public string sString
		{
			get { return moBuilder.ToString(); }
		}
	}

	public class DynamicObjectProperty
	{
		public string sName { get; internal set; }
		public object vntValue { get; internal set; }
	}

	/// <summary>
	/// Named values; names match case-insensitively, the order of setting is kept.
	/// </summary>
	public class DynamicObject : IEnumerable
	{
		private readonly List<DynamicObjectProperty> moProperties = new List<DynamicObjectProperty>();

		private DynamicObjectProperty moFind(string sName)
		{
			return moProperties.Find(o => string.Equals(o.sName, sName, StringComparison.OrdinalIgnoreCase));
		}

		public object get_oProp(string sName, object vntDefault = null)
		{
			DynamicObjectProperty oProp = moFind(sName);
			return (oProp == null || oProp.vntValue == null || oProp.vntValue is DBNull) ? vntDefault : oProp.vntValue;
		}

		public string get_sProp(string sName, string sDefault = "")
		{
			object vntValue = get_oProp(sName);
			return vntValue == null ? sDefault : DataTypeFunctions.gsCStr(vntValue);
		}

		public bool get_bProp(string sName, bool bDefault = false)
		{
			object vntValue = get_oProp(sName);
			return (vntValue == null || vntValue as string == "") ? bDefault : DataTypeFunctions.gbCBool(vntValue);
		}

		public int get_lProp(string sName, int lDefault = 0)
		{
			object vntValue = get_oProp(sName);
			return (vntValue == null || vntValue as string == "") ? lDefault : DataTypeFunctions.glCInt(vntValue);
		}

		public decimal get_cProp(string sName, decimal cDefault)
		{
			object vntValue = get_oProp(sName);
			return (vntValue == null || vntValue as string == "") ? cDefault : DataTypeFunctions.gcCDec(vntValue);
		}

		public DateTime get_dtProp(string sName, DateTime dtDefault)
		{
			object vntValue = get_oProp(sName);
			return (vntValue == null || !DataTypeFunctions.gbDate(vntValue)) ? dtDefault : DataTypeFunctions.gdtCDate(vntValue);
		}

		public void set_Prop(string sName, object vntValue)
		{
			DynamicObjectProperty oProp = moFind(sName);
			if (oProp == null)
				moProperties.Add(new DynamicObjectProperty { sName = sName, vntValue = vntValue });
			else
				oProp.vntValue = vntValue;
		}

		public bool bPropExists(string sName)
		{
			return moFind(sName) != null;
		}

		public bool gbRemoveProperty(string sName)
		{
			return moProperties.RemoveAll(o => string.Equals(o.sName, sName, StringComparison.OrdinalIgnoreCase)) > 0;
		}

		/// <summary>
		/// Takes over the fields of the current record.
		/// </summary>
		public bool gbInit(Recordset rsData)
		{
			if (rsData == null || rsData.EOF)
				return false;
			foreach (string sField in rsData.gasFieldNames())
				set_Prop(sField, rsData[sField].Value);
			return true;
		}

		public int lPropertyCount
		{
			get { return moProperties.Count; }
		}

		public DynamicObjectProperty get_oProperty(int lIndex)
		{
			return moProperties[lIndex];
		}

		public IEnumerator GetEnumerator()
		{
			return moProperties.GetEnumerator();
		}
	}

	public class Collection : IEnumerable
	{
		private readonly ArrayList moItems = new ArrayList();

		public void Add(object oItem)
		{
			moItems.Add(oItem);
		}

		public int Count
		{
			get { return moItems.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return moItems.GetEnumerator();
		}
	}

	public static class StringFunctions
	{
		public static string vbCrLf() { return "\r\n"; }
		public static string vbCr() { return "\r"; }
		public static string vbLf() { return "\n"; }

		/// <summary>
		/// Removes script blocks, event handler attributes and javascript: links from a posted value.
		/// </summary>
		public static bool gbRemoveXSS(ref string sValue)
		{
			if (string.IsNullOrEmpty(sValue))
				return false;
			string sOld = sValue;
			sValue = Regex.Replace(sValue, @"<\s*(script|iframe|object|embed)[^>]*>[\s\S]*?(<\s*/\s*\1\s*>|$)", "", RegexOptions.IgnoreCase);
			sValue = Regex.Replace(sValue, @"\son\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
			sValue = Regex.Replace(sValue, @"javascript\s*:", "", RegexOptions.IgnoreCase);
			return sOld != sValue;
		}

		public static string Replace(string sExpression, string sFind, object vntReplacement, bool bTextCompare = false)
		{
			if (string.IsNullOrEmpty(sExpression) || string.IsNullOrEmpty(sFind))
				return sExpression ?? "";
			string sReplacement = DataTypeFunctions.gsCStr(vntReplacement);
			if (!bTextCompare)
				return sExpression.Replace(sFind, sReplacement);
			return Regex.Replace(sExpression, Regex.Escape(sFind), sReplacement.Replace("$", "$$"), RegexOptions.IgnoreCase);
		}

		public static string Left(string sText, int lLength)
		{
			if (sText == null)
				return "";
			return sText.Length <= lLength ? sText : sText.Substring(0, Math.Max(0, lLength));
		}

		public static string Mid(string sText, int lStart)
		{
			if (sText == null || lStart > sText.Length)
				return "";
			return sText.Substring(Math.Max(1, lStart) - 1);
		}

		public static int Len(string sText)
		{
			return sText == null ? 0 : sText.Length;
		}

		/// <summary>
		/// 1-based position of sFind in sText from lStart on, 0 when not found.
		/// </summary>
		public static int InStr(int lStart, string sText, string sFind, bool bTextCompare = false)
		{
			if (sText == null || sFind == null || lStart > sText.Length + 1)
				return 0;
			return sText.IndexOf(sFind, Math.Max(1, lStart) - 1, bTextCompare ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) + 1;
		}

		public static string LCase(string sText) { return (sText ?? "").ToLower(); }
		public static string UCase(string sText) { return (sText ?? "").ToUpper(); }

		public static string[] Split(string sText, string sDelimiter)
		{
			return (sText ?? "").Split(new[] { sDelimiter }, StringSplitOptions.None);
		}

		public static string Format(object vntValue, string sFormat)
		{
			if (vntValue is IFormattable oFormattable)
				return oFormattable.ToString(sFormat, CultureInfo.CurrentCulture);
			return DataTypeFunctions.gsCStr(vntValue);
		}

		public static string gsConvertHTML2Plain(string sHTML)
		{
			if (string.IsNullOrEmpty(sHTML))
				return "";
			string sText = Regex.Replace(sHTML, @"<\s*br\s*/?\s*>", "\r\n", RegexOptions.IgnoreCase);
			sText = Regex.Replace(sText, "<[^>]*>", "");
			return System.Web.HttpUtility.HtmlDecode(sText);
		}
	}

	public static class BasicFunctions
	{
		public static bool gbCheckEmailAdress(string sEMail)
		{
			return !string.IsNullOrEmpty(sEMail) && Regex.IsMatch(sEMail.Trim(), @"^[^@\s;,]+@[^@\s;,]+\.[A-Za-z]{2,}$");
		}

		public static string gsCreatePassword(int lLength)
		{
			const string sChars = "abcdefghkmnpqrstuvwxyzABCDEFGHKLMNPQRSTUVWXYZ23456789";
			byte[] abRandom = new byte[lLength];
			using (var oRandom = System.Security.Cryptography.RandomNumberGenerator.Create())
				oRandom.GetBytes(abRandom);
			var sbPassword = new StringBuilder();
			foreach (byte b in abRandom)
				sbPassword.Append(sChars[b % sChars.Length]);
			return sbPassword.ToString();
		}

		public static int UBound(Array aValues)
		{
			return aValues.Length - 1;
		}
	}

	public static class DataTypeFunctions
	{
		public enum wfEnumRoundMode
		{
			Kaufmännisch
		}

		/// <summary>
		/// True for true, non-zero numbers and the texts "true", "-1", "1", "on", "yes"; false for everything else.
		/// </summary>
		public static bool gbCBool(object vntValue)
		{
			if (vntValue == null || vntValue is DBNull)
				return false;
			if (vntValue is bool b)
				return b;
			if (vntValue is string s)
			{
				s = s.Trim().ToLower();
				if (s == "true" || s == "on" || s == "yes" || s == "wahr")
					return true;
				return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) && d != 0;
			}
			try
			{
				return Convert.ToDouble(vntValue) != 0;
			}
			catch
			{
				return false;
			}
		}

		public static int glCInt(object vntValue)
		{
			if (vntValue == null || vntValue is DBNull)
				return 0;
			if (vntValue is bool b)
				return b ? -1 : 0;
			if (vntValue is string s)
			{
				if (!double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
					return 0;
				vntValue = d;
			}
			try
			{
				return Convert.ToInt32(vntValue);
			}
			catch
			{
				return 0;
			}
		}

		public static decimal gcCDec(object vntValue)
		{
			if (vntValue == null || vntValue is DBNull)
				return 0;
			if (vntValue is string s)
				return decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal c) ? c : 0;
			try
			{
				return Convert.ToDecimal(vntValue);
			}
			catch
			{
				return 0;
			}
		}

		public static string gsCStr(object vntValue)
		{
			if (vntValue == null || vntValue is DBNull)
				return "";
			if (vntValue is bool b)
				return b ? "-1" : "0";
			if (vntValue is DateTime dt)
				return dt.ToString("yyyy-MM-dd HH:mm:ss");
			if (vntValue is IFormattable oFormattable)
				return oFormattable.ToString(null, CultureInfo.InvariantCulture);
			return vntValue.ToString();
		}

		/// <summary>
		/// True for a real date (DateTime(0) and DateTime.MinValue are no date) or a text that parses as one.
		/// </summary>
		public static bool gbDate(object vntValue)
		{
			if (vntValue is DateTime dt)
				return dt.Year > 1;
			string s = vntValue as string;
			return !string.IsNullOrEmpty(s) && (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
				|| DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt)) && dt.Year > 1;
		}

		public static DateTime gdtCDate(object vntValue)
		{
			if (vntValue is DateTime dt)
				return dt;
			string s = gsCStr(vntValue);
			if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
				return dt;
			return new DateTime(0);
		}

		public static decimal gcRound(decimal cValue, int lDecimals, wfEnumRoundMode iMode)
		{
			return Math.Round(cValue, Math.Max(0, lDecimals), MidpointRounding.AwayFromZero);
		}

		// Ungültiges JSON ergibt default(T), wie die Aufrufer es prüfen
		public static T goParseJSONString<T>(string sJSON)
		{
			try
			{
				return new JavaScriptSerializer().Deserialize<T>(sJSON);
			}
			catch (Exception)
			{
				return default(T);
			}
		}
	}

	/// <summary>Only a `using static` target of the elements.</summary>
	public static class FileFunctions
	{
	}

	/// <summary>Only a `using static` target of the elements.</summary>
	public static class Converters
	{
	}

	/// <summary>Only a `using static` target of the elements.</summary>
	public static class SpecialFunctions
	{
	}
}
