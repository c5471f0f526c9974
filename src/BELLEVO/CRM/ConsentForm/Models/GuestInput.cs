/*
 * Defines plain data classes that hold guest, family, communication-preference and sign-in values
 * as strings. GuestInput carries a guest's personal, address and social fields plus a list of
 * FamiliesIO entries. Each entry describes a related person and the connection to them.
 * CommunicationPreferenceApi wraps a list of CommunicationPreferencesIO, and
 * CommunicationPreferenceAPIVO wraps CommunicationPreferencesVO, which has the same fields plus
 * comPrefId and channelTypeName. Every value, dates included, is a string, so no parsing or
 * validation happens in these classes.
 */
using System.Collections.Generic;

namespace BELLEVO.CRM.ConsentForm.Models
{
    public class GuestInput
    {
        public string address { get; set; }
        public string businessContact { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
        public string fullName { get; set; }
        public string email { get; set; }
        /// <summary>
        /// dob and anniversary are plain strings, so they keep whatever format the sender supplies.
        /// </summary>
        public string dob { get; set; }
        public string gdprComplianceRequired { get; set; }
        public string businessEmail { get; set; }
        public string gender { get; set; }
        public string maritalStatus { get; set; }
        public string mobileNum { get; set; }
        public string businessPhone { get; set; }
        public string occupation { get; set; }
        public string organization { get; set; }
        public string owner { get; set; }
        public string preferredMethodofContact { get; set; }
        /// <summary>
        /// Property names keep mixed styles such as preferred_language and explicit_opt_in_out;
        /// anything that maps by property name depends on these exact spellings.
        /// </summary>
        public string preferred_language { get; set; }
        public string sourceSystemName { get; set; }
        public string marketingContact { get; set; }
        public string nickName { get; set; }
        public string nationality { get; set; }
        public string alternatePhone { get; set; }
        public string leadContact { get; set; }
        public string box { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string zip { get; set; }
        public string anniversary { get; set; }
        public string street1 { get; set; }
        public string street2 { get; set; }
        public string street3 { get; set; }
        public string title { get; set; }
        public string twitter { get; set; }
        public string googleId { get; set; }
        public string facebookId { get; set; }
        public string facebookApp { get; set; }
        public string facebookUrl { get; set; }
        public string incomeGroup { get; set; }
        public string leadSource { get; set; }
        public string linkedIn { get; set; }
        public string notes { get; set; }
        public string avatar { get; set; }
        public string qualifiedLead { get; set; }
        public string isoCode { get; set; }
        public string yasId { get; set; }
        /// <summary>
        /// Not initialised, so it stays null until assigned rather than starting as an empty list.
        /// </summary>
        public List<FamiliesIO> familiesIO { get; set; }
    }

    /// <summary>
    /// Its roleFrom, roleTo, strengthOfRelationship, connectionName, connectionEndDate and
    /// description properties share names with the connection-section members in Constants.
    /// </summary>
    public class FamiliesIO
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string telephoneNumber { get; set; }
        public string email { get; set; }
        public string mobileNumber { get; set; }
        public string countryOfResidence { get; set; }
        public string dob { get; set; }
        public string strengthOfRelationship { get; set; }
        public string roleTo { get; set; }
        public string roleFrom { get; set; }
        public string nationality { get; set; }
        public string connectionName { get; set; }
        public string connectionEndDate { get; set; }
        public string description { get; set; }
    }

    public class CommunicationPreferencesIO
    {
        public string channelValue { get; set; }
        public string channelType { get; set; }
        public string channelName { get; set; }
        public string contentType { get; set; }
        public string explicit_opt_in_out { get; set; }
        public string implicit_opt_in_out { get; set; }
        public string language { get; set; }
        public string leisureFacility { get; set; }
    }

    public class CommunicationPreferenceApi
    {
        /// <summary>
        /// Null until assigned, like familiesIO.
        /// </summary>
        public List<CommunicationPreferencesIO> communicationPreferencesIO { get; set; }

    }

    public class CommunicationPreferencesVO
    {
        public string comPrefId { get; set; }
        public string channelName { get; set; }
        public string channelType { get; set; }
        public string channelTypeName { get; set; }
        public string channelValue { get; set; }
        public string contentType { get; set; }
        public string explicit_opt_in_out { get; set; }
        public string implicit_opt_in_out { get; set; }
        public string language { get; set; }
        public string leisureFacility { get; set; }
      
    }

    public class CommunicationPreferenceAPIVO
    {
        public List<CommunicationPreferencesVO> communicationPreferencesVO { get; set; }
    }

    /// <summary>
    /// Holds a client id and secret as plain strings, matching the SignInId and SignInKey key names
    /// in Constants.
    /// </summary>
    public class SignIn
    {
        public string clientId { get; set; }
        public string clientSecret { get; set; }
    }
}
