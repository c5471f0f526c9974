namespace BELLEVO.CRM.ConsentForm
{
    public partial class Success
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Image Image1;
    }
}
