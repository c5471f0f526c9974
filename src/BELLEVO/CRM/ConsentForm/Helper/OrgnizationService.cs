using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Configuration;

namespace BELLEVO.CRM.ConsentForm.Helper
{
    /// <summary>
    /// The connection to the CRM organization service: its address and access token are
    /// appSettings.
    /// </summary>
    public static class OrgnizationService
    {
        public static IOrganizationService GetCrmService()
        {
            return new OrganizationWebProxyClient(new Uri(ConfigurationManager.AppSettings["CrmOrganizationServiceUrl"]), false)
            {
                HeaderToken = ConfigurationManager.AppSettings["CrmAccessToken"]
            };
        }
    }
}
