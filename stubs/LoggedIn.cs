// Stands in for the absent platform: enums of web forms, accounts, tasks and portal modes.

namespace dorrador.FrontendApp.WebPortal.Enums
{
	public enum WebFormDocumentTypes
	{
		NAWBlock = 2
	}
}

namespace dorrador.BusinessTasks.Enums
{
	public enum AccountTypes
	{
		Contacts = 1050
	}
}

namespace dorrador.Sys.Data.PublicEnums
{
	public enum wfEnumTaskType
	{
		Task = 2
	}

	public enum wfEnumPortal_Mode
	{
		AfterLogIn = 1
	}
}
