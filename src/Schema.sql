-- SQLite database of the web portal elements: the tables and columns the code names, plus the
-- tables of the platform stand-in in stubs/. True is -1, false 0; dates are 'yyyy-MM-dd HH:mm:ss'.
-- The file may run more than once.

-- Portal
CREATE TABLE IF NOT EXISTS tdWPPortals (
	PortalID INTEGER PRIMARY KEY,
	PortalName TEXT COLLATE NOCASE DEFAULT '',
	LabelTag TEXT COLLATE NOCASE DEFAULT '',
	Language TEXT COLLATE NOCASE DEFAULT '',
	UseJSPlacholderForOldIE INTEGER DEFAULT 0,
	XHTML INTEGER DEFAULT 0,
	UseAbsoluteLinks INTEGER DEFAULT 0,
	CurrUnit TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdWPPages (
	PageID INTEGER PRIMARY KEY,
	PortalID INTEGER DEFAULT 0,
	PageDesc TEXT COLLATE NOCASE DEFAULT '',
	LogValueID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdWPPageTexts (
	PageID INTEGER NOT NULL,
	TextName TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '*',
	TextContent TEXT COLLATE NOCASE DEFAULT '',
	TextContentLong TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (PageID, TextName, LanguageID)
);

CREATE TABLE IF NOT EXISTS tdWPElements (
	ElementID INTEGER PRIMARY KEY,
	PortalID INTEGER DEFAULT 0,
	PageID INTEGER DEFAULT 0,
	ParentID INTEGER DEFAULT 0,
	SortOrder INTEGER DEFAULT 0,
	ElementName TEXT COLLATE NOCASE DEFAULT '',
	ClassName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdWPElementProps (
	ElementID INTEGER NOT NULL,
	PropName TEXT COLLATE NOCASE NOT NULL,
	PropValue TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (ElementID, PropName)
);

CREATE TABLE IF NOT EXISTS tdWPElementTexts (
	ElementID INTEGER NOT NULL,
	TextName TEXT COLLATE NOCASE NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '*',
	TextContent TEXT COLLATE NOCASE DEFAULT '',
	TextContentLong TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (ElementID, TextName, LanguageID)
);

CREATE TABLE IF NOT EXISTS tdGeneralProperties (
	Name TEXT COLLATE NOCASE PRIMARY KEY,
	Value TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tsClientValues (
	SessionID TEXT COLLATE NOCASE NOT NULL,
	ValueName TEXT COLLATE NOCASE NOT NULL,
	Value TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (SessionID, ValueName)
);



-- Fields and links
CREATE TABLE IF NOT EXISTS tdWPDataSources (
	DataSourceName TEXT COLLATE NOCASE PRIMARY KEY,
	DBTables TEXT COLLATE NOCASE DEFAULT '',
	ItemClause TEXT COLLATE NOCASE DEFAULT '',
	DefaultClause TEXT COLLATE NOCASE DEFAULT '',
	SelectAllFields INTEGER DEFAULT 0,
	GroupField TEXT COLLATE NOCASE DEFAULT '',
	OrderField TEXT COLLATE NOCASE DEFAULT '',
	ItemParamName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdWPDataSourceFields (
	DataSourceName TEXT COLLATE NOCASE NOT NULL,
	FieldName TEXT COLLATE NOCASE NOT NULL,
	SQLField TEXT COLLATE NOCASE DEFAULT '',
	FieldDesc TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (DataSourceName, FieldName)
);

CREATE TABLE IF NOT EXISTS tdDictionary (
	SourceText TEXT COLLATE NOCASE NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL,
	Translation TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (SourceText, LanguageID)
);

CREATE TABLE IF NOT EXISTS tdWPDataSourceClauses (
	ClauseName TEXT COLLATE NOCASE PRIMARY KEY,
	SQLClause TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdCurrencies (
	CurrUnit TEXT COLLATE NOCASE PRIMARY KEY,
	CurrDecimals INTEGER DEFAULT 2,
	CashRounding REAL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdProductCatalogWPPages (
	PortalID INTEGER NOT NULL,
	CatalogID INTEGER NOT NULL,
	PageID INTEGER DEFAULT 0,
	PRIMARY KEY (PortalID, CatalogID)
);

CREATE TABLE IF NOT EXISTS tdWebShopProductDirectNames (
	ProductID INTEGER NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	MetaDescription TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (ProductID, LanguageID)
);

CREATE TABLE IF NOT EXISTS tdWPTextContents (
	TextID INTEGER NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	MetaDescription TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (TextID, LanguageID)
);

-- Data combos (AspCombo.gbGetDataComboValues, FormDataCombo): the entries of a combo, per language ('*': any)
CREATE TABLE IF NOT EXISTS tdDataComboValues (
	DataCombo TEXT COLLATE NOCASE NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '*',
	SortOrder INTEGER DEFAULT 0,
	Value TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	Description TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (DataCombo, LanguageID, Value)
);

-- The text source FormLink names (its TextID links)
INSERT OR IGNORE INTO tdWPDataSources (DataSourceName, DBTables, ItemClause, ItemParamName) VALUES
	('WPTexts', 'tdWPTextContents', 'tdWPTextContents.TextID=$TextID$', 'TextID');
INSERT OR IGNORE INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField, FieldDesc) VALUES
	('WPTexts', 'TextID', 'tdWPTextContents.TextID', 'Text'),
	('WPTexts', 'MetaDescription', 'tdWPTextContents.MetaDescription', 'Beschreibung');



-- Products and documents
CREATE TABLE IF NOT EXISTS tdProducts (
	ProductID INTEGER PRIMARY KEY,
	Matchcode TEXT COLLATE NOCASE DEFAULT '',
	Name1 TEXT COLLATE NOCASE DEFAULT '',
	ManufacturerID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdProductVariants (
	VariantID INTEGER PRIMARY KEY,
	ProductID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdManufacturers (
	ManufacturerID INTEGER PRIMARY KEY,
	ManufacturerName TEXT COLLATE NOCASE DEFAULT '',
	Homepage TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdDocuments (
	DocumentID INTEGER PRIMARY KEY,
	DocumentType INTEGER DEFAULT 0,
	DocumentGroup TEXT COLLATE NOCASE DEFAULT '',
	DocumentPath TEXT COLLATE NOCASE DEFAULT '',
	ShowLanguage TEXT COLLATE NOCASE DEFAULT '',
	PrivateDocID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tsDocumentTypes (
	DocumentTypeID INTEGER PRIMARY KEY,
	DocumentType TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdDocumentReferences (
	DocumentID INTEGER NOT NULL,
	ReferenceID INTEGER NOT NULL,
	TypeID INTEGER NOT NULL,
	IsMainPicture INTEGER DEFAULT 0,
	PRIMARY KEY (DocumentID, ReferenceID, TypeID)
);

CREATE TABLE IF NOT EXISTS tsDocumentReferenceTypes (
	TypeID INTEGER PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS tdDocumentGroups (
	DocumentGroupName TEXT COLLATE NOCASE PRIMARY KEY,
	DocumentGroupTree TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdWebShopProductDocuments (
	PosID INTEGER PRIMARY KEY,
	ProductID INTEGER DEFAULT 0,
	DocumentID INTEGER DEFAULT 0,
	Master INTEGER DEFAULT 0,
	Detail INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdWebShopProductImages (
	MainDocumentID INTEGER NOT NULL,
	ImageSizeName TEXT COLLATE NOCASE NOT NULL,
	ImageDocumentID INTEGER DEFAULT 0,
	PRIMARY KEY (MainDocumentID, ImageSizeName)
);

CREATE TABLE IF NOT EXISTS tdWPDocumentAltTexts (
	DocumentID INTEGER NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	AltText TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (DocumentID, LanguageID)
);

CREATE TABLE IF NOT EXISTS tdWPShoppingCartPos (
	PosID INTEGER PRIMARY KEY,
	ProductID INTEGER DEFAULT 0,
	VariantID INTEGER DEFAULT 0,
	SaleCouponLayoutID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdCouponPrintLayouts (
	LayoutID INTEGER PRIMARY KEY,
	PreviewDocumentID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdSalesOrderPos (
	OrderPosID INTEGER PRIMARY KEY,
	ProductID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdProductCatalogs (
	CatalogID INTEGER PRIMARY KEY,
	DocumentIDSmall INTEGER DEFAULT 0,
	DocumentIDLarge INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdProductCatalogDesc (
	CatalogID INTEGER NOT NULL,
	Language TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	DocumentIDSmall INTEGER DEFAULT 0,
	DocumentIDLarge INTEGER DEFAULT 0,
	MetaDescription TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (CatalogID, Language)
);



-- Mail and newsletter
CREATE TABLE IF NOT EXISTS tdMailTemplates (
	MailTemplateID INTEGER PRIMARY KEY,
	MailTemplateFrom TEXT COLLATE NOCASE DEFAULT '',
	MailTemplateTo TEXT COLLATE NOCASE DEFAULT '',
	MailTemplateCC TEXT COLLATE NOCASE DEFAULT '',
	MailTemplateBCC TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdMailTemplateTexts (
	MailTemplateID INTEGER NOT NULL,
	LanguageID TEXT COLLATE NOCASE NOT NULL DEFAULT '*',
	Subject TEXT COLLATE NOCASE DEFAULT '',
	TemplateText TEXT COLLATE NOCASE DEFAULT '',
	PRIMARY KEY (MailTemplateID, LanguageID)
);

CREATE TABLE IF NOT EXISTS tdNewsletterReceivers (
	NewsletterID INTEGER NOT NULL,
	AddressID INTEGER NOT NULL,
	ContactID INTEGER NOT NULL DEFAULT 0,
	PRIMARY KEY (NewsletterID, AddressID, ContactID)
);

CREATE TABLE IF NOT EXISTS tdCoupons (
	CouponID INTEGER PRIMARY KEY,
	CouponName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdCouponNumbers (
	NumberID INTEGER PRIMARY KEY,
	CouponID INTEGER DEFAULT 0,
	CouponNumber TEXT COLLATE NOCASE DEFAULT '',
	AddressID INTEGER DEFAULT 0,
	ContactID INTEGER DEFAULT 0,
	SendAddressID INTEGER DEFAULT 0,
	SendContactID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdMails (
	MailID INTEGER PRIMARY KEY,
	FolderID INTEGER DEFAULT 0,
	MailFrom TEXT COLLATE NOCASE DEFAULT '',
	MailTo TEXT COLLATE NOCASE DEFAULT '',
	MailCC TEXT COLLATE NOCASE DEFAULT '',
	MailBCC TEXT COLLATE NOCASE DEFAULT '',
	Subject TEXT COLLATE NOCASE DEFAULT '',
	Body TEXT COLLATE NOCASE DEFAULT '',
	DocIDs TEXT COLLATE NOCASE DEFAULT '',
	MailDate TEXT,
	Sent INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdBaseNumbers (
	Entity TEXT COLLATE NOCASE PRIMARY KEY,
	LastNumber INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdWPLogResults (
	LogID INTEGER PRIMARY KEY,
	LogDate TEXT,
	PortalID INTEGER DEFAULT 0,
	LogText TEXT COLLATE NOCASE DEFAULT '',
	ResultType INTEGER DEFAULT 0,
	ResultID INTEGER DEFAULT 0,
	LogInfo TEXT COLLATE NOCASE DEFAULT ''
);



-- Addresses
CREATE TABLE IF NOT EXISTS tdAddresses (
	AddressID INTEGER PRIMARY KEY,
	AddressNumber TEXT COLLATE NOCASE DEFAULT '',
	Matchcode TEXT COLLATE NOCASE DEFAULT '',
	Name1 TEXT COLLATE NOCASE DEFAULT '',
	Name2 TEXT COLLATE NOCASE DEFAULT '',
	Street TEXT COLLATE NOCASE DEFAULT '',
	Street2 TEXT COLLATE NOCASE DEFAULT '',
	PostalCode TEXT COLLATE NOCASE DEFAULT '',
	City TEXT COLLATE NOCASE DEFAULT '',
	Country TEXT COLLATE NOCASE DEFAULT '',
	EMail TEXT COLLATE NOCASE DEFAULT '',
	PhoneNr TEXT COLLATE NOCASE DEFAULT '',
	PhoneNr2 TEXT COLLATE NOCASE DEFAULT '',
	FaxNr TEXT COLLATE NOCASE DEFAULT '',
	AddrTitle TEXT COLLATE NOCASE DEFAULT '',
	FormOfAddress TEXT COLLATE NOCASE DEFAULT '',
	Language TEXT COLLATE NOCASE DEFAULT '',
	MemoText TEXT COLLATE NOCASE,
	DivisionNr INTEGER DEFAULT 0,
	AddrRepresentativeID INTEGER DEFAULT 0,
	AccessFlag TEXT COLLATE NOCASE DEFAULT '',
	AddressGroup TEXT COLLATE NOCASE DEFAULT '',
	AdressSource TEXT COLLATE NOCASE DEFAULT '',
	MarketingAttribute TEXT COLLATE NOCASE DEFAULT '',
	IsPrivateAddress INTEGER DEFAULT 0,
	CMSEntry INTEGER DEFAULT 0,
	InActive INTEGER DEFAULT 0,
	NoNewsletters INTEGER DEFAULT 0,
	NewsletterRegistrationState INTEGER DEFAULT 0,
	NewsletterRegistrationDate TEXT,
	NewsletterReferenceType INTEGER DEFAULT 0,
	NewsletterReferenceID INTEGER DEFAULT 0,
	NewsletterRegistrationComment TEXT COLLATE NOCASE DEFAULT '',
	CreationDate TEXT,
	CreationUser TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdContacts (
	ContactID INTEGER PRIMARY KEY,
	AddressID INTEGER DEFAULT 0,
	ContactNumber TEXT COLLATE NOCASE DEFAULT '',
	Matchcode TEXT COLLATE NOCASE DEFAULT '',
	FirstName TEXT COLLATE NOCASE DEFAULT '',
	LastName TEXT COLLATE NOCASE DEFAULT '',
	ContactName TEXT COLLATE NOCASE DEFAULT '',
	AddrTitle TEXT COLLATE NOCASE DEFAULT '',
	ContactTitle TEXT COLLATE NOCASE DEFAULT '',
	FormOfAddress TEXT COLLATE NOCASE DEFAULT '',
	EMail TEXT COLLATE NOCASE DEFAULT '',
	PhoneNr TEXT COLLATE NOCASE DEFAULT '',
	PhoneNr2 TEXT COLLATE NOCASE DEFAULT '',
	FaxNr TEXT COLLATE NOCASE DEFAULT '',
	Street TEXT COLLATE NOCASE DEFAULT '',
	PostalCode TEXT COLLATE NOCASE DEFAULT '',
	City TEXT COLLATE NOCASE DEFAULT '',
	Country TEXT COLLATE NOCASE DEFAULT '',
	Language TEXT COLLATE NOCASE DEFAULT '',
	MemoText TEXT COLLATE NOCASE,
	DivisionNr INTEGER DEFAULT 0,
	MainContact INTEGER DEFAULT 0,
	CMSEntry INTEGER DEFAULT 0,
	InActive INTEGER DEFAULT 0,
	NoNewsletters INTEGER DEFAULT 0,
	NewsletterRegistrationState INTEGER DEFAULT 0,
	NewsletterRegistrationDate TEXT,
	NewsletterReferenceType INTEGER DEFAULT 0,
	NewsletterReferenceID INTEGER DEFAULT 0,
	NewsletterRegistrationComment TEXT COLLATE NOCASE DEFAULT '',
	CreationDate TEXT,
	CreationUser TEXT COLLATE NOCASE DEFAULT '',
	ChangeDate TEXT,
	ChangeUser TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdCustomers (
	CustomerID INTEGER PRIMARY KEY,
	CustomerNumber TEXT COLLATE NOCASE DEFAULT '',
	AddressID INTEGER DEFAULT 0,
	InActive INTEGER DEFAULT 0,
	EUVATNumber TEXT COLLATE NOCASE DEFAULT '',
	Taxation INTEGER DEFAULT 0,
	Division INTEGER DEFAULT 0,
	CustomerType INTEGER DEFAULT 0,
	LastReminderDate TEXT,
	LastActivity TEXT,
	CreationDate TEXT,
	CreationUser TEXT COLLATE NOCASE DEFAULT '',
	ChangeDate TEXT,
	ChangeUser TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdCustomerPaymentConditions (
	ConditionID INTEGER NOT NULL,
	CustomerID INTEGER NOT NULL,
	PRIMARY KEY (ConditionID, CustomerID)
);

CREATE TABLE IF NOT EXISTS tdCustomerShipmentConditions (
	ShipmentCondName TEXT COLLATE NOCASE NOT NULL,
	CustomerID INTEGER NOT NULL,
	PRIMARY KEY (ShipmentCondName, CustomerID)
);

CREATE TABLE IF NOT EXISTS tdCustomerDivisionData (
	CustomerID INTEGER NOT NULL,
	DivisionNr INTEGER NOT NULL DEFAULT 0,
	PRIMARY KEY (CustomerID, DivisionNr)
);

CREATE TABLE IF NOT EXISTS tdProspects (
	ProspectID INTEGER PRIMARY KEY,
	AddressID INTEGER DEFAULT 0,
	ProspectNumber TEXT COLLATE NOCASE DEFAULT '',
	ProspectSource TEXT COLLATE NOCASE DEFAULT '',
	ProspectGroup TEXT COLLATE NOCASE DEFAULT '',
	Representative INTEGER DEFAULT 0,
	CreationDate TEXT,
	CreationUser TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdDeliveryAddresses (
	AddressID INTEGER NOT NULL,
	DeliveryAddressID INTEGER NOT NULL,
	LinkType INTEGER NOT NULL DEFAULT 0,
	PRIMARY KEY (AddressID, DeliveryAddressID, LinkType)
);

CREATE TABLE IF NOT EXISTS tdAddressTitles (
	TitleID TEXT COLLATE NOCASE PRIMARY KEY,
	StdFormOfAddress TEXT COLLATE NOCASE DEFAULT '',
	StdContactName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdContactTitles (
	ContactTitleName TEXT COLLATE NOCASE PRIMARY KEY,
	ContactTitleDesc TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdIndustrySectors (
	SectorID INTEGER PRIMARY KEY,
	SectorDesc TEXT COLLATE NOCASE DEFAULT '',
	GroupName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdAddressSectors (
	AddressID INTEGER NOT NULL,
	IndustrySectorID INTEGER NOT NULL,
	PRIMARY KEY (AddressID, IndustrySectorID)
);

CREATE TABLE IF NOT EXISTS tdLeads (
	LeadID INTEGER PRIMARY KEY,
	AddressID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tdAttributes (
	AttributeName TEXT COLLATE NOCASE PRIMARY KEY,
	AttributeType INTEGER DEFAULT 0
);

-- one row per record; the stand-in adds a column per attribute of tdAttributes when a value is first set
CREATE TABLE IF NOT EXISTS tdAttributeValues (
	EntityID INTEGER NOT NULL,
	RecordID INTEGER NOT NULL,
	PRIMARY KEY (EntityID, RecordID)
);

CREATE TABLE IF NOT EXISTS tdCMSUsers (
	CMSAccount INTEGER NOT NULL,
	CMSAccountType INTEGER NOT NULL,
	PRIMARY KEY (CMSAccount, CMSAccountType)
);

CREATE TABLE IF NOT EXISTS tdCMSUserCatalogs (
	CatalogID INTEGER PRIMARY KEY,
	CatalogName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdCMSUserCatalogMembers (
	AccountID INTEGER NOT NULL,
	AccountType INTEGER NOT NULL,
	CatalogID INTEGER NOT NULL,
	PRIMARY KEY (AccountID, AccountType, CatalogID)
);

CREATE TABLE IF NOT EXISTS tdForumMemberData (
	AddressID INTEGER NOT NULL,
	ContactID INTEGER NOT NULL DEFAULT 0,
	ForumNick TEXT COLLATE NOCASE DEFAULT '',
	ForumCity TEXT COLLATE NOCASE DEFAULT '',
	ForumRegistrationDate TEXT,
	PRIMARY KEY (AddressID, ContactID)
);

CREATE TABLE IF NOT EXISTS tdCRMEvents (
	CRMEventID INTEGER PRIMARY KEY,
	CRMEventName TEXT COLLATE NOCASE DEFAULT '',
	CRMEventDescShort TEXT COLLATE NOCASE DEFAULT '',
	CRMEventCity TEXT COLLATE NOCASE DEFAULT '',
	CRMEventManager TEXT COLLATE NOCASE DEFAULT '',
	CRMEventDate TEXT,
	CRMEventDateTo TEXT,
	MetaDescription TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdCRMEventParticipants (
	CRMEventID INTEGER NOT NULL,
	CRMAddressID INTEGER NOT NULL,
	CRMContactID INTEGER NOT NULL DEFAULT 0,
	Participated INTEGER DEFAULT 0,
	PRIMARY KEY (CRMEventID, CRMAddressID, CRMContactID)
);

CREATE TABLE IF NOT EXISTS tdSalesContacts (
	ContactID INTEGER PRIMARY KEY,
	AddressID INTEGER DEFAULT 0,
	ContactPartner INTEGER DEFAULT 0,
	ContactDate TEXT,
	ContactType INTEGER DEFAULT 0,
	ContactTopic INTEGER DEFAULT 0,
	ContactResult INTEGER DEFAULT 0,
	ContactDesc TEXT COLLATE NOCASE DEFAULT '',
	ContactDescText TEXT COLLATE NOCASE DEFAULT '',
	UserName TEXT COLLATE NOCASE DEFAULT '',
	ReferenceID INTEGER DEFAULT 0,
	ReferenceType TEXT COLLATE NOCASE DEFAULT '',
	ReferenceSalesOrderID INTEGER DEFAULT 0,
	CreationDate TEXT,
	CreationUser TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tsTempUnconfirmedAddresses (
	AccessKey TEXT COLLATE NOCASE NOT NULL,
	ElementID INTEGER NOT NULL,
	DataString TEXT COLLATE NOCASE DEFAULT '',
	ExpireDateTime TEXT,
	DouplicateAddressID INTEGER DEFAULT 0,
	DouplicateContactID INTEGER DEFAULT 0,
	IsPrivateAddress INTEGER DEFAULT 0,
	CRMEventID INTEGER DEFAULT 0,
	PRIMARY KEY (AccessKey, ElementID)
);

-- Stand-in: portal passwords (salted SHA256; AccountType 1050 contact, 1000 address), template customers, tasks
CREATE TABLE IF NOT EXISTS tdWPPortalPasswords (
	AccountID INTEGER NOT NULL,
	AccountType INTEGER NOT NULL,
	PwdSalt TEXT NOT NULL,
	PwdHash TEXT NOT NULL,
	DefaultPwd INTEGER DEFAULT 0,
	PRIMARY KEY (AccountID, AccountType)
);

CREATE TABLE IF NOT EXISTS tdTemplateCustomers (
	CustomerID INTEGER NOT NULL,
	Country TEXT COLLATE NOCASE NOT NULL DEFAULT '',
	EUCountry INTEGER NOT NULL DEFAULT 0,
	PRIMARY KEY (Country, EUCountry)
);

CREATE TABLE IF NOT EXISTS tdTasks (
	TaskID INTEGER PRIMARY KEY,
	TaskDesc TEXT COLLATE NOCASE DEFAULT '',
	TaskText TEXT COLLATE NOCASE DEFAULT '',
	UserName TEXT COLLATE NOCASE DEFAULT '',
	TaskTeam INTEGER DEFAULT 0,
	TaskCommand TEXT COLLATE NOCASE DEFAULT '',
	TaskDate TEXT,
	TaskDueDate TEXT,
	TaskType INTEGER DEFAULT 0,
	CreatorName TEXT COLLATE NOCASE DEFAULT '',
	CreationDate TEXT
);

INSERT OR IGNORE INTO tdWPDataSources (DataSourceName, DBTables, ItemParamName) VALUES
	('Contacts', 'tdAddresses LEFT JOIN tdContacts ON tdAddresses.AddressID=tdContacts.AddressID', 'ContactID'),
	('Addresses', 'tdAddresses', 'AddressID');

INSERT OR IGNORE INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField, FieldDesc) VALUES
	('Contacts', 'AddressID', 'tdAddresses.AddressID', 'Adress-ID'),
	('Contacts', 'ContactID', 'tdContacts.ContactID', 'Ansprechpartner-ID'),
	('Contacts', 'Name1', 'tdAddresses.Name1', 'Firma'),
	('Contacts', 'Name2', 'tdAddresses.Name2', 'Firma 2'),
	('Contacts', 'Street', 'tdAddresses.Street', 'Straße'),
	('Contacts', 'PostalCode', 'tdAddresses.PostalCode', 'PLZ'),
	('Contacts', 'City', 'tdAddresses.City', 'Ort'),
	('Contacts', 'Country', 'tdAddresses.Country', 'Land'),
	('Contacts', 'AddressPhone', 'tdAddresses.PhoneNr', 'Telefon Firma'),
	('Contacts', 'AddressFax', 'tdAddresses.FaxNr', 'Fax Firma'),
	('Contacts', 'AddrTitle', 'tdContacts.AddrTitle', 'Anrede'),
	('Contacts', 'ContactTitle', 'tdContacts.ContactTitle', 'Titel'),
	('Contacts', 'FirstName', 'tdContacts.FirstName', 'Vorname'),
	('Contacts', 'LastName', 'tdContacts.LastName', 'Nachname'),
	('Contacts', 'EMail', 'tdContacts.EMail', 'E-Mail'),
	('Contacts', 'ContactPhone', 'tdContacts.PhoneNr', 'Telefon'),
	('Contacts', 'ContactFax', 'tdContacts.FaxNr', 'Fax'),
	('Contacts', 'EMailCheck', '', 'E-Mail (Wiederholung)'),
	('Contacts', 'PortalPwd', '', 'Kennwort'),
	('Contacts', 'PortalPwdCheck', '', 'Kennwort (Wiederholung)'),
	('Contacts', 'SalesContactText', '', 'Anfrage'),
	('Addresses', 'AddressID', 'tdAddresses.AddressID', 'Adress-ID'),
	('Addresses', 'AddressNumber', 'tdAddresses.AddressNumber', 'Adressnummer'),
	('Addresses', 'AddrTitle', 'tdAddresses.AddrTitle', 'Anrede'),
	('Addresses', 'Name1', 'tdAddresses.Name1', 'Name 1'),
	('Addresses', 'Name2', 'tdAddresses.Name2', 'Name 2'),
	('Addresses', 'Street', 'tdAddresses.Street', 'Straße'),
	('Addresses', 'PostalCode', 'tdAddresses.PostalCode', 'PLZ'),
	('Addresses', 'City', 'tdAddresses.City', 'Ort'),
	('Addresses', 'Country', 'tdAddresses.Country', 'Land'),
	('Addresses', 'EMail', 'tdAddresses.EMail', 'E-Mail'),
	('Addresses', 'AddressPhone', 'tdAddresses.PhoneNr', 'Telefon'),
	('Addresses', 'AddressFax', 'tdAddresses.FaxNr', 'Fax'),
	('Addresses', 'Language', 'tdAddresses.Language', 'Sprache');



-- Logged-in forms
CREATE TABLE IF NOT EXISTS tdPartnerModules (
	ModuleID INTEGER PRIMARY KEY,
	AddressID INTEGER DEFAULT 0,
	ModuleName TEXT COLLATE NOCASE DEFAULT '',
	InternalState INTEGER DEFAULT 0
);

INSERT OR IGNORE INTO tdWPDataSources (DataSourceName, DBTables, ItemClause, ItemParamName) VALUES
	('ContactPartner', 'tdContacts', 'tdContacts.ContactID=$ContactID$', 'ContactID'),
	('PartnerSolution', 'tdAddresses INNER JOIN tdPartnerModules ON tdAddresses.AddressID=tdPartnerModules.AddressID', 'tdPartnerModules.ModuleID=$ModuleID$', 'ModuleID');

INSERT OR IGNORE INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField, FieldDesc) VALUES
	('ContactPartner', 'ContactID', 'tdContacts.ContactID', 'Ansprechpartner-ID'),
	('ContactPartner', 'AddressID', 'tdContacts.AddressID', 'Adress-ID'),
	('ContactPartner', 'AddrTitle', 'tdContacts.AddrTitle', 'Anrede'),
	('ContactPartner', 'ContactTitle', 'tdContacts.ContactTitle', 'Titel'),
	('ContactPartner', 'FirstName', 'tdContacts.FirstName', 'Vorname'),
	('ContactPartner', 'LastName', 'tdContacts.LastName', 'Nachname'),
	('ContactPartner', 'EMail', 'tdContacts.EMail', 'E-Mail'),
	('ContactPartner', 'ContactPhone', 'tdContacts.PhoneNr', 'Telefon'),
	('ContactPartner', 'ContactPhone2', 'tdContacts.PhoneNr2', 'Telefon 2'),
	('ContactPartner', 'ContactFax', 'tdContacts.FaxNr', 'Fax'),
	('ContactPartner', 'Language', 'tdContacts.Language', 'Sprache'),
	('ContactPartner', 'EMailCheck', '', 'E-Mail (Wiederholung)'),
	('ContactPartner', 'PortalPwd', '', 'Kennwort'),
	('ContactPartner', 'PortalPwdCheck', '', 'Kennwort (Wiederholung)'),
	('ContactPartner', 'PortalPwdOld', '', 'Bisheriges Kennwort'),
	('PartnerSolution', 'ModuleID', 'tdPartnerModules.ModuleID', 'Modul-ID'),
	('PartnerSolution', 'ModuleName', 'tdPartnerModules.ModuleName', 'Bezeichnung'),
	('PartnerSolution', 'AddressID', 'tdPartnerModules.AddressID', 'Adress-ID'),
	('PartnerSolution', 'Name1', 'tdAddresses.Name1', 'Partner');



-- Offers and registration
CREATE TABLE IF NOT EXISTS tdSalesOrders (
	OrderID INTEGER PRIMARY KEY,
	OrderNumber TEXT COLLATE NOCASE DEFAULT '',
	AddressID INTEGER DEFAULT 0,
	PortalOffer INTEGER DEFAULT 0,
	ValidTo TEXT,
	Matchcode TEXT COLLATE NOCASE DEFAULT '',
	Name1 TEXT COLLATE NOCASE DEFAULT '',
	OrderSumGross REAL DEFAULT 0,
	CurrUnit TEXT COLLATE NOCASE DEFAULT '',
	CustomerNumber TEXT COLLATE NOCASE DEFAULT '',
	UserName TEXT COLLATE NOCASE DEFAULT ''
);

CREATE TABLE IF NOT EXISTS tdWPOfferActions (
	EntryID INTEGER PRIMARY KEY,
	CustomerID INTEGER DEFAULT 0,
	AddressID INTEGER DEFAULT 0,
	ContactID INTEGER DEFAULT 0,
	OrderID INTEGER DEFAULT 0,
	ActionType INTEGER DEFAULT 0,
	ActionDate TEXT,
	RequestText TEXT COLLATE NOCASE DEFAULT ''
);

-- the accounts the stand-in of the registration web service registered (AccountType 1 demo, 2 Team-ON)
CREATE TABLE IF NOT EXISTS tdRegistrationAccounts (
	AccountID INTEGER PRIMARY KEY,
	AccountType INTEGER DEFAULT 0,
	UserName TEXT COLLATE NOCASE DEFAULT '',
	EMail TEXT COLLATE NOCASE DEFAULT '',
	Companyname TEXT COLLATE NOCASE DEFAULT '',
	Source TEXT COLLATE NOCASE DEFAULT '',
	CreationDate TEXT
);

-- users of the platform (User.gsGetUserEMail)
CREATE TABLE IF NOT EXISTS tdUsers (
	UserName TEXT COLLATE NOCASE PRIMARY KEY,
	EMail TEXT COLLATE NOCASE DEFAULT ''
);

INSERT OR IGNORE INTO tdWPDataSources (DataSourceName, DBTables, DefaultClause, ItemParamName) VALUES
	('SalesOrderOffers', 'tdSalesOrders', 'tdSalesOrders.PortalOffer=-1', 'OrderID'),
	('DorradorRegistration', '', '', '');

INSERT OR IGNORE INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField, FieldDesc) VALUES
	('SalesOrderOffers', 'OrderID', 'tdSalesOrders.OrderID', 'Auftrags-ID'),
	('SalesOrderOffers', 'OrderNumber', 'tdSalesOrders.OrderNumber', 'Angebotsnummer'),
	('SalesOrderOffers', 'AddressID', 'tdSalesOrders.AddressID', 'Adress-ID'),
	('SalesOrderOffers', 'CustomerNumber', 'tdSalesOrders.CustomerNumber', 'Kundennummer'),
	('SalesOrderOffers', 'Matchcode', 'tdSalesOrders.Matchcode', 'Suchbegriff'),
	('SalesOrderOffers', 'Name1', 'tdSalesOrders.Name1', 'Firma'),
	('SalesOrderOffers', 'OrderSumGross', 'tdSalesOrders.OrderSumGross', 'Summe brutto'),
	('SalesOrderOffers', 'CurrUnit', 'tdSalesOrders.CurrUnit', 'Währung'),
	('SalesOrderOffers', 'ValidTo', 'tdSalesOrders.ValidTo', 'Gültig bis'),
	('SalesOrderOffers', 'UserName', 'tdSalesOrders.UserName', 'Bearbeiter'),
	('DorradorRegistration', 'Companyname', '', 'Firma'),
	('DorradorRegistration', 'Salutation', '', 'Anrede'),
	('DorradorRegistration', 'Firstname', '', 'Vorname'),
	('DorradorRegistration', 'Lastname', '', 'Nachname'),
	('DorradorRegistration', 'EMail', '', 'E-Mail'),
	('DorradorRegistration', 'PhoneNumber', '', 'Telefon'),
	('DorradorRegistration', 'Password', '', 'Kennwort'),
	('DorradorRegistration', 'ReadAGB', '', 'AGB gelesen');
