// Stands in for the absent platform: entity tasks, users, offer actions, log result types and XML encoding.
using System;
using dorrador.Sys.Data;

namespace dorrador.Sys.Main
{
	public static class Tasks
	{
		// Legt eine Aufgabe in tdTasks an, die auf den Datensatz sEntity;lEntityID verweist
		public static int glCreateEntityTask(ClientInfo oClientInfo, string sTaskDesc, string sUserName, string sEntity, int lEntityID, string sTaskText, DateTime dtDueDate, string sCreatorName, int lTeamID = 0)
		{
			int lTaskID = RecordID.glGetNextRecordID(oClientInfo, "tdTasks");
			DbAccess.glExecute("INSERT INTO tdTasks (TaskID, TaskDesc, UserName, TaskTeam, TaskCommand, TaskText, TaskDate, TaskDueDate, TaskType, CreatorName, CreationDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, 2, @p8, @p9)",
				lTaskID, sTaskDesc, sUserName, lTeamID, sEntity + ";" + lEntityID.ToString(), sTaskText, DateTime.Today, dtDueDate, sCreatorName, DateTime.Now);
			return lTaskID;
		}
	}

	public static class User
	{
		public static string gsGetUserEMail(ClientInfo oClientInfo, string sAppName, string sUserName)
		{
			return Convert.ToString(DbAccess.goScalar("SELECT EMail FROM tdUsers WHERE UserName=@p0", sUserName));
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.Base
{
	public enum WPEnumOfferActions
	{
		Accept = 1,
		Decline,
		Request
	}

	public enum WPEnumLogResultType
	{
		SalesContact = 7400
	}
}

namespace dorrador.Sys.Xml
{
	public static class XmlFunctions
	{
		public static string gsXMLEncode(string sText)
		{
			return System.Security.SecurityElement.Escape(sText ?? "");
		}
	}
}
