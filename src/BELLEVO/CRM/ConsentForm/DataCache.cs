/*
 * Keeps CRM lookup data in static fields that LoadDataCache fills and the getters hand out.
 * LoadDataCache creates one CrmEntityManager and uses it to load two option set lists, the
 * property list and the "BELLEVO_SignIn" configuration. Each getter returns its field's reference
 * as it stands and never reloads it. Until LoadDataCache has run, every getter returns null. The
 * DataObject and Select attributes expose the getters to designer data sources.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Services;
using System.Web.Services;
using BELLEVO.CRM.ConsentForm.DataContract;
using Zensavex.CRM.Internal.Provider.Models;
using System.ComponentModel;

namespace BELLEVO.CRM.ConsentForm
{
    [DataObject]
    public class DataCache
    {
        private static List<KeyValuePair<string, int?>> _CommChannelList = null;
        private static List<KeyValuePair<string, int?>> _LanguagesList = null;
        private static List<Property> _Properties = null;
        private static Helper.Configuration _Configuration = null;

        /// <summary>
        /// Each call replaces the four fields in order, so if a later load throws, the earlier
        /// fields already hold new data.
        /// </summary>
        public static void LoadDataCache()
        {
            Helper.CrmEntityManager crm = new Helper.CrmEntityManager();
            _CommChannelList = crm.GetOptionSetItemsList("flpm_communicationpreferences", "yc_channeltype");
            _LanguagesList = crm.GetOptionSetItemsList("contact", "dot_preferredlanguage");
            _Properties = crm.GetPropertyList();
            _Configuration = crm.RetrieveAllConfiguration("BELLEVO_SignIn");
        }

        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public static List<Property> GetProperties()
        {
            // All callers share this one list, so changing it changes what later callers get.
            return _Properties;
        }

        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public static List<KeyValuePair<string, int?>> GetCommunicationChannels()
        {
            return _CommChannelList;
        }

        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public static List<KeyValuePair<string, int?>> GetLanguages()
        {
            return _LanguagesList;
        }

        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public static Helper.Configuration GetCRMConfiguration()
        {
            return _Configuration;
        }
    }
}
