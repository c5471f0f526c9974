/*
 * Three string properties, code, text and message, with no logic.
 */
namespace BELLEVO.CRM.ConsentForm.Models
{
    public class Error
    {
        public string code { get; set; }
        public string text { get; set; }
        public string message { get; set; }
    }
}
