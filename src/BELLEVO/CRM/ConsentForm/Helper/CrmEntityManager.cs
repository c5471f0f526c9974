/*
 * Reads and writes consent-form data in Dynamics CRM through an IOrganizationService: contacts,
 * communication preferences, unsubscribe records, properties, nationalities, stores, option-set
 * labels, campaigns, cities, countries and purchase receipts. Each instance gets its service once,
 * from OrgnizationService.GetCrmService, and every query method uses that field except
 * GetContactById, which fetches its own. Most read methods build a QueryExpression, copy the
 * returned attributes into model objects with defaults for missing values, log any exception and
 * return null. Preference changes flow from API values to models, through a DataTable of ticked
 * boxes, and back out as API payloads. Receipts are checked for duplicates and then created
 * together with an image note.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using BELLEVO.CRM.ConsentForm.DataContract;
using BELLEVO.CRM.ConsentForm.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;

namespace BELLEVO.CRM.ConsentForm.Helper
{
    /// <summary>
    /// Holds no state of its own besides the service connection, so each method can be called on
    /// its own and in any order; the preference methods only depend on each other through the lists
    /// and DataTable the caller passes between them.
    /// </summary>
    public class CrmEntityManager
    {
        //log4net object
        private static readonly log4net.ILog m_EventLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Field initializers run before the constructor body, so the connection is obtained as
        /// soon as an instance is created; if GetCrmService fails here, no instance is created at
        /// all.
        /// </summary>
        IOrganizationService service = OrgnizationService.GetCrmService();

        /// <summary>
        /// Empty because all setup happens in the service field initializer above.
        /// </summary>
        public CrmEntityManager()
        {
        }

        #region Communication Preferences Managements.

        /// <summary>
        /// Loads every preference record linked to a contact and maps each one to a
        /// CommunicationPreference, turning the lookup, option set and two boolean columns into
        /// plain values.
        /// </summary>
        internal List<CommunicationPreference> GetCommunicationPreferencesByContactId(string contactId)
        {
            // Stays null when the contact has no preference records or when anything fails, so
            // callers must handle null rather than an empty list.
            List<CommunicationPreference> commPreferences = null;
            try
            {
                // The only condition is the regarding contact, so records are returned whatever
                // their state, in no defined order.
                QueryExpression queryCommPref = new QueryExpression()
                {
                    EntityName = "flpm_communicationpreferences",
                    ColumnSet = new ColumnSet("flpm_communicationpreferencesid", "flpm_propertyid", "yc_channeltype", "yc_implicitoptinoptout", "yc_explicitoptinoptoutdoubleoptin"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                // new Guid throws for a null or malformed contactId; that happens
                                // inside the try, so the error is logged and the method returns
                                // null.
                                AttributeName = "flpm_regardingcontactid",
                                Operator = ConditionOperator.Equal,
                                Values = { new Guid(contactId) }
                            }
                        }
                    }
                };
                var entCommPrefCollection = service.RetrieveMultiple(queryCommPref);
                // The list is created only once at least one record exists, which is what keeps
                // the empty case null.
                if (entCommPrefCollection != null && entCommPrefCollection.Entities.Count > 0)
                {
                    commPreferences = new List<CommunicationPreference>();
                    foreach (var entCommPref in entCommPrefCollection.Entities)
                    {
                        // Missing columns fall back to defaults: PropertyId becomes Guid.Empty,
                        // PropertyName an empty string, ChannelType 0 and both flags false. A
                        // record with no property therefore maps to Guid.Empty, which matches no
                        // property id.
                        CommunicationPreference aCommPref = new CommunicationPreference()
                        {
                            PropertyId = entCommPref.Attributes.Contains("flpm_propertyid") ? ((EntityReference)entCommPref.Attributes["flpm_propertyid"]).Id : new Guid(),
                            PropertyName = entCommPref.Attributes.Contains("flpm_propertyid") ? ((EntityReference)entCommPref.Attributes["flpm_propertyid"]).Name : string.Empty,
                            ChannelType = (entCommPref.Attributes.Contains("yc_channeltype") ? ((OptionSetValue)entCommPref.Attributes["yc_channeltype"]).Value : 0),

                            ImplicitOptInOptOut = entCommPref.Attributes.Contains("yc_implicitoptinoptout") ? (bool)entCommPref.Attributes["yc_implicitoptinoptout"] : false,
                            ExplicitOptInOptOutDoubleOptIn = entCommPref.Attributes.Contains("yc_explicitoptinoptoutdoubleoptin") ? (bool)entCommPref.Attributes["yc_explicitoptinoptoutdoubleoptin"] : false
                        };

                        commPreferences.Add(aCommPref);
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception is thrown partway through the loop, the records mapped so far
                // are still returned.
                m_EventLogger.Error(ex.ToString());
            }
            return commPreferences;
        }

        /// <summary>
        /// Converts preferences received from the API into models, resolving each leisure facility
        /// name to a property record and each channel label to its option-set value using the lists
        /// the caller supplies.
        /// </summary>
        internal List<CommunicationPreference> GetCommunicationPreferencesObject(CommunicationPreferenceAPIVO preferences, List<Property> propertiesList, List<KeyValuePair<string, int?>> commChannelList)
        {
            List<CommunicationPreference> commPreferences = null;
            try
            {
                // Returns null for a null request, a null list or an empty list, so callers see
                // null rather than an empty result.
                if (preferences != null && preferences.communicationPreferencesVO != null && preferences.communicationPreferencesVO.Count > 0)
                {
                    commPreferences = new List<CommunicationPreference>();
                    foreach (var item in preferences.communicationPreferencesVO)
                    {
                        // The object is built before the property check, but it is only added when
                        // a property matches.
                        CommunicationPreference aCommPref = new CommunicationPreference();

                        //Get the equivalent Property
                        var prop = propertiesList.Where(i => i.PropertyName.RecordName == item.leisureFacility).FirstOrDefault();

                        //Texual comparision
                        var channelByKey = commChannelList
                                            .Where(i => i.Key == item.channelType)
                                            .Select(p => new { p.Key, p.Value })
                                            .FirstOrDefault();

                        //Communication Preference Id.
                        aCommPref.CommunicationPreferenceId = item.comPrefId;

                        // An entry whose leisureFacility matches no property name is dropped
                        // entirely; the name comparison is exact and case-sensitive, and only the
                        // first match is used if names repeat.
                        if (prop != null)
                        {
                            aCommPref.PropertyId = prop.PropertyName.RecordId;
                            aCommPref.PropertyName = prop.PropertyName.RecordName;

                            // The channel label is turned into its option value; for example, if
                            // the list holds the pair ("A", 2) and the API sends channelType "A",
                            // ChannelType becomes 2, while an unknown label gives 0.
                            aCommPref.ChannelType = (channelByKey != null) ? channelByKey.Value.Value : 0;
                            // The raw label is kept as well, so it can be sent back even when no
                            // option value was found.
                            aCommPref.ChannelTypeName = item.channelType;
                            // Only the exact string "Y" counts as true; "y", "N", null or anything
                            // else gives false.
                            aCommPref.ImplicitOptInOptOut = item.implicit_opt_in_out == "Y";
                            aCommPref.ExplicitOptInOptOutDoubleOptIn = item.explicit_opt_in_out == "Y";

                            // Null text fields become empty strings, so later code that copies
                            // them back into API payloads never sees null from this path.
                            aCommPref.ChannelName = item.channelName != null ? item.channelName : "";
                            aCommPref.ChannelValue = item.channelValue != null ? item.channelValue : "";
                            aCommPref.ContentType = item.contentType != null ? item.contentType : "";
                            aCommPref.Language = item.language != null ? item.language : "";

                            commPreferences.Add(aCommPref);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());
            }
            return commPreferences;
        }


        internal ExecuteMultipleResponse UpdateCommunicationPreferences(DataTable dtSelections, List<CommunicationPreference> commPrefListOriginal, Contact contact)
        {

            ExecuteMultipleRequest rxBatch = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            ExecuteMultipleResponse rxBatchResponse = null;

            if (rxBatch.Requests.Count() > 0)
            {
                //Execute the batch on CRM
                rxBatchResponse = (ExecuteMultipleResponse)service.Execute(rxBatch);
            }
            return rxBatchResponse;
        }
        
        /// <summary>
        /// Compares stored preferences with the boxes ticked on the form and builds an API payload
        /// holding only the preferences whose explicit opt-in changed.
        /// </summary>
        internal CommunicationPreferenceAPIVO UpdateCommunicationPreferences(DataTable dtSelections, List<CommunicationPreference> commPrefListOriginal, List<Property> propertiesList, string language, List<KeyValuePair<string, int?>> commChannelList)
        {

            // Reset for every preference inside the loop, so a stored preference with no matching
            // row counts as not selected.
            bool IsSelected = false;
            // The returned object always has a list, possibly empty, and is never null.
            CommunicationPreferenceAPIVO aCommPrefList = new CommunicationPreferenceAPIVO();
            
            aCommPrefList.communicationPreferencesVO = new List<CommunicationPreferencesVO>();

            //Check what needs to be updated.
            foreach (var commPref in commPrefListOriginal)
            {
                // Builds a DataTable filter; for a preference with ChannelType 3 the text is
                // "PropertyId = '<guid>' AND ChannelType = 3", so the PropertyId column is
                // compared as text and ChannelType as a number. Only the first matching row is
                // used.
                var rowFound = dtSelections.Select("PropertyId = '" + commPref.PropertyId + "' AND ChannelType = " + commPref.ChannelType).FirstOrDefault();

                IsSelected = false;
                if (rowFound != null)
                {
                    // The SelectedYesNo cell must hold a boolean; DBNull or any other type makes
                    // the cast throw, and this method has no catch, so the exception reaches the
                    // caller.
                    IsSelected = (bool)rowFound["SelectedYesNo"];

                    // Removing the matched row changes the caller's table: once the loop ends,
                    // only the selections that match no stored preference remain in it. Any later
                    // duplicate rows for the same pair also stay, because only the first match is
                    // removed.
                    dtSelections.Rows.Remove(rowFound);

                }

                // Worked case: stored explicit = true and the box is unticked or absent, so
                // IsSelected = false and an entry with explicit "N" is sent. Stored false and still
                // unticked sends nothing.
                if (commPref.ExplicitOptInOptOutDoubleOptIn != IsSelected)
                {
                    // The entry is only added to the payload when its property is found below.
                    CommunicationPreferencesVO aCommPref = new CommunicationPreferencesVO();
                    // The property is found by its display name rather than by id, so renaming a
                    // property in CRM breaks the match and the change is silently skipped.
                    var prop = propertiesList.Where(i => i.PropertyName.RecordName == commPref.PropertyName).FirstOrDefault();

                    //Textual Comparisions
                    var channelByKey = commChannelList
                                        .Where(i => i.Value == commPref.ChannelType)
                                        .Select(p => new { p.Key, p.Value })
                                        .FirstOrDefault();

                    // When no property matches, nothing is sent for this preference, even though
                    // its row has already been removed from the table.
                    if (prop != null)
                    {
                        // The stored preference id is sent as text so the receiver can tell which
                        // existing record is changing.
                        aCommPref.comPrefId = commPref.CommunicationPreferenceId.ToString();
                        aCommPref.leisureFacility = prop.PropertyName.RecordName;
                        // The label comes from the option list when the stored option value
                        // appears there; otherwise the label captured earlier from the API is
                        // used.
                        aCommPref.channelType = (channelByKey != null) ? channelByKey.Key : commPref.ChannelTypeName;
                        // The implicit flag is passed through unchanged; only the explicit flag
                        // reflects the new form selection.
                        aCommPref.implicit_opt_in_out = (commPref.ImplicitOptInOptOut) ? "Y" : "N";
                        aCommPref.explicit_opt_in_out = (IsSelected) ? "Y" : "N";
                        aCommPref.channelName = commPref.ChannelName;
                        aCommPref.channelValue = commPref.ChannelValue;
                        aCommPref.contentType = commPref.ContentType;
                        // The language passed in replaces whatever language the stored preference
                        // had.
                        aCommPref.language = language;


                        aCommPrefList.communicationPreferencesVO.Add(aCommPref);
                    }
                }




            }

            return aCommPrefList;
        }

        /// <summary>
        /// Turns the form selections that match no stored preference into new-preference entries
        /// for the API, one per row whose property id is known.
        /// </summary>
        internal  CommunicationPreferenceApi CreateCommunicationPreferences(DataTable notAlreadyExisting, List<CommunicationPreference> commPrefListOriginal, Contact contact, List<Property> propertiesList, string language, List<KeyValuePair<string, int?>> commChannelList)
        {
            // Always returned with a list, possibly empty, never null.
            CommunicationPreferenceApi aCommPrefApi = new CommunicationPreferenceApi();

            aCommPrefApi.communicationPreferencesIO = new List<CommunicationPreferencesIO>();
            
            // Every row is turned into an entry, unticked ones included, which are sent with both
            // flags "N".
            foreach (DataRow dr in notAlreadyExisting.Rows)
            {
                CommunicationPreferencesIO aCommPrefIO = new CommunicationPreferencesIO();
                // The PropertyId cell is converted to text and parsed as a Guid; a malformed value
                // throws and is not caught here. Properties are matched by record id here, not by
                // name.
                var prop = propertiesList.Where(i => i.PropertyName.RecordId == (new Guid(Convert.ToString(dr["PropertyId"])))).FirstOrDefault();

                //Texual Comparision
                var channelByKey = commChannelList
                                    .Where(i => i.Value == (int)dr["ChannelType"])
                                    .Select(p => new { p.Key, p.Value })
                                    .FirstOrDefault();

                // Rows whose property id is not in propertiesList are skipped without notice.
                if (prop != null)
                {
                    aCommPrefIO.leisureFacility = prop.PropertyName.RecordName;
                    // When the option value has no label in the list, channelType is sent as null.
                    aCommPrefIO.channelType = (channelByKey != null) ? channelByKey.Key : null;
                    // Both the implicit and the explicit flag take the same value from the one
                    // SelectedYesNo cell.
                    aCommPrefIO.implicit_opt_in_out = ((bool)dr["SelectedYesNo"]) ? "Y" : "N";
                    aCommPrefIO.explicit_opt_in_out = ((bool)dr["SelectedYesNo"]) ? "Y" : "N";
                    // The channel name and content type are fixed strings for every new entry;
                    // only the property, channel, selection and language vary.
                    aCommPrefIO.channelName = "Manage Subscription";
                    aCommPrefIO.contentType = "Marketing Offers";
                    aCommPrefIO.language = language;
                    aCommPrefApi.communicationPreferencesIO.Add(aCommPrefIO);
                }

            }


            return aCommPrefApi;
        }

        /// <summary>
        /// Creates one flpm_communicationpreferences record per remaining selection row directly in
        /// CRM and sends all of them in a single ExecuteMultiple batch.
        /// </summary>
        internal ExecuteMultipleResponse CreateCommunicationPreferences(DataTable notAlreadyExisting, List<CommunicationPreference> commPrefListOriginal, Contact contact)
        {
            // ContinueOnError false makes CRM stop at the first failing create, and
            // ReturnResponses true returns a response for each request it processed, so callers
            // can read the new ids.
            ExecuteMultipleRequest rxBatch = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            // Every row becomes a record, including unticked ones, which are stored with the
            // explicit flag false.
            foreach (DataRow dr in notAlreadyExisting.Rows)
            {
                Entity e = new Entity("flpm_communicationpreferences");
                // The PropertyId cell is parsed the same way as in the API version; the
                // ChannelType cell must hold a boxed int for the cast two lines below to succeed.
                e.Attributes["flpm_propertyid"] = new EntityReference("dot_property", new Guid(Convert.ToString(dr["PropertyId"])));
                e.Attributes["yc_explicitoptinoptoutdoubleoptin"] = (bool)dr["SelectedYesNo"];
                e.Attributes["yc_channeltype"] = new OptionSetValue((int)dr["ChannelType"]);
                // Links the new preference to the contact whose RecordId is passed in; the contact
                // object must carry a real CRM id.
                e.Attributes["flpm_regardingcontactid"] = new EntityReference("contact", contact.RecordId);

                CreateRequest request = new CreateRequest();
                request.Target = e;

                // Add the request to the collection.
                rxBatch.Requests.Add(request);
            }

            ExecuteMultipleResponse rxBatchResponse = null;

            // With no rows, CRM is not called and the method returns null, so a null result means
            // nothing was created rather than a failure.
            if (rxBatch.Requests.Count() > 0)
            {
                //Execute the batch on CRM
                rxBatchResponse = (ExecuteMultipleResponse)service.Execute(rxBatch);
            }
            return rxBatchResponse;
        }


        #endregion

        #region Unsubscribe on CRM

        /// <summary>
        /// Returns the id of an unsubscribe record for the contact, reusing an existing one when
        /// present and creating one otherwise. Calling it twice for the same contact therefore
        /// finds the same record the second time.
        /// </summary>
        internal Guid SaveUnSubscribeForContact(Contact contact)
        {
            Guid recordId;
            // Filters on statecode "Active", and the contact condition is added just below; only
            // the id column is needed.
            QueryExpression qeUnSubscribes = new QueryExpression()
            {
                EntityName = "cdi_unsubscribe",
                ColumnSet = new ColumnSet("cdi_unsubscribeid"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions = { new ConditionExpression("statecode", ConditionOperator.Equal, "Active") }
                },
                Distinct = true
            };
            //Related customer contact criteria           
            qeUnSubscribes.Criteria.Conditions.Add(new ConditionExpression("cdi_contactid", ConditionOperator.Equal, contact.RecordId));

            var colUnsubscribes = service.RetrieveMultiple(qeUnSubscribes);
            if (colUnsubscribes != null && colUnsubscribes.Entities.Count > 0)
            {
                // When several records match, the first one returned is used and the rest are
                // ignored.
                recordId = colUnsubscribes.Entities[0].Id;
            }
            else
            {
                // The new record gets the contact's first email address, or an empty string when
                // that address is null or empty.
                string emailAddress = string.IsNullOrEmpty(contact.BusinessEmailAddress) ? string.Empty : contact.BusinessEmailAddress;

                var entity = new Entity("cdi_unsubscribe");
                entity["cdi_email"] = emailAddress;
                entity["cdi_contactid"] = new EntityReference("contact", contact.RecordId);
                // Create returns the new record's id. This path has no try/catch, so service
                // errors reach the caller.
                recordId = service.Create(entity);
            }

            return recordId;
        }
        
        #endregion

        #region Web Config Settings

        /// <summary>
        /// Builds the connection settings from appSettings entries whose keys are held in
        /// Constants; ConfigurationManager returns null for a key that is missing, and key is
        /// always an empty string.
        /// </summary>
        internal Configuration RetrieveAllConfiguration(string condition)
        {
            return new Configuration()
            {
                baseAddress = ConfigurationManager.AppSettings[Constants.baseUrl],
                url = ConfigurationManager.AppSettings[Constants.SignInUrl],
                key = String.Empty,
                tenantId = ConfigurationManager.AppSettings[Constants.TenantKey]
            };
        }

        /// <summary>
        /// Reads the client id and client secret from appSettings into a sign-in body; the returned
        /// object holds a credential, so it should not be logged.
        /// </summary>
        internal SignIn RetrieveSignInBody(string keyName)
        {
            return new SignIn()
            {
                clientId = ConfigurationManager.AppSettings[Constants.SignInId],
                clientSecret = ConfigurationManager.AppSettings[Constants.SignInKey],
            };

        }
        #endregion

        #region Contact Entity
        /// <summary>
        /// Loads one contact by its record id and maps names, email addresses, language, bulk-email
        /// flag, week entries, points balance and city into a Contact, or returns null when nothing
        /// is found or anything fails.
        /// </summary>
        internal Contact GetContactById(string contactId)
        {
            Contact aContact = null;
            try
            {
                // The OR filter wraps a single condition, so it behaves as a plain equality on
                // contactid. No statecode condition is applied, so inactive contacts are returned
                // too.
                QueryExpression queryContactCaseInsensitive = new QueryExpression()
                {
                    EntityName = "contact",
                    ColumnSet = new ColumnSet("salutation", "firstname", "lastname", "yc_customermdmid", "yc_currentweekentries", "emailaddress1", "emailaddress2", "yc_currentbalancepoints", "dot_preferredlanguage", "donotbulkemail", "dot_secondaryaddresscity"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Filters =
                        {
                            new FilterExpression
                            {
                                FilterOperator = LogicalOperator.Or,
                                Conditions =
                                {
                                    new ConditionExpression
                                        {
                                            AttributeName = "contactid",
                                            Operator = ConditionOperator.Equal,
                                            Values = { new Guid(contactId) }
                                        }
                                }
                            }

                        }
                    }
                };
                // This local variable hides the class field, so this method always asks
                // OrgnizationService for a new service.
                var service = OrgnizationService.GetCrmService();
                EntityCollection entityCollection;
                if (service != null)
                {
                    entityCollection = service.RetrieveMultiple(queryContactCaseInsensitive);
                }
                else
                {
                    // This is thrown inside the try, so it is logged by the catch below and the
                    // caller just receives null.
                    throw new Exception("OrganizationService NOT instantiated.");
                }

                if (entityCollection != null && entityCollection.Entities.Count > 0)
                {
                    // The id is unique, so at most one record comes back and FirstOrDefault picks
                    // it.
                    var entContact = entityCollection.Entities.FirstOrDefault();
                    aContact = new Contact();

                    // Attributes that are absent leave the matching Contact properties at their
                    // defaults.
                    aContact.RecordId = entContact.Id;
                    if (entContact.Attributes.Contains("salutation"))
                    {
                        aContact.Salutaion = entContact.Attributes["salutation"].ToString();
                    }

                    if (entContact.Attributes.Contains("firstname"))
                    {
                        aContact.FirstName = entContact.Attributes["firstname"].ToString();
                    }

                    if (entContact.Attributes.Contains("lastname"))
                    {
                        aContact.LastName = entContact.Attributes["lastname"].ToString();
                    }

                    if (entContact.Attributes.Contains("emailaddress1"))
                    {
                        aContact.BusinessEmailAddress = entContact.Attributes["emailaddress1"].ToString();
                    }

                    if (entContact.Attributes.Contains("emailaddress2"))
                    {
                        aContact.PersonalEmailAddress = entContact.Attributes["emailaddress2"].ToString();
                    }

                    if (entContact.Attributes.Contains("dot_preferredlanguage"))
                    {
                        aContact.preferredLanguage = ((OptionSetValue)entContact.Attributes["dot_preferredlanguage"]).Value;
                    }

                    if (entContact.Attributes.Contains("donotbulkemail"))
                    {
                        aContact.DoNotSendBulkEmail = (bool)entContact.Attributes["donotbulkemail"];
                    }

                    // Week entries and points get explicit zero defaults when absent or null,
                    // unlike the other fields, so callers always see a number for them.
                    if (entContact.Attributes.Contains("yc_currentweekentries") && entContact["yc_currentweekentries"] != null)
                    {

                        aContact.CurrentWeekEntries = (int)entContact["yc_currentweekentries"];
                    }
                    else
                    {
                        aContact.CurrentWeekEntries = 0;
                    }

                    if (entContact.Attributes.Contains("yc_currentbalancepoints") && entContact["yc_currentbalancepoints"] != null)
                    {

                        aContact.CurrentBalancePoints = (decimal)entContact["yc_currentbalancepoints"];
                    }
                    else
                    {
                        aContact.CurrentBalancePoints = 0.0M;
                    }

                    // City is taken from the lookup's display name, not its id.
                    if (entContact.Attributes.Contains("dot_secondaryaddresscity") && entContact.Attributes["dot_secondaryaddresscity"] != null)
                    {
                        aContact.City = ((EntityReference)entContact.Attributes["dot_secondaryaddresscity"]).Name;
                    }

                }

            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());

            }

            return aContact;
        }

        /// <summary>
        /// Returns a default contact without querying CRM: a newly generated RecordId, empty
        /// strings, language 0, DoNotSendBulkEmail true and zero week entries and points.
        /// </summary>
        internal Contact GetContactByMDMId(string mdmId)
        {
            Contact aContact = new Contact();
            aContact.RecordId = Guid.NewGuid();
            aContact.Salutaion = string.Empty;
            aContact.FirstName = string.Empty;
            aContact.LastName = string.Empty;
            aContact.BusinessEmailAddress = string.Empty;
            aContact.PersonalEmailAddress = string.Empty;
            aContact.preferredLanguage = 0;
            aContact.DoNotSendBulkEmail = true;
            aContact.CurrentWeekEntries = 0;
            aContact.CurrentBalancePoints = 0.00M;

            return aContact;
        }

        /// <summary>
        /// Finds all contacts with statecode "Active" whose mobile number ends with the given
        /// digits and maps each one to a Contact; it returns an empty list, never null, when none
        /// match or anything fails.
        /// </summary>
        internal List<Contact> GetContactsByMobileNo(string mobileNo)
        {
            //Instantiate the ConsentForm Contact Model
            List<Contact> contactList = new List<Contact>();
            try
            {
                // The column set covers the fields needed to show a match, including nationality,
                // city and the two campaign flags.
                QueryExpression queryContactCaseInsensitive = new QueryExpression()
                {
                    EntityName = "contact",
                    ColumnSet = new ColumnSet("firstname",
                                              "lastname", 
                                              "emailaddress1", 
                                              "emailaddress2", 
                                              "mobilephone", 
                                              "birthdate",
                                              "gendercode",
                                              "dot_nationalityid",
                                              "dot_secondaryaddresscity",
                                              "yc_registeredforyastreasure",
                                              "donotbulkemail",
                                              "yc_visitedfortreasureonyas2018"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Filters =
                        {
                            new FilterExpression
                            {
                                // Both inner conditions must hold: the contact is active and the
                                // mobile number ends with the trimmed input.
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {   new ConditionExpression
                                    {
                                        // EndsWith lets numbers stored with a country prefix match
                                        // a local number; for example, an input of "1234567"
                                        // matches a stored "+001234567". A short input can match
                                        // several contacts, and all of them are returned.
                                        AttributeName = "statecode",
                                        Operator = ConditionOperator.Equal,
                                        Values = { "Active" }
                                    },
                                    new ConditionExpression
                                    {
                                        AttributeName = "mobilephone",
                                        Operator = ConditionOperator.EndsWith,
                                        Values = { mobileNo.Trim() }
                                    },

                                }
                            }

                        }
                    }
                };

                //Execute and fetch all contacts.
                var contacts = service.RetrieveMultiple(queryContactCaseInsensitive);

                // Each returned contact is mapped separately, so the list can hold more than one
                // entry for the same number.
                if (contacts != null && contacts.Entities.Count > 0)
                {
                    foreach (var entContact in contacts.Entities)
                    {
                        // Fields missing from a record keep the Contact defaults; only the
                        // attributes present are copied.
                        Contact aContact = new Contact();

                        //Get Customer Identifier.
                        aContact.RecordId = entContact.Id;
                        
                        if (entContact.Attributes.Contains("firstname"))
                        {
                            aContact.FirstName = entContact.Attributes["firstname"].ToString();
                        }

                        if (entContact.Attributes.Contains("lastname"))
                        {
                            aContact.LastName = entContact.Attributes["lastname"].ToString();
                        }

                        if (entContact.Attributes.Contains("donotbulkemail"))
                        {
                            aContact.DoNotSendBulkEmail = (bool)entContact.Attributes["donotbulkemail"];
                        }

                        if (entContact.Attributes.Contains("birthdate"))
                        {
                            // The birth date is copied as it comes back from CRM, with no
                            // conversion of time zone.
                            aContact.BirthDate = (DateTime)entContact.Attributes["birthdate"];
                        }

                        if (entContact.Attributes.Contains("gendercode"))
                        {
                            aContact.Gender = ((OptionSetValue)entContact.Attributes["gendercode"]).Value;
                        }

                        if (entContact.Attributes.Contains("emailaddress1"))
                        {
                            aContact.BusinessEmailAddress = entContact.Attributes["emailaddress1"].ToString();
                        }

                        if (entContact.Attributes.Contains("emailaddress2"))
                        {
                            aContact.PersonalEmailAddress = entContact.Attributes["emailaddress2"].ToString();
                        }

                        if (entContact.Attributes.Contains("mobilephone"))
                        {
                            aContact.MobileNumber = entContact.Attributes["mobilephone"].ToString();
                        }

                        if (entContact.Attributes.Contains("dot_secondaryaddresscity") && entContact.Attributes["dot_secondaryaddresscity"] != null)
                        {
                            aContact.City = ((EntityReference)entContact.Attributes["dot_secondaryaddresscity"]).Name;
                        }

                        // Nationality becomes a RecordLookup with both the lookup's id and its
                        // display name.
                        if (entContact.Attributes.Contains("dot_nationalityid"))
                        {
                            aContact.Nationality = new RecordLookup();
                            aContact.Nationality.RecordId = ((EntityReference)entContact.Attributes["dot_nationalityid"]).Id;
                            aContact.Nationality.RecordName = ((EntityReference)entContact.Attributes["dot_nationalityid"]).Name;
                        }

                        if (entContact.Attributes.Contains("yc_visitedfortreasureonyas2018"))
                        {
                            aContact.VisitedForTreasureOnYas2018 = (bool)entContact.Attributes["yc_visitedfortreasureonyas2018"];
                        }

                        if (entContact.Attributes.Contains("yc_registeredforyastreasure"))
                        {
                            aContact.RegisteredForYasTreasure = (bool)entContact.Attributes["yc_registeredforyastreasure"];
                        }
                        // Contacts are added in the order CRM returns them; no sort order is
                        // requested.
                        contactList.Add(aContact);
                    }
                }

            }
            catch (Exception ex)
            {
                // A null mobileNo fails at Trim inside the try, so the caller receives an empty
                // list rather than an exception.
                m_EventLogger.Error(ex.ToString());
            }

            return contactList;
        }


        /// <summary>
        /// Finds an active contact whose first or second email address equals the trimmed input and
        /// maps it to a Contact, or returns null when none is found or anything fails.
        /// </summary>
        internal Contact GetContactByEmail(string email)
        {
            Contact aContact = null;
            try
            {
                QueryExpression queryContactCaseInsensitive = new QueryExpression()
                {
                    EntityName = "contact",
                    ColumnSet = new ColumnSet("salutation",
                                              "firstname",
                                              "lastname",
                                              "emailaddress1",
                                              "emailaddress2",
                                              "mobilephone",
                                              "birthdate",
                                              "gendercode",
                                              "yc_registeredforyastreasure",
                                              "dot_nationalityid",
                                              "dot_secondaryaddresscity",
                                              "dot_primaryaddresscountry",
                                              "yc_customermdmid",
                                              "dot_preferredlanguage",
                                              "donotbulkemail",
                                              "yc_visitedfortreasureonyas2018"),
                    
                };

                // The criteria end up as statecode "Active" AND (emailaddress1 = email OR
                // emailaddress2 = email).
                FilterExpression filterActiveOnly = new FilterExpression(LogicalOperator.And)
                {
                    Conditions = { new ConditionExpression("statecode", ConditionOperator.Equal, "Active") }
                };

                FilterExpression filterEmailCondition = new FilterExpression(LogicalOperator.Or);
                // A null email throws at Trim inside the try, so the method logs it and returns
                // null.
                filterEmailCondition.Conditions.Add(new ConditionExpression("emailaddress1", ConditionOperator.Equal, email.Trim()));
                filterEmailCondition.Conditions.Add(new ConditionExpression("emailaddress2", ConditionOperator.Equal, email.Trim()));

                filterActiveOnly.AddFilter(filterEmailCondition);
                //Add to query
                queryContactCaseInsensitive.Criteria = filterActiveOnly;

                //Execute and fetch all contacts.
                var contacts = service.RetrieveMultiple(queryContactCaseInsensitive);

                // No sort order is set, so when several contacts share the address, which one is
                // returned is not defined.
                if (contacts != null && contacts.Entities.Count > 0)
                {

                    //Get the one record that is active, we don't need to check if there are multiple contacts.

                    var entContact = contacts.Entities.FirstOrDefault();

                    //INstantiate contact model
                    aContact = new Contact();

                    //Get Customer Identifier.
                    aContact.RecordId = entContact.Id;

                    // Unlike the mobile lookup, this mapping also fills salutation, preferred
                    // language and country.
                    if (entContact.Attributes.Contains("salutation"))
                    {
                        aContact.Salutaion = entContact.Attributes["salutation"].ToString();
                    }

                    if (entContact.Attributes.Contains("firstname"))
                    {
                        aContact.FirstName = entContact.Attributes["firstname"].ToString();
                    }

                    if (entContact.Attributes.Contains("lastname"))
                    {
                        aContact.LastName = entContact.Attributes["lastname"].ToString();
                    }

                    if (entContact.Attributes.Contains("dot_preferredlanguage"))
                    {
                        aContact.preferredLanguage = ((OptionSetValue)entContact.Attributes["dot_preferredlanguage"]).Value;
                    }

                    if (entContact.Attributes.Contains("donotbulkemail"))
                    {
                        aContact.DoNotSendBulkEmail = (bool)entContact.Attributes["donotbulkemail"];
                    }

                    if (entContact.Attributes.Contains("birthdate"))
                    {
                        aContact.BirthDate = (DateTime)entContact.Attributes["birthdate"];
                    }

                    if (entContact.Attributes.Contains("gendercode"))
                    {
                       aContact.Gender = ((OptionSetValue)entContact.Attributes["gendercode"]).Value;
                    }

                    if (entContact.Attributes.Contains("emailaddress1"))
                    {
                        aContact.BusinessEmailAddress = entContact.Attributes["emailaddress1"].ToString();
                    }

                    if (entContact.Attributes.Contains("emailaddress2"))
                    {
                        aContact.PersonalEmailAddress = entContact.Attributes["emailaddress2"].ToString();
                    }

                    if (entContact.Attributes.Contains("mobilephone"))
                    {
                        aContact.MobileNumber = entContact.Attributes["mobilephone"].ToString();
                    }

                    if (entContact.Attributes.Contains("dot_secondaryaddresscity") && entContact.Attributes["dot_secondaryaddresscity"] != null)
                    {
                        aContact.City = ((EntityReference)entContact.Attributes["dot_secondaryaddresscity"]).Name;
                    }

                    if (entContact.Attributes.Contains("dot_nationalityid"))
                    {
                        aContact.Nationality = new RecordLookup();
                        aContact.Nationality.RecordId = ((EntityReference)entContact.Attributes["dot_nationalityid"]).Id;
                        aContact.Nationality.RecordName = ((EntityReference)entContact.Attributes["dot_nationalityid"]).Name;
                    }

                    // Country is mapped only by this method, from the primary address country
                    // lookup.
                    if (entContact.Attributes.Contains("dot_primaryaddresscountry"))
                    {
                        aContact.Country = new RecordLookup();
                        aContact.Country.RecordId = ((EntityReference)entContact.Attributes["dot_primaryaddresscountry"]).Id;
                        aContact.Country.RecordName = ((EntityReference)entContact.Attributes["dot_primaryaddresscountry"]).Name;
                    }

                    if (entContact.Attributes.Contains("yc_visitedfortreasureonyas2018"))
                    {
                        aContact.VisitedForTreasureOnYas2018 = (bool)entContact.Attributes["yc_visitedfortreasureonyas2018"];
                    }

                    if (entContact.Attributes.Contains("yc_registeredforyastreasure"))
                    {
                        aContact.RegisteredForYasTreasure = (bool)entContact.Attributes["yc_registeredforyastreasure"];
                    }
                }

            }
            catch (Exception ex)
            {
                // On failure, null is returned even if the contact was found, because aContact is
                // only returned through the final line.
                m_EventLogger.Error(ex.ToString());

            }

            return aContact;
        }


        #endregion

        #region Property Entity

        /// <summary>
        /// Loads all active properties sorted by name into Property models; the preference methods
        /// look properties up in this list by name or by record id.
        /// </summary>
        internal List<Property> GetPropertyList()
        {
            //Instantiate the ConsentForm Property List
            List<Property> propertyList = null;
            try
            {
                // Sorting by dot_name means that when names repeat, name-based lookups elsewhere
                // pick the one CRM sorts first.
                QueryExpression querProperty = new QueryExpression()
                {
                    EntityName = "dot_property",
                    ColumnSet = new ColumnSet("flpm_ivrparkid","flpm_ispark","yc_isleisurefacility" ,"dot_propertyid", "dot_name","dot_abbreviation"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {   new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { "Active" }
                            },
                            
                        }
                    }
                };

                //Sort properties in ascending order of name
                querProperty.Orders.Add(new OrderExpression("dot_name", OrderType.Ascending));

                //Execute and fetch all properties.
                var properties = service.RetrieveMultiple(querProperty);

                // Returns null, not an empty list, when no active property exists or the query
                // fails.
                if (properties != null && properties.Entities.Count > 0)
                {
                    propertyList = new List<Property>();
                    foreach (var propertyEntity in properties.Entities)
                    {
                        Property aProperty = new Property();

                        // Every property gets a RecordLookup with its id, so PropertyName is never
                        // null for items in the list.
                        aProperty.PropertyName = new RecordLookup();
                        aProperty.PropertyName.RecordId = propertyEntity.Id;

                        // A missing name becomes an empty string; such a property can still be
                        // matched by id but not by a real name.
                        if (propertyEntity.Attributes.Contains("dot_name"))
                        {
                            aProperty.PropertyName.RecordName = propertyEntity.Attributes["dot_name"].ToString();
                        }
                        else
                        {
                            aProperty.PropertyName.RecordName = "";
                        }

                        if (propertyEntity.Attributes.Contains("flpm_ivrparkid"))
                        {
                            aProperty.PropertyIvrCode = propertyEntity.Attributes["flpm_ivrparkid"].ToString();
                        }
                        else
                        {
                            aProperty.PropertyIvrCode = "";
                        }

                        if (propertyEntity.Attributes.Contains("flpm_ispark"))
                        {
                            // GetAttributeValue gives false when the stored value is null,
                            // matching the default used in the else branch.
                            bool value = propertyEntity.GetAttributeValue<bool>("flpm_ispark");
                            aProperty.IsPark = value;
                        }
                        else
                        {
                            aProperty.IsPark = false;
                        }

                        if (propertyEntity.Attributes.Contains("yc_isleisurefacility"))
                        {
                            bool value =  propertyEntity.GetAttributeValue<bool>("yc_isleisurefacility");
                            aProperty.IsLeisureFacility = value;
                        }
                        else
                        {
                            aProperty.IsLeisureFacility = false;
                        }

                        if (propertyEntity.Attributes.Contains("dot_abbreviation"))
                        {
                            aProperty.Abbreviation = propertyEntity.Attributes["dot_abbreviation"].ToString();
                        }
                        else
                        {
                            aProperty.Abbreviation = "";
                        }

                        // Properties are appended in the sorted order returned by the query.
                        propertyList.Add(aProperty);
                    }
                }

            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());

            }

            return propertyList;
        }
        #endregion

        #region Nationality Entity

        /// <summary>
        /// Loads all active nationalities sorted by name into Nationality models, each holding the
        /// record id and display name.
        /// </summary>
        internal List<Nationality> GetNationalityList()
        {
            //Instantiate the ConsentForm Nationality List
            List<Nationality> nationalityList = null;
            try
            {
                QueryExpression queryNatList = new QueryExpression()
                {
                    EntityName = "dot_nationality",
                    ColumnSet = new ColumnSet("dot_nationalityid", "dot_nationality"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {   new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { "Active" }
                            },

                        }
                    }
                };

                //Sort nationalities in ascending order of name
                queryNatList.Orders.Add(new OrderExpression("dot_nationality", OrderType.Ascending));

                //Execute and fetch all nationalities.
                var nationalityRecords = service.RetrieveMultiple(queryNatList);

                // Returns null when no active nationality exists or the query fails, so callers
                // filling a dropdown must handle null.
                if (nationalityRecords != null && nationalityRecords.Entities.Count > 0)
                {
                    nationalityList = new List<Nationality>();
                    foreach (var natEntity in nationalityRecords.Entities)
                    {
                        Nationality aNationality = new Nationality();

                        aNationality.NationalityRecord = new RecordLookup();
                        aNationality.NationalityRecord.RecordId = natEntity.Id;

                        // A missing name becomes an empty string so the item can still be shown.
                        if (natEntity.Attributes.Contains("dot_nationality"))
                        {
                            aNationality.NationalityRecord.RecordName = natEntity.Attributes["dot_nationality"].ToString();
                        }
                        else
                        {
                            aNationality.NationalityRecord.RecordName = "";
                        }
                        nationalityList.Add(aNationality);
                    }
                }

            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());

            }

            return nationalityList;
        }
        #endregion

        #region Store Entity

        /// <summary>
        /// Loads all active stores sorted by name, each with a display name that includes its
        /// location.
        /// </summary>
        internal List<Store> GetStoreList()
        {
            //Instantiate the ConsentForm Store List
            List<Store> storeList = null;
            try
            {
                QueryExpression queryStoreList = new QueryExpression()
                {
                    EntityName = "yc_store",
                    ColumnSet = new ColumnSet("yc_storeid", "yc_name", "yc_location"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {   new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { "Active" }
                            },

                        }
                    }

                };

                //Sort stores in ascending order of name
                queryStoreList.Orders.Add(new OrderExpression("yc_name", OrderType.Ascending));

                //Execute and fetch all stores.
                var stores = service.RetrieveMultiple(queryStoreList);

                if (stores != null && stores.Entities.Count > 0)
                {
                    storeList = new List<Store>();
                    foreach (var storeEntity in stores.Entities)
                    {
                        Store aStore = new Store();

                        aStore.StoreRecord = new RecordLookup();
                        aStore.StoreRecord.RecordId = storeEntity.Id;

                        // The display name is "name (location)"; for example, a store named
                        // "Kiosk" at a location named "North" shows as "Kiosk (North)".
                        if (storeEntity.Attributes.Contains("yc_name"))
                        {
                            if (storeEntity.Attributes.Contains("yc_location") && storeEntity.Attributes["yc_location"] != null)
                            {
                                aStore.StoreRecord.RecordName = storeEntity.Attributes["yc_name"].ToString() +
                                                            " (" + ((EntityReference)storeEntity.Attributes["yc_location"]).Name + ")";
                            }
                            else
                            {
                                // Without a location, the text " ( <Unknown Location> )" is
                                // appended instead, so the store still appears in the list.
                                aStore.StoreRecord.RecordName = storeEntity.Attributes["yc_name"].ToString() + " ( <Unknown Location> )";
                            }
                        }
                        else
                        {
                            // A store without a name gets an empty display name even if it has a
                            // location.
                            aStore.StoreRecord.RecordName = "";
                        }

                        storeList.Add(aStore);
                    }
                }

            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());

            }

            return storeList;
        }
        #endregion

        #region OptionSets

        /// <summary>
        /// Reads the labels and values of an option-set attribute from CRM metadata and returns
        /// them as label/value pairs; the preference methods use such a list to turn labels into
        /// option values and back.
        /// </summary>
        internal List<KeyValuePair<string, int?>> GetOptionSetItemsList(string entityLogicalName, string optionsetFieldLogicalName)
        {
            List<KeyValuePair<string, int?>> lstPairs = null;
            try
            {
                RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();
                retrieveAttributeRequest.EntityLogicalName = entityLogicalName;
                retrieveAttributeRequest.LogicalName = optionsetFieldLogicalName;
                // RetrieveAsIfPublished true makes CRM return the attribute as currently
                // customised, including changes that are not yet published.
                retrieveAttributeRequest.RetrieveAsIfPublished = true;

                RetrieveAttributeResponse retrieveAttributeResponse =
                    (RetrieveAttributeResponse)service.Execute(retrieveAttributeRequest);
                // The cast works for any option-set style attribute; for any other attribute type
                // it throws, and the method logs and returns null.
                Microsoft.Xrm.Sdk.Metadata.EnumAttributeMetadata retrievedPicklistAttributeMetadata =
                    (Microsoft.Xrm.Sdk.Metadata.EnumAttributeMetadata)
                    retrieveAttributeResponse.AttributeMetadata; //Returns PicklistAttributeMetadata.

                // Each label comes from UserLocalizedLabel, the label in the calling user's
                // language, so the text keys depend on that user's language setting.
                lstPairs = retrievedPicklistAttributeMetadata.OptionSet.Options.Select(o => new KeyValuePair<string, int?>(o.Label.UserLocalizedLabel.Label, o.Value)).ToList();

                // For the preferred-language field only the options with value 0 or 1 are kept;
                // every other field returns all its options.
                if (optionsetFieldLogicalName == "dot_preferredlanguage")
                {
                    lstPairs = lstPairs.Where(c => c.Value == 0 || c.Value == 1).ToList();
                }

            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());
            }
            // Null is returned when the metadata call or the mapping fails.
            return lstPairs;
        }

        #endregion

        #region Campaign Entity

        /// <summary>
        /// Finds an active campaign with exactly the given name and returns its id and name, or
        /// null when none exists or the query fails.
        /// </summary>
        internal Campaign GetCampaignByName(string campaignName)
        {
            Campaign campaign = null;
            try
            {
                QueryExpression queryCampaign = new QueryExpression()
                {
                    EntityName = "campaign",
                    ColumnSet = new ColumnSet("campaignid", "name"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {   new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { "Active" }
                            },
                            new ConditionExpression
                            {
                                AttributeName = "name",
                                Operator = ConditionOperator.Equal,
                                Values = { campaignName }
                            },

                        }
                    }
                };

                var entities = service.RetrieveMultiple(queryCampaign);

                // When several active campaigns share the name, the first one returned is used.
                if (entities != null && entities.Entities.Count > 0)
                {
                    var entity = entities.Entities.FirstOrDefault();
                    campaign = new Campaign();

                    campaign.CampaignRecord = new RecordLookup();
                    campaign.CampaignRecord.RecordId = entity.Id;

                    // The name is copied only when present; the id is always set.
                    if (entity.Attributes.Contains("name"))
                    {
                        campaign.CampaignRecord.RecordName = entity.Attributes["name"].ToString();
                    }

                }
            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());
            }

            return campaign;
        }

        /// <summary>
        /// Finds an active city record with exactly the given name and returns its id and name, or
        /// null when none is found or the query fails.
        /// </summary>
        internal RecordLookup GetCityByName(string cityName)
        {
            RecordLookup city = null;
            try
            {
                QueryExpression queryCity = new QueryExpression()
                {
                    EntityName = "dot_city",
                    ColumnSet = new ColumnSet("dot_cityid", "dot_name"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {   new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { "Active" }
                            },
                            new ConditionExpression
                            {
                                AttributeName = "dot_name",
                                Operator = ConditionOperator.Equal,
                                Values = { cityName }
                            },

                        }
                    }
                };

                var entities = service.RetrieveMultiple(queryCity);

                if (entities != null && entities.Entities.Count > 0)
                {
                    var entity = entities.Entities.FirstOrDefault();
                    city = new RecordLookup();

                    city.RecordId = entity.Id;
                    // The name is read without a Contains check, unlike most mapping code here.
                    city.RecordName = entity.Attributes["dot_name"].ToString();
                }
            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());
            }

            return city;
        }

        /// <summary>
        /// Finds an active country record with exactly the given name and returns its id and name,
        /// or null when none is found or the query fails.
        /// </summary>
        internal RecordLookup GetCountryByName(string countryName)
        {
            RecordLookup country = null;
            try
            {
                QueryExpression queryCountry = new QueryExpression()
                {
                    EntityName = "dot_country",
                    ColumnSet = new ColumnSet("dot_countryid", "dot_name"),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {   new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { "Active" }
                            },
                            new ConditionExpression
                            {
                                AttributeName = "dot_name",
                                Operator = ConditionOperator.Equal,
                                Values = { countryName }
                            },

                        }
                    }
                };

                var entities = service.RetrieveMultiple(queryCountry);

                if (entities != null && entities.Entities.Count > 0)
                {
                    var entity = entities.Entities.FirstOrDefault();
                    country = new RecordLookup();

                    country.RecordId = entity.Id;
                    // As with cities, the name is read directly from the attributes without a
                    // Contains check.
                    country.RecordName = entity.Attributes["dot_name"].ToString();
                }
            }
            catch (Exception ex)
            {
                m_EventLogger.Error(ex.ToString());
            }

            return country;
        }
        #endregion

        #region PurchaseReceipt
        //||(store location||date of purchase || customer || Amount

        internal bool isDuplicateReceipt(Guid storeId, DateTime purchaseDate, Guid customerId, decimal amount, string personalEmail, string receiptReference)
        {
            // Two queries are tried in order: the first matches by customer, the second by receipt
            // reference. A hit in either makes the result true, and the second runs only when the
            // first finds nothing. There is no try/catch, so query errors reach the caller.
            bool isDuplicate = false; //Assume a non duplicate.

            // Active receipt at the same store, for the same customer, with exactly the same
            // purchase date; the amount and the customer's email are added below.
            QueryExpression  queryPurchaseReceipt = new QueryExpression()
            {

                EntityName = "yc_purchasereceipt",
                ColumnSet = new ColumnSet("yc_purchasereceiptid", "yc_dateofpurchase", "yc_totalamount"),
                Criteria = new FilterExpression(LogicalOperator.And)
                {
                    Conditions = { 
                    new ConditionExpression("statecode", ConditionOperator.Equal, "Active"),
                    new ConditionExpression("yc_store", ConditionOperator.Equal, storeId),
                    new ConditionExpression("yc_customer", ConditionOperator.Equal, customerId),
                    new ConditionExpression("yc_dateofpurchase", ConditionOperator.Equal, purchaseDate),
                    }
                },
                Distinct = true
            };

            // The amount must be exactly equal, so the same receipt entered with a different total
            // is not treated as a duplicate.
            queryPurchaseReceipt.Criteria.Conditions.Add(new ConditionExpression("yc_totalamount", ConditionOperator.Equal, amount));


            // AddLink joins the contact table with an inner join by default, so a receipt only
            // counts when its customer's second email address equals personalEmail.
            var relatedContactLink = queryPurchaseReceipt.AddLink("contact", "yc_customer", "contactid");

            relatedContactLink.LinkCriteria.AddCondition(new ConditionExpression("emailaddress2", ConditionOperator.Equal, personalEmail));
            relatedContactLink.EntityAlias = "RelatedContact";

            var colPurchaseReceipts = service.RetrieveMultiple(queryPurchaseReceipt);
            if (colPurchaseReceipts != null && colPurchaseReceipts.Entities.Count > 0)
            {
                isDuplicate = true;
            }
            else
            {
                //Check for duplicates based on IVR & POS attributes because of WALK-INs
                queryPurchaseReceipt = new QueryExpression()
                {
                    EntityName = "yc_purchasereceipt",
                    ColumnSet = new ColumnSet("yc_purchasereceiptid", "yc_dateofpurchase", "yc_totalamount"),
                    Criteria = new FilterExpression(LogicalOperator.And)
                    {
                        Conditions = {
                        new ConditionExpression("statecode", ConditionOperator.Equal, "Active"),
                        new ConditionExpression("yc_store", ConditionOperator.Equal, storeId),                        
                        new ConditionExpression("yc_name", ConditionOperator.Equal, receiptReference),
                        new ConditionExpression("yc_dateofpurchase", ConditionOperator.Equal, purchaseDate),
                        new ConditionExpression("yc_totalamount", ConditionOperator.Equal, amount),
                        }
                    },
                    Distinct = true
                };
                
                // The second query checks store, receipt reference, date and amount with no
                // customer condition, so the same receipt reference at the same store is caught
                // even under a different customer.
                colPurchaseReceipts = service.RetrieveMultiple(queryPurchaseReceipt);
                if (colPurchaseReceipts != null && colPurchaseReceipts.Entities.Count > 0)
                {
                    isDuplicate = true;
                }
            }

            return isDuplicate;
        }

        /// <summary>
        /// Creates a purchase receipt with its store, campaign and customer lookups, plus the given
        /// note, in one create call, and returns the new receipt id or null.
        /// </summary>
        internal Guid? SavePurchaseReceipt (Entity note, PurchaseReceipt purchaseReceipt)
        {
            Guid? createdReceiptId = null;
            Entity aReceipt = new Entity("yc_purchasereceipt");
            // The receipt name is set only when a receipt number is supplied; otherwise it is left
            // out of the create.
            if (purchaseReceipt.ReceiptNumber != null)
            {
                aReceipt["yc_name"] = purchaseReceipt.ReceiptNumber;
            }
            aReceipt["yc_dateofpurchase"] = purchaseReceipt.DateOfPurchase;
            // The amount is stored as a Money value built from ReceiptAmount converted to decimal.
            aReceipt["yc_totalamount"] = new Money(Convert.ToDecimal(purchaseReceipt.ReceiptAmount));
            // These casts to Guid require every record id to be set; a missing id throws before
            // any request is sent.
            aReceipt["yc_campaign"] = new EntityReference("campaign", (Guid)purchaseReceipt.CampaignRecord.RecordId);
            aReceipt["yc_store"] = new EntityReference("yc_store", (Guid)purchaseReceipt.StoreRecord.RecordId);
            aReceipt["yc_customer"] = new EntityReference("contact", (Guid)purchaseReceipt.CustomerRecord.RecordId);
            // The capture location and points per entry are passed through as given by the caller.
            aReceipt["yc_receiptcapturelocation"] = purchaseReceipt.ReceiptCaptureLocation; //int
            aReceipt["yc_pointsrequiredperentry"] = purchaseReceipt.PointsRequiredPerEntry; //int       

            // Adding the note under the yc_purchasereceipt_Annotations relationship makes CRM
            // create it in the same request and link it to the new receipt, so the receipt and its
            // note are saved together.
            List<Entity> entityCollection = new List<Entity>();
            entityCollection.Add(note);
            aReceipt.RelatedEntities.Add(new Relationship("yc_purchasereceipt_Annotations"), new EntityCollection(entityCollection));

            CreateRequest createRequest = new CreateRequest { Target = aReceipt };
            // Execute throws when CRM rejects the create; this method does not catch it, so the
            // caller sees the error.
            CreateResponse response = (CreateResponse)service.Execute(createRequest);

            if (response != null)
            {
                // An empty id is treated like no id, so the caller gets null in both cases.
                if (response.id != Guid.Empty)
                {
                    createdReceiptId = response.id;
                }
            }

            return createdReceiptId;


        }

       

        /// <summary>
        /// Builds an annotation entity that holds an image but does not save it; it is stored only
        /// when passed as the note to SavePurchaseReceipt.
        /// </summary>
        internal Entity SaveImageAsNoteUnderPurchaseReceipt(string base64String, string imageName)
        {
            
            Entity note = new Entity("annotation");
            // Every note gets the same subject, so the subject cannot tell one receipt image from
            // another.
            note["subject"] = "TreasureOnYas2018";
            // The MIME type and the extension are always PNG, whatever format the encoded image
            // actually has.
            note["mimetype"] = "image/png";
            note["filename"] = imageName + ".png";
            // documentbody takes the file content as a base64 string, so the caller must pass it
            // already encoded.
            note["documentbody"] = base64String;

            return note;
        }


        #endregion

    }
}
