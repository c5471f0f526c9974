namespace BELLEVO.CRM.ConsentForm.Helper
{
    /// <summary>
    /// Where the guest API is reached and how to sign in to it.
    /// </summary>
    public class Configuration
    {
        public string baseAddress { get; set; }
        public string url { get; set; }
        public string key { get; set; }
        public string tenantId { get; set; }
    }
}
