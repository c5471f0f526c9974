using System;

namespace BELLEVO.CRM.ConsentForm.DataContract
{
    /// <summary>
    /// One channel of one venue that a guest may be contacted on, as the form shows it.
    /// </summary>
    public class CommunicationPreference
    {
        public string CommunicationPreferenceId { get; set; }
        public Guid? PropertyId { get; set; }
        public string PropertyName { get; set; }
        public int ChannelType { get; set; }
        public string ChannelTypeName { get; set; }
        public bool ImplicitOptInOptOut { get; set; }
        public bool ExplicitOptInOptOutDoubleOptIn { get; set; }
        public string ChannelName { get; set; }
        public string ChannelValue { get; set; }
        public string ContentType { get; set; }
        public string Language { get; set; }
    }
}
