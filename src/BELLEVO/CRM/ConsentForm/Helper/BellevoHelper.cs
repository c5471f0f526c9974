/*
 * Wraps JSON calls to a guest and communication-preference REST service, and maps Dynamics CRM
 * records into the request models those calls send. RetrieveSignInBody reads credentials from a
 * configuration record, and RetrieveToken posts them to obtain a bearer token. Each call that
 * reads, creates or updates guest or preference data then sends that token in its Authorization
 * header. GenerateContactOutput and GenerateCommunictionPreOutput turn contact and preference
 * entities into request objects; on updates, the contact mapping also pulls active connections
 * through RetrieveConnectons and GenerateConnectionsOutput. Every method is static and no state is
 * shared, but the methods handle failure differently: some return empty or null, others rethrow.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using BELLEVO.CRM.ConsentForm.DataContract;
using BELLEVO.CRM.ConsentForm.Enum;
using BELLEVO.CRM.ConsentForm.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BELLEVO.CRM.ConsentForm.Helper
{
    internal static class BellevoHelper
    {
        /// <summary>
        /// The endpoint is built by joining baseAddress, url, Constants.dynamicTenant and tenantId
        /// with no separators added, so any slashes must already be in the configured parts. The
        /// reply is deserialized as a JSON string literal, so the service must return the token as
        /// a quoted JSON string. Bare text makes Newtonsoft throw a JsonReaderException, and that
        /// is not caught here. A WebException yields string.Empty instead of an exception, so
        /// callers must test the token before using it.
        /// </summary>
        public static string RetrieveToken(Configuration configuration, SignIn signInRequest)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(configuration.baseAddress + configuration.url + Constants.dynamicTenant + configuration.tenantId));
                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    request.Method = "POST";
                    string json = JsonConvert.SerializeObject(signInRequest);
                    // The body is the UTF-8 bytes of the serialized SignIn, written in one call,
                    // and the stream is closed before GetResponse so the request body is complete
                    // when the response is awaited.
                    Byte[] byteArray = new UTF8Encoding().GetBytes(json);
                    Stream sendStream = request.GetRequestStream();
                    sendStream.Write(byteArray, 0, byteArray.Length);
                    sendStream.Close();
                    using (var response = request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();
                        // The stream reader reads the whole body into memory before parsing.
                        return JsonConvert.DeserializeObject<string>(new StreamReader(responseStream).ReadToEnd());
                    }
                }
            }
            catch (WebException webException)
            {
                // Closing the error response releases its connection. The error body is never
                // read, so the caller learns only that the token is empty, not why.
                webException.Response?.Close();
                return string.Empty;
            }
        }
        /// <summary>
        /// Create/Update Communication Preference
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="guestComPreConfig"></param>
        /// <param name="token"></param>
        /// <param name="listCP"></param>
        /// <param name="service"></param>
        /// <param name="tracingService"></param>
        /// <returns></returns>
        internal static bool CreateUpdateCommunicationPreference(string emailAddress, Configuration guestComPreConfig, string token, CommunicationPreferenceApi listCP, IOrganizationService service, ITracingService tracingService)
        {
            // Posts a preference list for one email address and reports success as a bool. Status
            // 200 or 201 returns true; any other status that reaches the response returns false. A
            // status GetResponse treats as an error (4xx or 5xx) raises a WebException, which is
            // traced and rethrown. Such failures therefore surface as exceptions, not as false.
            // The service, client and unused parameters do not affect the result.
            try
            {
                using (WebClient client = new WebClient())
                {
                    tracingService.Trace("guestConfig.baseAddress + guestConfig.url:" + guestComPreConfig.baseAddress + guestComPreConfig.url);
                    // The configured url is a composite format string whose {0} receives the email
                    // address. For example, url "/guests/{0}/prefs" with email "x" gives
                    // "/guests/x/prefs". A placeholder such as {1}, or a stray brace, makes
                    // string.Format throw a FormatException.
                    var value = string.Format(guestComPreConfig.url, emailAddress);
                    tracingService.Trace("URL with parameters : " + guestComPreConfig.baseAddress + value);

                    // Both parts are trimmed only here, so whitespace from configuration never
                    // reaches the Uri. The traced URLs around this line are untrimmed and can
                    // differ from the address actually requested.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(guestComPreConfig.baseAddress.Trim() + value.Trim()));
                    tracingService.Trace("guestConfig.baseAddress + guestConfig.url:" + guestComPreConfig.baseAddress + guestComPreConfig.url);
                    tracingService.Trace("URL with parameters : " + guestComPreConfig.baseAddress + value);
                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    tracingService.Trace("Content Type:application/json");
                    // An empty token from RetrieveToken still produces the header value "Bearer ",
                    // and the service decides how to answer it.
                    request.Headers.Add(Constants.Authorization, "Bearer " + token);
                    request.Method = "POST";
                    // NullValueHandling.Ignore drops properties the mapping methods left unset, so
                    // they are absent from the JSON rather than sent as null. Indented only adds
                    // whitespace.
                    string json = JsonConvert.SerializeObject(listCP, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    tracingService.Trace("Create/Update Communication Pre: {0}", json);
                    Byte[] byteArray = new UTF8Encoding().GetBytes(json);
                    Stream sendStream = request.GetRequestStream();
                    sendStream.Write(byteArray, 0, byteArray.Length);
                    sendStream.Close();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();

                        // Both 201 Created and 200 OK count as success, despite the comment naming
                        // only 200.
                        if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK) // Validates HTTP Code 200 OK
                        {
                            return true;
                        }
                        else
                        {
                            JsonConvert.DeserializeObject<Error>(new StreamReader(responseStream).ReadToEnd());
                        }
                        return false;
                    }
                }
            }
            catch (WebException webException)
            {
                tracingService.Trace(webException.Message);
                webException.Response?.Close();

                // The caught exception is rethrown after the trace and close, so callers still
                // receive a WebException.
                throw webException;
            }
        }
        /// <summary>
        /// Reads the preferences stored for an ID with a GET that has no body. The ID fills a fixed
        /// path segment, and only baseAddress is taken from the configuration. A 404 becomes a
        /// plain Exception with a fixed message, so callers can tell an unknown ID from other
        /// failures. Other WebExceptions are rethrown after their response is closed. A non-error
        /// status other than 200 or 201 yields null.
        /// </summary>
        internal static CommunicationPreferenceAPIVO GetCommunicationPreferences(string _mdmId, Configuration guestComPreConfig, string token)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // The path begins with a slash, so a baseAddress ending in '/' produces a
                    // doubled slash in the final Uri. For example, ID "7" gives
                    // "/v3.0/guests/7/readguestcommunicationprefv2".
                    string guestComPref = string.Format("/v3.0/guests/{0}/readguestcommunicationprefv2", _mdmId);
                    
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(guestComPreConfig.baseAddress + guestComPref.Trim()));
                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    request.Headers.Add(Constants.Authorization, "Bearer " + token);
                    request.Method = "GET";
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();

                        if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK) // Validates HTTP Code 200 OK
                        {
                            // The whole body is parsed into CommunicationPreferenceAPIVO; JSON
                            // properties with no matching member are ignored by Newtonsoft's
                            // default settings.
                            return JsonConvert.DeserializeObject<CommunicationPreferenceAPIVO>(new StreamReader(responseStream).ReadToEnd());
                        }
                        else
                        {
                            JsonConvert.DeserializeObject<Error>(new StreamReader(responseStream).ReadToEnd());
                        }
                        return null;
                    }
                }
            }
            catch (WebException webException)
            {
                // Response is null when no HTTP reply arrived, such as on a timeout or a name
                // resolution failure, which is why it is checked for null before StatusCode is
                // read.
                HttpWebResponse httpWebResponse = (HttpWebResponse)webException.Response;
                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    httpWebResponse.Close();
                    // The response is closed before the new exception is thrown, because the throw
                    // leaves this method and nothing else would release it.
                    throw new Exception("Invalid guest profile Id");
                }
                httpWebResponse?.Close();
                throw webException;
            }
        }
        /// <summary>
        /// Copies one preference into a CommunicationPreferencesIO and sends it with PUT to a path
        /// keyed by the email address and the preference's comPrefId. It returns the service's
        /// parsed reply. Every WebException is swallowed and turned into null, so null here means
        /// either a failed request or a non-error status other than 200 or 201. Callers cannot tell
        /// the two apart.
        /// </summary>
        internal static CommunicationPreferenceAPIVO UpdateCommunicationPreferencesBELLEVO(string _mdmId, string emailAddress, CommunicationPreferencesVO updateRequest, Configuration guestComPreConfig, string token)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Only these eight fields are sent. comPrefId travels in the URL rather than
                    // the body, and any other data on updateRequest is dropped.
                    CommunicationPreferencesIO listCP = new CommunicationPreferencesIO
                    {
                        channelName = updateRequest.channelName,
                        channelType = updateRequest.channelType,
                        channelValue = updateRequest.channelValue,
                        contentType = updateRequest.contentType,
                        explicit_opt_in_out = updateRequest.explicit_opt_in_out,
                        implicit_opt_in_out = updateRequest.implicit_opt_in_out,
                        leisureFacility = updateRequest.leisureFacility,
                        language = updateRequest.language
                    };
                    // The values are placed in the path via their ToString. For example, email "x"
                    // and comPrefId 42 give "/v3.0/guests/x/updatecommunicationprefcrm/42".
                    string guestComPref = string.Format("/v3.0/guests/{0}/updatecommunicationprefcrm/{1}", emailAddress, updateRequest.comPrefId);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(guestComPreConfig.baseAddress + guestComPref.Trim()));
                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    request.Headers.Add(Constants.Authorization, "Bearer " + token);
                    request.Method = "PUT";
                    // Fields among the eight that are null are omitted from the body, so the
                    // service sees them as absent, not as cleared.
                    string json = JsonConvert.SerializeObject(listCP, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    Byte[] byteArray = new UTF8Encoding().GetBytes(json);
                    Stream sendStream = request.GetRequestStream();
                    sendStream.Write(byteArray, 0, byteArray.Length);
                    sendStream.Close();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();

                        if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK) // Validates HTTP Code 200 OK
                        {
                            return JsonConvert.DeserializeObject<CommunicationPreferenceAPIVO>(new StreamReader(responseStream).ReadToEnd());
                        }
                        else
                        {
                            JsonConvert.DeserializeObject<Error>(new StreamReader(responseStream).ReadToEnd());
                        }
                        return null;
                    }
                }
            }
            catch (WebException webException)
            {
                webException.Response?.Close();
                // The response was closed above, so returning null here leaves nothing open.
                return null;
            }
        }
        /// <summary>
        /// POSTs the whole createRequest wrapper to the collection path for the email address and
        /// returns the service's parsed reply. GenerateCommunictionPreOutput builds this wrapper
        /// type with exactly one entry in its list. Unlike the update method, this one rethrows
        /// WebExceptions, so a rejected create reaches the caller as an exception. Null comes back
        /// only for a non-error status other than 200 or 201.
        /// </summary>
        internal static CommunicationPreferenceAPIVO CreateCommunicationPreferencesBELLEVO(string _mdmId, string emailAddress, CommunicationPreferenceApi createRequest, Configuration guestComPreConfig, string token)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // For example, email "x" gives "/v3.0/guests/x/communicationprefs", appended
                    // to baseAddress untrimmed.
                    string guestComPref = string.Format("/v3.0/guests/{0}/communicationprefs", emailAddress);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(guestComPreConfig.baseAddress + guestComPref.Trim()));
                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    request.Headers.Add(Constants.Authorization, "Bearer " + token);
                    request.Method = "POST";
                    string json = JsonConvert.SerializeObject(createRequest, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    Byte[] byteArray = new UTF8Encoding().GetBytes(json);
                    Stream sendStream = request.GetRequestStream();
                    sendStream.Write(byteArray, 0, byteArray.Length); //Write JSON byte[] into a Stream
                    sendStream.Close();
                    using (var response = (HttpWebResponse)request.GetResponse()) //Make the Request
                    {
                        Stream responseStream = response.GetResponseStream();


                        if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK) // Validates HTTP Code 200 OK
                        {
                            return JsonConvert.DeserializeObject<CommunicationPreferenceAPIVO>(new StreamReader(responseStream).ReadToEnd());
                        }
                        else
                        {
                            JsonConvert.DeserializeObject<Error>(new StreamReader(responseStream).ReadToEnd());
                        }
                        return null;
                    }
                }
            }
            catch (WebException webException)
            {
                webException.Response?.Close();
                throw webException;
            }
        }
        /// <summary>
        /// GETs the profile data for an ID from a fixed path and parses it into GuestProfile. Every
        /// WebException, including a 404, is rethrown after its response is closed. This differs
        /// from GetCommunicationPreferences, which turns a 404 into its own message.
        /// </summary>
        internal static GuestProfile GetGuestProfile(string _mdmId, Configuration guestComPreConfig, string token)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string guestComPref = string.Format("/v3.0/guests/{0}/readguestprofiledata", _mdmId);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(guestComPreConfig.baseAddress + guestComPref.Trim()));
                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    request.Headers.Add(Constants.Authorization, "Bearer " + token);
                    request.Method = "GET";
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();

                        if (response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.OK) // Validates HTTP Code 200 OK
                        {
                            // A 200 or 201 reply is parsed whole; a non-error status outside those
                            // two returns null below.
                            return JsonConvert.DeserializeObject<GuestProfile>(new StreamReader(responseStream).ReadToEnd());
                        }
                        else
                        {
                            JsonConvert.DeserializeObject<Error>(new StreamReader(responseStream).ReadToEnd());
                        }
                        return null;
                    }
                }
            }
            catch (WebException webException)
            {
                webException.Response?.Close();
                throw webException;
            }
        }

        /// <summary>
        /// Posts one guest to a URL built from the configured template and returns string.Empty on
        /// every path that returns, so the result carries no data. Success is signalled by the
        /// absence of an exception: every WebException is traced and rethrown. The contactId and
        /// service parameters are not read. When no yasId is passed, the default "-1" goes into the
        /// query.
        /// </summary>
        internal static string ModifyguestInCND(Guid contactId, Configuration guestConfig, string token, GuestInput listGuest, IOrganizationService service, ITracingService tracingService, string yasId = "-1")
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // The template is expected to hold empty query parameters that these Replace
                    // calls fill. For example, "?yasId=&sourceName=&sourceId=" with yasId "7"
                    // becomes "?yasId=7&sourceName=CRM&sourceId=18". Replace acts on every
                    // occurrence and inserts before any existing value, so a template already
                    // holding "yasId=5" would become "yasId=75".
                    string query = guestConfig.url.Replace("yasId=", "yasId=" + yasId);
                    tracingService.Trace("URL:" + query);
                    query = query.Replace("sourceName=", "sourceName=CRM");
                    query = query.Replace("sourceId=", "sourceId=18");

                    tracingService.Trace("FINAL URL:" + query);
                    // Unlike the preference calls, baseAddress and query are joined without
                    // trimming, so configured whitespace reaches the Uri.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(guestConfig.baseAddress + query));
                    tracingService.Trace("URL with parameters : " + guestConfig.baseAddress + query);

                    request.Accept = "application/json";
                    request.ContentType = "application/json";
                    tracingService.Trace("Content Type:application/json");

                    request.Headers.Add(Constants.Authorization, "Bearer " + token);
                    request.Method = "POST";

                    // The caller's GuestInput is serialized with nulls omitted, so only attributes
                    // that GenerateContactOutput found on the contact are sent.
                    string json = JsonConvert.SerializeObject(listGuest, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    tracingService.Trace("Update guest request {0}", json);

                    Byte[] byteArray = new UTF8Encoding().GetBytes(json);
                    Stream sendStream = request.GetRequestStream();
                    sendStream.Write(byteArray, 0, byteArray.Length);
                    sendStream.Close();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        Stream responseStream = response.GetResponseStream();
                        // The status is traced before the check, so every response that arrives
                        // leaves its code in the trace log.
                        tracingService.Trace("Response {0}",response.StatusCode);

                        // The body is read only for statuses other than 200 and 201; a successful
                        // body is never read.
                        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created)
                        {
                            JsonConvert.DeserializeObject<Error>(new StreamReader(responseStream).ReadToEnd());
                        }
                        return string.Empty;
                    }
                }
            }
            catch (WebException webException)
            {
                tracingService.Trace(webException.Message);
                webException.Response?.Close();
                throw webException;
            }
        }

        /// <summary>
        /// Finds the active yc_applicationconfiguration record whose yc_name equals keyName and
        /// builds the sign-in body from its yc_tenantid and yc_privatekey columns. At least one
        /// match is needed; with none, resultCollection[0] throws. With several matches the first
        /// one returned is used, and since the query sets no ordering, which one that is is not
        /// fixed.
        /// </summary>
        public static SignIn RetrieveSignInBody(string keyName, IOrganizationService crmService)
        {
            QueryExpression Query = new QueryExpression("yc_applicationconfiguration");
            // NoLock asks the database to read without taking shared locks, so the read does not
            // wait on concurrent writers.
            Query.NoLock = true;
            FilterExpression filter = new FilterExpression();
            filter.Conditions.Add(new ConditionExpression("yc_name", ConditionOperator.Equal, keyName));
            // A statecode of 0 is the active state of standard Dynamics records, so deactivated
            // configuration rows are skipped.
            filter.Conditions.Add(new ConditionExpression("statecode", ConditionOperator.Equal, 0));
            // ColumnSet(true) fetches every column, though only the two below are read.
            Query.ColumnSet = new ColumnSet(true);
            Query.Criteria = filter;
            EntityCollection resultCollection = crmService.RetrieveMultiple(Query);
            SignIn signInRequest = new SignIn
            {
                clientId = resultCollection[0].GetAttributeValue<string>("yc_tenantid"),
                clientSecret = resultCollection[0].GetAttributeValue<string>("yc_privatekey")
            };
            return signInRequest;
        }

        /// <summary>
        /// Maps a contact entity to a single GuestInput and returns it in a list that always holds
        /// exactly one element. Each attribute is copied only when the entity contains it, so
        /// missing attributes stay null and are omitted when ModifyguestInCND serializes the
        /// object. Lookups contribute only their display Name, and option sets contribute their
        /// formatted label text. The formtype value decides whether connections are fetched.
        /// </summary>
        internal static List<GuestInput> GenerateContactOutput(IOrganizationService crmService, Entity entity, string formtype)
        {
            var guestList = new List<GuestInput>();
            var guestinput = new GuestInput();
            if (entity.Contains(Constants.Address))
            {
                guestinput.address = entity.GetAttributeValue<string>(Constants.Address);
            }
            if (entity.Contains(Constants.AlternatePhone))
            {
                guestinput.alternatePhone = entity.GetAttributeValue<string>(Constants.AlternatePhone);
            }
            if (entity.Contains(Constants.Anniversary))
            {
                // Dates are written as yyyy-MM-dd, dropping the time of day. The calendar day is
                // whatever the stored DateTime holds, with no conversion to local time.
                guestinput.anniversary = entity.GetAttributeValue<DateTime>(Constants.Anniversary).ToString("yyyy-MM-dd");
            }
            if (entity.Contains(Constants.Avatar))
            {
                guestinput.avatar = entity.GetAttributeValue<string>(Constants.Avatar);
            }
            if (entity.Contains(Constants.PostOfficeBox))
            {
                guestinput.box = entity.GetAttributeValue<string>(Constants.PostOfficeBox);
            }
            if (entity.Contains(Constants.BusinessContact))
            {
                // BooleanConversion sends "Y" only for a true boolean and "N" for everything else.
                guestinput.businessContact = BooleanConversion(entity[Constants.BusinessContact]);
            }
            if (entity.Contains(Constants.BusinessEmail))
            {
                guestinput.businessEmail = entity.GetAttributeValue<string>(Constants.BusinessEmail);
                // The business email also seeds email. It survives only when the Email attribute
                // is absent, because the Email check below runs later and overwrites it, so the
                // order of these two blocks matters.
                guestinput.email = entity.GetAttributeValue<string>(Constants.BusinessEmail);
            }
            if (entity.Contains(Constants.BusinessPhone))
            {
                guestinput.businessPhone = entity.GetAttributeValue<string>(Constants.BusinessPhone);
            }
            if (entity.Contains(Constants.City))
            {
                guestinput.city = entity.GetAttributeValue<EntityReference>(Constants.City).Name;
            }
            // SecondaryCountry is used only when the Country key is missing entirely from the
            // entity.
            if (entity.Contains(Constants.Country))
            {
                guestinput.country = entity.GetAttributeValue<EntityReference>(Constants.Country).Name;
            }
            else if (entity.Contains(Constants.SecondaryCountry))
            {
                guestinput.country = entity.GetAttributeValue<EntityReference>(Constants.SecondaryCountry).Name;
            }
            if (entity.Contains(Constants.dob))
            {
                guestinput.dob = entity.GetAttributeValue<DateTime>(Constants.dob).ToString("yyyy-MM-dd");
            }
            if (entity.Contains(Constants.Email))
            {
                guestinput.email = entity.GetAttributeValue<string>(Constants.Email);
            }
            if (entity.Contains(Constants.FacebookApp))
            {
                guestinput.facebookApp = BooleanConversion(entity[Constants.FacebookApp]);
            }
            if (entity.Contains(Constants.FacebookId))
            {
                guestinput.facebookId = entity.GetAttributeValue<string>(Constants.FacebookId);
            }
            if (entity.Contains(Constants.FacebookUrl))
            {
                guestinput.facebookUrl = entity.GetAttributeValue<string>(Constants.FacebookUrl);
            }
            // The match is exact and case-sensitive. Any other formtype, including "update",
            // leaves familiesIO unset, so no connection data is sent.
            if (formtype == "Update")
            {
                var listConnection = RetrieveConnectons(crmService, entity.Id);
                if (listConnection != null)
                {
                    // Connections with at least one role name are kept. familiesIO is assigned
                    // only when one or more remain, so an empty list is never sent.
                    var filteredList = listConnection.FindAll(x =>
                    !string.IsNullOrEmpty(x.roleFrom) || !string.IsNullOrEmpty(x.roleTo));
                    if (filteredList.Count > 0)
                        guestinput.familiesIO = filteredList;                
                }
            }
            if (entity.Contains(Constants.FirstName))
            {
                guestinput.firstName = entity.GetAttributeValue<string>(Constants.FirstName);
            }
            if (entity.Contains(Constants.FullName))
            {
                guestinput.fullName = entity.GetAttributeValue<string>(Constants.FullName);
            }
            if (entity.Contains(Constants.GDPRComplianceRequired))
            {
                // FormattedValues holds the display label of an option set rather than its numeric
                // value. The indexer throws a KeyNotFoundException if the label was not retrieved
                // along with the attribute.
                guestinput.gdprComplianceRequired = entity.FormattedValues[Constants.GDPRComplianceRequired];
            }
            if (entity.Contains(Constants.Gender))
            {
                guestinput.gender = entity.FormattedValues[Constants.Gender];
            }
            if (entity.Contains(Constants.GooglePlus))
            {
                guestinput.googleId = entity.GetAttributeValue<string>(Constants.GooglePlus);
            }
            if (entity.Contains(Constants.IncomeGroup))
            {
                guestinput.incomeGroup = entity.GetAttributeValue<string>(Constants.IncomeGroup);
            }
            if (entity.Contains(Constants.IsoCode))
            {
                // The attribute's value is never read. When the key is present, an empty string is
                // assigned, and because it is not null, NullValueHandling.Ignore keeps it, so the
                // JSON carries isoCode as "".
                guestinput.isoCode = "";
            }
            if (entity.Contains(Constants.LastName))
            {
                guestinput.lastName = entity.GetAttributeValue<string>(Constants.LastName);
            }
            if (entity.Contains(Constants.LeadContact))
            {
                guestinput.leadContact = BooleanConversion(entity[Constants.LeadContact]);
            }
            if (entity.Contains(Constants.LeadSource))
            {
                guestinput.leadSource = entity.FormattedValues[Constants.LeadSource];
            }
            if (entity.Contains(Constants.LinkedIn))
            {
                guestinput.linkedIn = entity.GetAttributeValue<string>(Constants.LinkedIn);
            }
            if (entity.Contains(Constants.MaritalStatus))
            {
                guestinput.maritalStatus = entity.FormattedValues[Constants.MaritalStatus];
            }
            if (entity.Contains(Constants.MarketingContact))
            {
                guestinput.marketingContact = BooleanConversion(entity[Constants.MarketingContact]);
            }
            if (entity.Contains(Constants.MiddleName))
            {
                guestinput.middleName = entity.GetAttributeValue<string>(Constants.MiddleName);
            }
            if (entity.Contains(Constants.MobilePhone))
            {
                guestinput.mobileNum = entity.GetAttributeValue<string>(Constants.MobilePhone);
            }
            if (entity.Contains(Constants.Nationality))
            {
                guestinput.nationality = entity.GetAttributeValue<EntityReference>(Constants.Nationality).Name;
            }
            if (entity.Contains(Constants.NickName))
            {
                guestinput.nickName = entity.GetAttributeValue<string>(Constants.NickName);
            }
            if (entity.Contains(Constants.Notes))
            {
                guestinput.notes = entity.GetAttributeValue<string>(Constants.Notes);
            }
            if (entity.Contains(Constants.Occupation))
            {
                guestinput.occupation = entity.GetAttributeValue<string>(Constants.Occupation);
            }
            if (entity.Contains(Constants.AccountId))
            {
                // The account lookup's display Name is sent as the organization text, not its ID.
                guestinput.organization = entity.GetAttributeValue<EntityReference>(Constants.AccountId).Name;
            }
            if (entity.Contains(Constants.Owner))
            {
                guestinput.owner = entity.GetAttributeValue<EntityReference>(Constants.Owner).Name;
            }
            if (entity.Contains(Constants.PreferredContactMethod))
            {
                guestinput.preferredMethodofContact = entity.GetAttributeValue<string>(Constants.PreferredContactMethod);
            }
            if (entity.Contains(Constants.PreferredLanguage))
            {
                // The label of the preferred language option is sent, so a change to the label
                // text changes what the service receives.
                guestinput.preferred_language = entity.FormattedValues[Constants.PreferredLanguage];
            }
            if (entity.Contains(Constants.QualifiedLead))
            {
                guestinput.qualifiedLead = entity.GetAttributeValue<string>(Constants.QualifiedLead);
            }
            if (entity.Contains(Constants.StateorProvince))
            {
                guestinput.state = entity.GetAttributeValue<string>(Constants.StateorProvince);
            }
            if (entity.Contains(Constants.Street1))
            {
                guestinput.street1 = entity.GetAttributeValue<string>(Constants.Street1);
            }
            if (entity.Contains(Constants.Street2))
            {
                guestinput.street2 = entity.GetAttributeValue<string>(Constants.Street2);
            }
            if (entity.Contains(Constants.Street3))
            {
                guestinput.street3 = entity.GetAttributeValue<string>(Constants.Street3);
            }
            if (entity.Contains(Constants.Title))
            {
                guestinput.title = entity.GetAttributeValue<string>(Constants.Title);
            }
            if (entity.Contains(Constants.Twitter))
            {
                guestinput.twitter = entity.GetAttributeValue<string>(Constants.Twitter);
            }
            if (entity.Contains(Constants.yasId))
            {
                guestinput.yasId = entity.GetAttributeValue<string>(Constants.yasId);
            }
            if (entity.Contains(Constants.Zip))
            {
                guestinput.zip = entity.GetAttributeValue<string>(Constants.Zip);
            }
            // A new single-element list is built on every call, so callers can modify it freely.
            guestList.Add(guestinput);
            return guestList;
        }
        /// <summary>
        /// Builds the preference wrapper with one CommunicationPreferencesIO taken from a
        /// preference entity, and takes the language label from a separate contact entity. As with
        /// the contact mapping, only attributes present on the entity are set, and unset fields are
        /// dropped on serialization. The crmService and formtype parameters are not read.
        /// </summary>
        internal static CommunicationPreferenceApi GenerateCommunictionPreOutput(IOrganizationService crmService, Entity entity, Entity Contact, string formtype)
        {
            var communicationPreferenceApis = new CommunicationPreferenceApi
            {
                communicationPreferencesIO = new List<CommunicationPreferencesIO>()
            };
            var communicationPreferencesIO = new CommunicationPreferencesIO();
            if (entity.Contains(Constants.ChannelName))
            {
                communicationPreferencesIO.channelName = entity.GetAttributeValue<string>(Constants.ChannelName);
            }
            if (entity.Contains(Constants.ChannelType))
            {
                // Channel type and content type are sent as option-set labels from
                // FormattedValues, which must be populated for those attributes.
                communicationPreferencesIO.channelType = entity.FormattedValues[Constants.ChannelType];
            }
            if (entity.Contains(Constants.ChannelValue))
            {
                communicationPreferencesIO.channelValue = entity.GetAttributeValue<string>(Constants.ChannelValue);
            }
            if (entity.Contains(Constants.CPContentType))
            {
                communicationPreferencesIO.contentType = entity.FormattedValues[Constants.CPContentType];
            }
            if (entity.Contains(Constants.ExplicitOptinOptoutDoubleOptIn))
            {
                // The opt-in flags become "Y" or "N" through BooleanConversion; any value that is
                // not a true boolean gives "N".
                communicationPreferencesIO.explicit_opt_in_out = BooleanConversion(entity[Constants.ExplicitOptinOptoutDoubleOptIn]);
            }
            if (entity.Contains(Constants.ImplicitOptinOptOut))
            {
                communicationPreferencesIO.implicit_opt_in_out = BooleanConversion(entity[Constants.ImplicitOptinOptOut]);
            }
            if (entity.Contains(Constants.PropertyId))
            {
                // The property lookup's display Name is sent as leisureFacility.
                communicationPreferencesIO.leisureFacility = entity.GetAttributeValue<EntityReference>(Constants.PropertyId).Name;
            }
            // Language comes from the Contact argument, not the preference entity. The caller must
            // pass a contact retrieved with the preferred language column so that its formatted
            // label exists.
            if (Contact.Contains(Constants.PreferredLanguage))
            {
                communicationPreferencesIO.language = Contact.FormattedValues[Constants.PreferredLanguage];
            }
            communicationPreferenceApis.communicationPreferencesIO.Add(communicationPreferencesIO);
            return communicationPreferenceApis;
        }
        /// <summary>
        /// Returns "Y" only when val unboxes to true. False returns "N" through the final return. A
        /// null or non-boolean value makes the cast throw, and the catch turns that into "N". For
        /// example, true gives "Y", false gives "N", and an OptionSetValue gives "N".
        /// </summary>
        public static string BooleanConversion(object val)
        {
            try
            {
                if ((bool)val)
                {
                    return "Y";
                }
            }
            catch (Exception ex)
            {
                return "N";
            }
            return "N";

        }
        /// <summary>
        /// Queries connection records whose from-contact equals contactid and whose status column
        /// matches the text of Enum.Status.Active, then maps them through
        /// GenerateConnectionsOutput. Since ToString on an enum member yields its name, the
        /// condition value is the string "Active", not a number.
        /// </summary>
        internal static List<FamiliesIO> RetrieveConnectons(IOrganizationService crmService, Guid contactid)
        {
            QueryExpression Query = new QueryExpression(Constants.EntityConnection);
            Query.NoLock = true;
            FilterExpression filter = new FilterExpression();
            // A new QueryExpression starts with an empty ColumnSet, so each column is added
            // explicitly. A column left out would be absent from the results, and its Contains
            // check in GenerateConnectionsOutput would be false.
            Query.ColumnSet.AddColumn(Constants.ConnectionEndDate);
            Query.ColumnSet.AddColumn(Constants.ConnectionStartDate);
            Query.ColumnSet.AddColumn(Constants.ConnectionName);
            Query.ColumnSet.AddColumn(Constants.Description);
            Query.ColumnSet.AddColumn(Constants.RoleFrom);
            Query.ColumnSet.AddColumn(Constants.RoleTo);
            Query.ColumnSet.AddColumn(Constants.StrengthOfRelationship);
            Query.ColumnSet.AddColumn(Constants.RelationshipId);
            Query.ColumnSet.AddColumn(Constants.FromContactId);
            Query.ColumnSet.AddColumn(Constants.ToContactId);
            Query.ColumnSet.AddColumn(Constants.FromContactMDMId);
            Query.ColumnSet.AddColumn(Constants.ToContactMDMId); 
            // Only connections where this contact is the from side are returned; those where it is
            // the to side are not.
            filter.Conditions.Add(new ConditionExpression(Constants.FromContactId, ConditionOperator.Equal, contactid));
            filter.Conditions.Add(new ConditionExpression(Constants.Status, ConditionOperator.Equal, Enum.Status.Active.ToString()));
            Query.Criteria = filter;
            var resultCollection = crmService.RetrieveMultiple(Query);
            return GenerateConnectionsOutput(resultCollection);            
        }
        /// <summary>
        /// Produces one FamiliesIO per record, in the order the query returned them. An empty
        /// collection gives an empty list rather than null, so callers can filter the result
        /// directly.
        /// </summary>
        public static List<FamiliesIO> GenerateConnectionsOutput(EntityCollection recordList)
        {
            var connectionNames = new List<FamiliesIO>();
            foreach (var resultItem in recordList.Entities)
            {
                var familyIO = new FamiliesIO();

                if (resultItem.Contains(Constants.ConnectionEndDate))
                {
                    // The value is converted with its runtime ToString. If the end date is a
                    // DateTime, it follows the current culture's format, unlike the yyyy-MM-dd
                    // used for contact dates.
                    familyIO.connectionEndDate = resultItem[Constants.ConnectionEndDate].ToString();
                }
                if (resultItem.Contains(Constants.ConnectionName))
                {
                    familyIO.connectionName = resultItem[Constants.ConnectionName].ToString();
                }
                if (resultItem.Contains(Constants.Description))
                {
                    familyIO.description = resultItem[Constants.Description].ToString();
                }
                if (resultItem.Contains(Constants.RoleFrom))
                {
                    // The role lookups supply display names. GenerateContactOutput keeps a
                    // connection only when at least one of these role names is non-empty.
                    familyIO.roleFrom = ((EntityReference)resultItem[Constants.RoleFrom]).Name;
                }
                if (resultItem.Contains(Constants.RoleTo))
                {
                    familyIO.roleTo = ((EntityReference)resultItem[Constants.RoleTo]).Name;
                }
                if (resultItem.Contains(Constants.StrengthOfRelationship))
                {
                    // Strength of relationship is stored as the text of whatever value the
                    // attribute holds, via ToString.
                    familyIO.strengthOfRelationship = resultItem[Constants.StrengthOfRelationship].ToString();
                }
                connectionNames.Add(familyIO);
            }
            return connectionNames;
        }
    }
}
