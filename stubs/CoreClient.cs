// Stand-in for the absent platform: the visitor's client (session cache, errors, properties) and dorrador.Sys.Main.
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
	public enum wfEnumEventLogEntryTypes
	{
		Information,
		Warning,
		Error
	}

	/// <summary>
	/// Values of the session, addressed by area, group and name.
	/// </summary>
	public class SessionCache
	{
		private readonly Dictionary<string, object> moValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		private static string msKey(string sArea, string sGroup, string sName)
		{
			return sArea + "/" + sGroup + "/" + sName;
		}

		public object gvntGetValue(string sArea, string sGroup, string sName, object vntDefault = null)
		{
			return moValues.TryGetValue(msKey(sArea, sGroup, sName), out object vntValue) && vntValue != null ? vntValue : vntDefault;
		}

		public string gsGetValue(string sArea, string sGroup, string sName, string sDefault = "")
		{
			object vntValue = gvntGetValue(sArea, sGroup, sName);
			return vntValue == null ? sDefault : DataTypeFunctions.gsCStr(vntValue);
		}

		public int glGetValue(string sArea, string sGroup, string sName, int lDefault)
		{
			object vntValue = gvntGetValue(sArea, sGroup, sName);
			return vntValue == null ? lDefault : DataTypeFunctions.glCInt(vntValue);
		}

		public bool gbSetValue(string sArea, string sGroup, string sName, object vntValue)
		{
			moValues[msKey(sArea, sGroup, sName)] = vntValue;
			return true;
		}

		public bool gbClearValue(string sArea, string sGroup, string sName)
		{
			return moValues.Remove(msKey(sArea, sGroup, sName));
		}
	}

	/// <summary>
	/// The errors collected during one request.
	/// </summary>
	public class ClientErrors
	{
		private readonly List<string> masErrors = new List<string>();

		public bool bAdd(string sError)
		{
			masErrors.Add(sError);
			return true;
		}

		public string sErrText()
		{
			return string.Join("<br />", masErrors);
		}

		public void Clear()
		{
			masErrors.Clear();
		}
	}

	public class ClientProperties
	{
		public string sCurrentUser { get; set; } = "WebPortal";
		public string sCurrentLanguage { get; set; } = "DE";
	}

	/// <summary>
	/// The visitor's client; kept in the ASP.NET session.
	/// </summary>
	public class ClientInfo
	{
		public SessionCache oSessionCache { get; } = new SessionCache();
		public ClientErrors oErrors { get; } = new ClientErrors();
		public ClientProperties oClientProperties { get; } = new ClientProperties();
		public string sAppName { get; set; } = "WebPortal";
		internal readonly Dictionary<string, object> moClientValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public void LogSysEvent(string sText, wfEnumEventLogEntryTypes iType = wfEnumEventLogEntryTypes.Error)
		{
			Console.Error.WriteLine(iType + ": " + sText);
		}
	}
}

namespace dorrador.Sys.Main
{
	/// <summary>
	/// Translations; the German text the elements give is the source language and comes back unchanged where
	/// tdDictionary holds no translation.
	/// </summary>
	public static class Dictionary
	{
		public static string gsTranslate(ClientInfo oClientInfo, string sText, string sLanguage = "")
		{
			if (string.IsNullOrEmpty(sLanguage))
				sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;
			object vntText = DbAccess.goScalar("SELECT Translation FROM tdDictionary WHERE SourceText=@p0 AND LanguageID=@p1", sText ?? "", sLanguage);
			return vntText == null || vntText is DBNull ? sText : vntText.ToString();
		}

		public static string gsTranslateUserLanguage(ClientInfo oClientInfo, string sText, string sLanguage = "")
		{
			return gsTranslate(oClientInfo, sText, sLanguage);
		}
	}

	/// <summary>
	/// Platform events; this assembly registers no handlers, so they are raised to none.
	/// </summary>
	public static class SysEvents
	{
		public static bool gbRaiseBeforeEventObject(ClientInfo oClientInfo, string sArea, string sEvent, string sName, DynamicObject oArgs)
		{
			return true;
		}

		public static bool gbRaiseBeforeEventObject(ClientInfo oClientInfo, string sArea, string sEvent, string sName, DynamicObject oArgs, ref string sError)
		{
			return true;
		}

		public static bool gbRaiseAfterEventObject(ClientInfo oClientInfo, string sArea, string sEvent, string sName, DynamicObject oArgs)
		{
			return true;
		}
	}

	/// <summary>Only a `using static` target of the elements.</summary>
	public static class SpecialFunctions
	{
	}
}
