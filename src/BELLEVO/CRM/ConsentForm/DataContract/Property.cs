using System;

namespace BELLEVO.CRM.ConsentForm.DataContract
{
    /// <summary>
    /// A CRM record's id and display name. RecordId stays null until a record is set.
    /// </summary>
    public class RecordLookup
    {
        public Guid? RecordId { get; set; }
        public string RecordName { get; set; }
    }

    /// <summary>
    /// A park or venue (dot_property).
    /// </summary>
    public class Property
    {
        public RecordLookup PropertyName { get; set; }
        public string PropertyIvrCode { get; set; }
        public bool IsPark { get; set; }
        public bool IsLeisureFacility { get; set; }
        public string Abbreviation { get; set; }
    }
}
