/*
 * Code-behind for the Success page; its Page_Load handler is empty, so loading the page runs no
 * code of its own.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace BELLEVO.CRM.ConsentForm
{
    public partial class Success : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
