namespace BELLEVO.CRM.ConsentForm
{
    public partial class ManagePreferences
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Panel pnlExistingCPs;
    }
}
