/*
 * Holds the string keys the program uses for configuration entries, HTTP request details,
 * operation names, and the record and field names of contacts, connections and communication
 * preferences. The class holds no logic. Some members are const, so their values are copied into
 * calling code at compile time; the rest are static fields read from the class when used. Changing
 * a const value therefore needs its callers rebuilt. Several members share one value, so code
 * comparing against that value cannot tell them apart.
 */
namespace BELLEVO.CRM.ConsentForm.Models
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal and only code in the same
    /// assembly can use its members.
    /// </summary>
    class Constants
    {
        /// <summary>
        /// Starts with a question mark, so appending it and then a tenant id to a URL begins that
        /// URL's query string; it fits a URL that has no query string of its own.
        /// </summary>
        public static string dynamicTenant = "?tenantid=";
        public static string TokenUrl = "BELLEVO_TokenUrl";
        /// <summary>
        /// Holds the same value as SignIn further down, so both members refer to one key.
        /// </summary>
        public static string SignInConfig = "BELLEVO_SignIn";
        /// <summary>
        /// Matches the standard HTTP request header name for credentials.
        /// </summary>
        public static string Authorization = "Authorization";


        public const string IsLogEnabled = "yc_islogenabled";
        public const string TenantId = "yc_tenantid";
        public const string ApplicationConfiguration = "yc_applicationconfiguration";
        public const string CreateGuest = "BELLEVO_CreateGuest";
        public const string CreateGuestCommunicationPreferences = "BELLEVO_CreateGuestCommunicationPreferences";
        /// <summary>
        /// The constant name and its value differ (MergeGuest and "BELLEVO_ForceMerge"); lookups use
        /// the value, so renaming the constant is harmless but changing the string is not.
        /// </summary>
        public const string MergeGuest = "BELLEVO_ForceMerge";
        public const string ModifyGuest = "BELLEVO_ModifyGuest";
        public const string SignIn = "BELLEVO_SignIn";
        public const string Key = "yc_name";
        /// <summary>
        /// Create and Update hold the same values as CreateOperation and UpdateOperation further
        /// down, so either pair matches the same strings.
        /// </summary>
        public const string Create = "Create";
        public const string Update = "Update";
        public const string ContentType = "application/json";
        /// <summary>
        /// HTTP method names are case-sensitive, so these values keep their upper case.
        /// </summary>
        public const string Post = "POST";
        public const string GET = "GET";
        public const string Put = "PUT";
        public const string Patch = "PATCH";
        /// <summary>
        /// The camelCase keys from here through SignInUrl follow a different pattern from the
        /// BELLEVO_ and yc_ keys, and each must be used exactly as spelt.
        /// </summary>
        public static string baseUrl = "bellevoBaseUrl";
        public const string BaseAddress = "yc_endpoint";
        public static string SignInId = "bellevoClientId";
        public static string SignInKey = "bellevoClientSecret";
        public static string TenantKey = "bellevoTenantId";
        public static string SignInUrl = "bellevoLoginUrl";
        public const string Event = "yc_event";
        public const string PrivateKey = "yc_privatekey";
        /// <summary>
        /// In a .NET custom format string, HH is the 24-hour hour, MM the month and mm the minutes,
        /// so a time of 2:05:09 in the afternoon prints as 14:05:09. The colon is replaced by the
        /// culture's time separator, so the output can change unless the invariant culture is
        /// passed.
        /// </summary>
        public static string DateFormat24HR = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Same value as Status in the connection section.
        /// </summary>
        public const string StateCode = "statecode";
        /// <summary>
        /// A header-style name, not a record field name like most of its neighbours.
        /// </summary>
        public const string APIKey = "Ocp-Apim-Subscription-Key";

        public const string PreImage = "preImage";
        public const string PostImage = "postImage";
        public const string UpdateOperation = "Update";
        public const string MergeOperation = "Merge";
        public const string CreateOperation = "Create";
        public const string Target = "Target";
        public const string SourceSystemName = "yc_updatesource";

        #region Entity Contact
        /// <summary>
        /// A Windows time zone ID of the kind TimeZoneInfo.FindSystemTimeZoneById accepts on
        /// Windows; it is a name, not an offset.
        /// </summary>
        public static string timeZone = "Arabian Standard Time";
        /// <summary>
        /// EntityName and ContactEntityName both hold contact, so either one names the same record
        /// type.
        /// </summary>
        public static string EntityName = "contact";
        public static string ContactEntityName = "contact";
        public static string ContactId = "contactid";
        /// <summary>
        /// Holds the contact's parent customer field, whatever the AccountId member name suggests.
        /// </summary>
        public static string AccountId = "parentcustomerid";

        /// <summary>
        /// Several member names differ from the field they hold: Title holds salutation, Occupation
        /// holds jobtitle and dob holds birthdate, so search by value rather than by name.
        /// </summary>
        public static string Title = "salutation";
        public static string FirstName = "firstname";
        public static string LastName = "lastname";
        public static string BusinessPhone = "telephone1";
        /// <summary>
        /// BusinessEmail holds emailaddress1 while Email holds emailaddress2, so the numbered
        /// suffix decides which field is meant, not the member name.
        /// </summary>
        public static string BusinessEmail = "emailaddress1";
        public static string OriginatingLead = "originatingleadid";
        public static string Owner = "ownerid";
        public static string Street1 = "address1_line1";
        public static string Street2 = "address1_line2";
        public static string Street3 = "address1_line3";
        public static string Zip = "address1_postalcode";
        public static string StateorProvince = "address1_stateorprovince";

        public static string FullName = "fullname";
        public static string MiddleName = "middlename";
        public static string NickName = "nickname";
        public static string Occupation = "jobtitle";
        public static string MobilePhone = "mobilephone";
        public static string Email = "emailaddress2";
        /// <summary>
        /// Fields in this section carry several prefixes (dot_, flpm_, cdi_, yc_, or none); the
        /// prefix is part of the field name and must be kept.
        /// </summary>
        public static string MarketingContact = "dot_marketinglead";
        public static string BusinessContact = "dot_businesscontact";
        public static string FacebookApp = "dot_facebookapp";
        public static string PostOfficeBox = "address1_postofficebox";
        /// <summary>
        /// Country and City hold dot_ fields, not the address1_ fields that Street1 through
        /// StateorProvince use.
        /// </summary>
        public static string Country = "dot_primaryaddresscountry";
        public static string SecondaryCountry = "dot_secondaryaddresscountry";
        public static string City = "dot_primaryaddresscity";
        public static string Gender = "gendercode";
        public static string MaritalStatus = "familystatuscode";
        public static string Nationality = "dot_nationalityid";
        public static string FacebookId = "flpm_facebookid";
        public static string dob = "birthdate";
        public static string Anniversary = "anniversary";
        public static string FacebookUrl = "dot_facebookprofileurl";
        public static string LeadSource = "leadsourcecode";
        public static string RenewalDate = "dot_renewaldate";
        public static string AnnualPassRevenue = "dot_annualpassrevenue";
        public static string PreferredContactMethod = "yc_preferredmethodofcontact";
        public static string PreferredLanguage = "dot_preferredlanguage";
        public static string LasttransactionDate = "dot_lasttransactiondate";
        public static string Address = "address1_composite";
        public static string LastUsedInCampaign = "lastusedincampaign";
        public static string LinkedIn = "cdi_linkedin";
        public static string Twitter = "cdi_twitter";
        public static string TotalScore = "cdi_totalscore";
        public static string Image = "cdi_image";
        public static string IdentifiedOn = "cdi_identifiedon";
        public static string LastActivity = "flpm_lastactivity";
        public static string AllowTextMessages = "cdi_allowtextmessages";
        public static string Age = "cdi_age";
        public static string CreatedOn = "createdon";
        public static string ModifiedOn = "modifiedon";
        public static string OtherRevenue = "dot_otherrevenue";


        public static string CustomerMDMId = "yc_customermdmid";
        public static string Avatar = "yc_avatar";
        /// <summary>
        /// The attribute name is spelt "curstomer" as in the target schema.
        /// </summary>
        public static string CustomerProfilePicHyperlink = "yc_curstomerprofilepichyperlink";
        public static string AlternatePhone = "yc_alternatephone";
        public static string QualifiedLead = "yc_qualifiedlead";
        public static string LeadContact = "yc_leadcontact";
        public static string Spouse = "yc_spouse";
        public static string GDPRComplianceRequired = "yc_gdprcompliancerequired";
        public static string Notes = "yc_notes";
        public static string FLPM = "yc_flpm";
        public static string IncomeGroup = "yc_incomegroup";
        public static string URL = "yc_url";
        public static string MarketingMaterials = "yc_marketingmaterials";
        public static string GooglePlus = "yc_googleplus";
        public static string Instagram = "yc_instagram";
        public static string TripAdvisorId = "yc_tripadvisorid";
        public static string Youtube = "yc_youtube";
        public static string Snapchat = "yc_snapchat";
        public static string LastEDMUSerActivityDate = "yc_lastedmuseractivitydate";
        public static string PartnerCustomer = "yc_partnercustomer";
        public static string Hometown = "yc_hometown";
        public static string EmailVerification = "yc_emailverification";
        public static string PhoneVerification = "yc_phoneverification";
        public static string yasId = "yc_yasid";
        /// <summary>
        /// YasIdValue is a string, so comparisons against it are string comparisons, not numeric
        /// ones.
        /// </summary>
        public static string YasIdValue = "-1";
        public static string IsoCode = "";
        /// <summary>
        /// Same value as CPCndModifiedDate, so the contact and communication-preference sections
        /// share this field name.
        /// </summary>
        public static string CNDModifiedON = "yc_cndmodifieddate";
        #endregion

        #region Entity Connection
        public static string MasterId = "masterid";
        public static string EntityConnection = "connection";
        public static string RelationshipId = "connectionid";
        /// <summary>
        /// From members hold the record1 fields and To members the record2 fields, as RoleFrom and
        /// RoleTo do. The two sides stay paired only if all four are used consistently.
        /// </summary>
        public static string FromContactId = "record1id";
        public static string FromContactMDMId = "yc_fromcontactmdmid";
        public static string ToContactId = "record2id";
        public static string ToContactMDMId = "yc_tocontactmdmid";
        public static string RoleFrom = "record1roleid";
        public static string RoleTo = "record2roleid";
        public static string ConnectionName = "name";
        public static string Description = "description";
        public static string Status = "statecode";
        public static string StrengthOfRelationship = "yc_strengthofrelationship";
        /// <summary>
        /// End and start dates hold effectiveend and effectivestart, names that do not follow the
        /// member names.
        /// </summary>
        public static string ConnectionEndDate = "effectiveend";
        public static string ConnectionStartDate = "effectivestart";
        #endregion

        #region Entity Communication Preferences
        /// <summary>
        /// The record and id names here use the flpm_ prefix, while most fields added below use
        /// yc_.
        /// </summary>
        public static string EntityCommunicationPreferences = "flpm_communicationpreferences";
        public static string CommunicationPreferencesId = "flpm_communicationpreferencesid";
        public static string PropertyId = "flpm_propertyid";
        public static string LastSyncDate = "flpm_lastsyncdate";
        public static string ImplicitOptinOptOut = "yc_implicitoptinoptout";
        public static string ExplicitOptinOptoutDoubleOptIn = "yc_explicitoptinoptoutdoubleoptin";
        /// <summary>
        /// Prefixed CP to keep it apart from ContentType, which holds a MIME type rather than a
        /// field name.
        /// </summary>
        public static string CPContentType = "yc_contenttype";
        public static string ChannelName = "yc_channelname";
        public static string ChannelValue = "yc_channelvalue";
        public static string ChannelType = "yc_channeltype";
        public static string CPCndModifiedDate = "yc_cndmodifieddate";
        public static string RegardingContactId = "flpm_regardingcontactid";
        #endregion
    }
}
