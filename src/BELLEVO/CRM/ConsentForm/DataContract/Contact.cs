/*
 * Plain data holders for a guest, with no logic of their own. Contact carries a CRM contact's
 * name, addresses, city, language, loyalty counters and flags, with nationality and country held
 * as RecordLookup references. GuestProfile carries the guest API's smaller profile. Nothing here
 * converts one into the other, and the preferred language is an int on Contact but text on
 * GuestProfile.
 */
using System;

namespace BELLEVO.CRM.ConsentForm.DataContract
{
    public class Contact
    {
        public Guid RecordId { get; set; }
        public string Salutaion { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BusinessEmailAddress { get; set; }
        public string PersonalEmailAddress { get; set; }
        public string MobileNumber { get; set; }
        public string City { get; set; }
        public int preferredLanguage { get; set; }
        public bool DoNotSendBulkEmail { get; set; }
        public int CurrentWeekEntries { get; set; }
        public decimal CurrentBalancePoints { get; set; }
        /// <summary>
        /// A non-nullable DateTime: a birth date that was never set holds DateTime.MinValue, not
        /// null.
        /// </summary>
        public DateTime BirthDate { get; set; }
        public int Gender { get; set; }
        public RecordLookup Nationality { get; set; }
        public RecordLookup Country { get; set; }
        public bool VisitedForTreasureOnYas2018 { get; set; }
        public bool RegisteredForYasTreasure { get; set; }
    }

    /// <summary>
    /// The guest API's profile; the property names are the JSON keys.
    /// </summary>
    public class GuestProfile
    {
        public string title { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string preferred_language { get; set; }
    }
}
