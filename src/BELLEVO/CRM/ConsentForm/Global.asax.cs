/*
 * Loads the static DataCache at application start so its getters return data, not null.
 */
using System;
using System.Web;
using System.Web.Routing;

namespace BELLEVO.CRM.ConsentForm
{
    public class Global : System.Web.HttpApplication
    {

        protected void Application_Start(object sender, EventArgs e)
        {
            DataCache.LoadDataCache();

        }

    }
}
