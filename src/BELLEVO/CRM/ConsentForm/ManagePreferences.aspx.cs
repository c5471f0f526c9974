/*
 * Builds a consent page that shows a guest's communication preferences per park and channel, and
 * saves the guest's changes when the form is posted back. The first request looks up the guest by
 * the "id" value and fetches a token, the remote preferences, the guest profile and the CRM
 * contact. It then builds a grid of toggle checkboxes in pnlExistingCPs and keeps the contact,
 * profile and preference list in Session. A postback skips the build and calls btnSubmit_Click
 * directly. That method reads the posted checkbox names from Request.Form, sends updates and
 * creations to the remote service, and then abandons the session and redirects.
 */
using BELLEVO.CRM.ConsentForm.Helper;
using BELLEVO.CRM.ConsentForm.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace BELLEVO.CRM.ConsentForm
{
    public partial class ManagePreferences : Page
    {
        /// <summary>
        /// Both the read path and the submit path write their error entries, message plus stack
        /// trace, through this logger.
        /// </summary>
        private Helper.Logger _Logger = new Helper.Logger("CRMLogFileAppender");
        /// <summary>
        /// log4net logger named after the declaring type, found by reflection on the current
        /// method.
        /// </summary>
        private static readonly log4net.ILog m_EventLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The dynamic controls are built only when the request is not a postback, so on submit the
        /// posted values are read from Request.Form rather than from control properties.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Load initial communications preferences from CRM, and if not error, load the page
            if (!Page.IsPostBack)
            {
                // Any exception in this block, including the validation throws below, ends in the
                // catch that logs it and writes a generic message instead of the grid.
                try
                {
                    // Request["id"] searches the query string, form, cookies and server variables
                    // in turn; the value is the key for the remote API calls and the CRM contact
                    // lookup.
                    string mdmId = Request["id"];
                    if (string.IsNullOrEmpty(mdmId))
                    {
                        throw new Exception("GUID not provided");
                    }

                    Helper.CrmEntityManager crmMgr = new Helper.CrmEntityManager();

                    // A null list and an empty list both stop the page with the same message,
                    // since the grid needs at least one channel column.
                    List<KeyValuePair<string, int?>> channelTypes = DataCache.GetCommunicationChannels();
                    if (channelTypes == null)
                    {
                        throw new Exception("Communication Channel Type list is empty");
                    }
                    else if (channelTypes.Count == 0)
                    {
                        throw new Exception("Communication Channel Type list is empty");
                    }

                    List<KeyValuePair<string, int?>> languageOptions = DataCache.GetLanguages();

                    // The sign-in body is built first and exchanged for a token, and both remote
                    // reads below use that same token.
                    var signInModel = crmMgr.RetrieveSignInBody(Models.Constants.TokenUrl);
                    string token = Helper.BellevoHelper.RetrieveToken(DataCache.GetCRMConfiguration(), signInModel);

                    CommunicationPreferenceAPIVO commPrefs = BellevoHelper.GetCommunicationPreferences(mdmId, DataCache.GetCRMConfiguration(), token);
                    DataContract.GuestProfile guestProfile = BellevoHelper.GetGuestProfile(mdmId, DataCache.GetCRMConfiguration(), token);
                    // The contact check comes after the remote calls, so an unknown id still costs
                    // the preference and profile requests before it fails.
                    DataContract.Contact contact = crmMgr.GetContactByMDMId(mdmId);
                    if (contact == null)
                    {
                        throw new Exception("Given Contact-Id does NOT exist");
                    }

                    // Optional comma-separated filter with exact, case-sensitive key matches and
                    // no trimming; for example "Email,SMS" keeps both, but "Email, SMS" keeps only
                    // Email because " SMS" matches no key. When the setting is empty, every cached
                    // channel is kept.
                    string channelTypesAllowed = ConfigurationManager.AppSettings["ChannelTypesAllowed"];
                    if (!string.IsNullOrEmpty(channelTypesAllowed))
                    {
                        string[] channelTypesAllowedArray = channelTypesAllowed.Split(',');
                        channelTypes = channelTypes.Where(item => channelTypesAllowedArray.Any(allowedChTyp => allowedChTyp.Equals(item.Key))).ToList();
                    }

                    List<DataContract.Property> propertiesList = DataCache.GetProperties();

                    if (propertiesList == null)
                    {
                        throw new Exception("No property/park found.");
                    }
                    else if (propertiesList.Count == 0)
                    {
                        throw new Exception("No property/park found.");
                    }

                    // Only leisure facilities become rows; the preference list below is built
                    // against this filtered list.
                    propertiesList = propertiesList.Where(x => x.IsLeisureFacility == true).ToList();

                    // Combines the remote preferences with the filtered properties and channels
                    // into the list that drives the checked state of each toggle.
                    List<DataContract.CommunicationPreference> commPrefList = crmMgr.GetCommunicationPreferencesObject(commPrefs, propertiesList, channelTypes);

                    PopulateTableForDisplay(contact, languageOptions, commPrefList, channelTypes, propertiesList, guestProfile);

                    // Submit reads Contact, GuestProfile and CommunicationPreferences back from
                    // Session; it re-reads channels and properties from DataCache.
                    Session["CommunicationPreferences"]= commPrefList;
                    Session["CommunicationChannels"] = channelTypes;
                    Session["Properties"] = propertiesList; 
                    Session["Contact"] = contact;
                    Session["GuestProfile"] = guestProfile;
                }
                catch (Exception ex)
                {
                    _Logger.LogError("Update Comm-Pref Consent form Error on Read: " + ex.Message + ", Stack Trace: " + ex.StackTrace, ex);
                    Response.Write("Oops! The action you tried could not be completed.");
                }
            }
            else // Update Comm Prefs
            {
                try
                {
                    // The submit handler is called straight from Page_Load rather than through an
                    // event. It catches its own errors after its id check, so this catch only logs
                    // a missing id, without writing a message or redirecting.
                    this.btnSubmit_Click();
                }
                catch (Exception ex)
                {
                    _Logger.LogError("Update Comm-Pref Consent form Error on Submit: " + ex.Message + ", Stack Trace: " + ex.StackTrace, ex);
                }
            }
        }

        /// <summary>
        /// Appends everything to pnlExistingCPs in order: a header with the guest name and
        /// language, a heading row per channel, one row per park with an all-toggle and a toggle
        /// per channel, an optional block for parks with no preferences, the buttons, and two
        /// hidden fields. The checkbox IDs it creates are the format btnSubmit_Click parses on
        /// postback.
        /// </summary>
        private void PopulateTableForDisplay(DataContract.Contact contact, List<KeyValuePair<string, int?>> languagesList, List<DataContract.CommunicationPreference> commPrefList, List<KeyValuePair<string, int?>> commChannelList, List<DataContract.Property> propertiesList, DataContract.GuestProfile guestProfile)
        {
            HtmlGenericControl divTag;
            HtmlGenericControl divRow;
            HtmlGenericControl divColumn;
            HtmlGenericControl imgTag;
            HtmlGenericControl divSlider;
            HtmlGenericControl labelSlider;
            HtmlGenericControl headingsRow;
            CheckBox chksDisplay;
            string strImgSource = null;

            HtmlGenericControl divHeader = new HtmlGenericControl("div");

            HtmlInputHidden hdnProperties = new HtmlInputHidden();
            hdnProperties.ID = "hdnProperties";
            if (commPrefList != null)
            {
                // Distinct property ids of existing preferences joined by "|", for example ids 12,
                // 15, 12 give "12|15". Submit splits this value to decide which selected rows go
                // to the create call.
                hdnProperties.Value = string.Join("|", commPrefList.Select(cp => cp.PropertyId.ToString()).Distinct().ToList());
                // The null branch swaps in an empty list so the later Find and Any calls have a
                // list to search.
                commPrefList.Sort((p, q) => p.PropertyName.CompareTo(q.PropertyName));
            }
            else
            {
                commPrefList = new List<DataContract.CommunicationPreference>();
                hdnProperties.Value = string.Empty;
            }
            
            divHeader.Attributes.Add("class", "full-width-row unsubscribe");
            divHeader.Attributes.Add("style", "display: flex; justify-content: space-between;");

            HtmlGenericControl guestTag = new HtmlGenericControl("h4");
            // With no profile the name heading is left empty rather than failing.
            guestTag.InnerText = guestProfile != null ? $"{guestProfile.title} {guestProfile.firstName} {guestProfile.lastName}" : string.Empty;

            divTag = new HtmlGenericControl("div");
            divTag.Controls.Add(guestTag);
            divHeader.Controls.Add(divTag);

            // Language Dropdown
            divTag = new HtmlGenericControl("div");
            guestTag = new HtmlGenericControl("h4");
            guestTag.InnerText = "Your Preferred Language: ";
            divTag.Controls.Add(guestTag);
            HtmlSelect selLanguage = new HtmlSelect();
            selLanguage.ID = "selectLanguage";

            foreach (KeyValuePair<string, int?> lang in languagesList)
            {
                ListItem li;
                // Arabic, Chinese and Russian get a label with their native script added; other
                // languages show the key as it is. The option value is the language's number, and
                // a null value becomes an empty string.
                if (lang.Key.Contains("Arabic"))
                {
                    li = new ListItem("Arabic (عربى)", lang.Value.ToString());
                }
                else if (lang.Key.Contains("Chinese"))
                {
                    li = new ListItem("Chinese (汉字)", lang.Value.ToString());
                }
                else if (lang.Key.Contains("Russian"))
                {
                    li = new ListItem("Russian (русский)", lang.Value.ToString());
                }
                else
                {
                    li = new ListItem(lang.Key, lang.Value.ToString());
                }
                // An option is marked selected only when its key exactly equals the profile's
                // preferred_language; otherwise the browser shows the first option.
                if (guestProfile != null && guestProfile.preferred_language != null)
                {
                    li.Selected = lang.Key == guestProfile.preferred_language;
                }
                selLanguage.Items.Add(li);
            }

            // Browsers do not send a disabled select in a form post, so the language update at
            // submit runs only if this field reaches the server enabled.
            selLanguage.Attributes.Add("disabled", "disabled");
            divTag.Controls.Add(selLanguage);
            divTag.Attributes.Add("style", "text-align:right");

            divHeader.Controls.Add(divTag);

            pnlExistingCPs.Controls.Add(divHeader);

            divRow = new HtmlGenericControl("div");
            divRow.Attributes.Add("class", "row text-center heading-row hidden-sm hidden-xs");

            headingsRow = new HtmlGenericControl("div");
            headingsRow.Attributes.Add("class", "heading  col-md-2");
            headingsRow.Attributes.Add("style", "vertical-align: bottom;");

            HtmlGenericControl parksTitle = new HtmlGenericControl("h4");
            parksTitle.InnerText = " ";
            parksTitle.Attributes.Add("style", "white-space:nowrap");

            // A hidden 50px placeholder image gives this heading cell the same height as the
            // channel heading cells, which carry 50px icons.
            strImgSource = ConfigurationManager.AppSettings["noimage"];
            HtmlGenericControl imgNoImage = new HtmlGenericControl("img");
            imgNoImage.Attributes.Add("src", strImgSource);
            imgNoImage.Attributes.Add("height", "50");
            imgNoImage.Attributes.Add("class", "custom-hide");
            headingsRow.Controls.Add(imgNoImage);
            headingsRow.Controls.Add(parksTitle);
            divRow.Controls.Add(headingsRow);

            headingsRow = new HtmlGenericControl("div");
            headingsRow.Attributes.Add("class", "heading  col-md-2");

            divRow.Controls.Add(headingsRow);

            headingsRow = new HtmlGenericControl("div");
            headingsRow.Attributes.Add("class", "heading  col-md-2");
            
            parksTitle = new HtmlGenericControl("h4");
            parksTitle.InnerText = "Subscribe Me!";

            strImgSource = ConfigurationManager.AppSettings["noimage"];
            imgNoImage = new HtmlGenericControl("img");
            imgNoImage.Attributes.Add("src", strImgSource);
            imgNoImage.Attributes.Add("height", "50");
            imgNoImage.Attributes.Add("class", "custom-hide");

            headingsRow.Controls.Add(imgNoImage);
            headingsRow.Controls.Add(parksTitle);
            divRow.Controls.Add(headingsRow);

            foreach (KeyValuePair<string, int?> commChannelType in commChannelList)
            {
                headingsRow = new HtmlGenericControl("div");
                // The lower-cased channel key becomes a CSS class, for example "Email" adds
                // "email".
                headingsRow.Attributes.Add("class", "heading preference_column " + commChannelType.Key.ToLower() + " col-md-2");

                parksTitle = new HtmlGenericControl("h4");

                // The "Notification" channel is shown as "Mobile App Notifications"; every other
                // channel uses its key as the label.
                if (commChannelType.Key == "Notification")
                {
                    parksTitle.InnerText = "Mobile App Notifications";
                }
                else
                {
                    parksTitle.InnerText = commChannelType.Key;
                }

                // Each channel's icon comes from an app setting named after the channel key,
                // falling back to "noimage" when that setting is missing or empty.
                strImgSource = ConfigurationManager.AppSettings[commChannelType.Key];
                if (string.IsNullOrEmpty(strImgSource))
                {
                    strImgSource = ConfigurationManager.AppSettings["noimage"];
                }

                imgTag = new HtmlGenericControl("img");
                imgTag.Attributes.Add("src", strImgSource);
                imgTag.Attributes.Add("height", "50");
                imgTag.Attributes.Add("class", "preference_icon");

                headingsRow.Controls.Add(imgTag);
                headingsRow.Controls.Add(parksTitle);

                divRow.Controls.Add(headingsRow);
            }

            pnlExistingCPs.Controls.Add(divRow);

            string oldPark = string.Empty;
            string abbr = string.Empty;
            divRow = null;

            // OrderByDescending on a bool puts parks (true) before other facilities, and each
            // group is sorted by name.
            propertiesList = propertiesList
                .OrderByDescending(o => o.IsPark)
                .ThenBy(o => o.PropertyName.RecordName)
                .ToList();

            foreach (DataContract.Property prop in propertiesList)
            {
                // A new row starts only when the name changes. Because of the sort, properties
                // sharing a name are adjacent, and only the first of them gets a row and toggles.
                if (oldPark != prop.PropertyName.RecordName)
                {
                    // Create a new row for each new Park
                    if (divRow != null)
                    {
                        // The previous park's finished row is added just before the next one is
                        // started; the last row is added after the loop.
                        pnlExistingCPs.Controls.Add(divRow);
                    }
                    divRow = new HtmlGenericControl("div");
                    divRow.Attributes.Add("class", "full-width-row park text-center");
                    divRow.Attributes.Add("id", "row_" + prop.PropertyName.RecordId);


                    // Park Names
                    divColumn = new HtmlGenericControl("div");
                    divColumn.Attributes.Add("class", "park_name col-md-2");
                    divColumn.InnerText = prop.PropertyName.RecordName;
                    divRow.Controls.Add(divColumn);

                    // Icon for Park
                    divColumn = new HtmlGenericControl("div");
                    divColumn.Attributes.Add("class", "park_logo col-md-2");
                    // Finds the first property with the same RecordId to read its abbreviation.
                    // The logo setting key is the abbreviation plus "_image", for example "XY"
                    // reads "XY_image", with "noimage" used when the abbreviation or the setting
                    // is empty.
                    abbr = propertiesList.Find(p => p.PropertyName.RecordId.ToString() == prop.PropertyName.RecordId.ToString()).Abbreviation;
                    strImgSource = ConfigurationManager.AppSettings["noimage"];

                    if (!string.IsNullOrEmpty(abbr))
                    {
                        strImgSource = ConfigurationManager.AppSettings[abbr + "_image"];

                        if (string.IsNullOrEmpty(strImgSource))
                        {
                            strImgSource = ConfigurationManager.AppSettings["noimage"];
                        }
                    }

                    imgTag = new HtmlGenericControl("img");
                    imgTag.Attributes.Add("src", strImgSource);
                    imgTag.Attributes.Add("height", "80");
                    imgTag.Attributes.Add("class", "brand_logo");

                    divColumn.Controls.Add(imgTag);
                    divRow.Controls.Add(divColumn);

                    // Adding Subscribe checkboxes for every park
                    divColumn = new HtmlGenericControl("div");
                    divColumn.Attributes.Add("class", "subscribe col-md-2");

                    labelSlider = new HtmlGenericControl("label");
                    labelSlider.Attributes.Add("class", "preference_label");
                    labelSlider.InnerText = "Subscribe Me!";
                    divColumn.Controls.Add(labelSlider);

                    labelSlider = new HtmlGenericControl("label");
                    labelSlider.Attributes.Add("class", "switch");

                    chksDisplay = new CheckBox();
                    // Named "chkb_{RecordId}_All"; submit skips any posted key ending in "_All",
                    // so this toggle saves nothing itself.
                    chksDisplay.ID = "chkb_" + prop.PropertyName.RecordId + "_All";
                    chksDisplay.Attributes.Add("onclick", "changeAll(this.id, this.checked);");

                    divSlider = new HtmlGenericControl("span");
                    divSlider.Attributes.Add("class", "slider round");

                    labelSlider.Controls.Add(chksDisplay);
                    labelSlider.Controls.Add(divSlider);
                    divColumn.Controls.Add(labelSlider);

                    divRow.Controls.Add(divColumn);

                    foreach (KeyValuePair<string, int?> commChannelType in commChannelList)
                    {
                        // Create checkboxes for every communication channel
                        divColumn = new HtmlGenericControl("div");
                        divColumn.Attributes.Add("class", "email preference_option col-md-2");

                        strImgSource = ConfigurationManager.AppSettings[commChannelType.Key];
                        if (string.IsNullOrEmpty(strImgSource))
                        {
                            strImgSource = ConfigurationManager.AppSettings["noimage"];
                        }

                        imgTag = new HtmlGenericControl("img");
                        imgTag.Attributes.Add("src", strImgSource);
                        imgTag.Attributes.Add("height", "50");
                        imgTag.Attributes.Add("class", "custom-icon");

                        divColumn.Controls.Add(imgTag);

                        labelSlider = new HtmlGenericControl("label");
                        labelSlider.Attributes.Add("class", "preference_label");

                        if (commChannelType.Key == "Notification")
                        {
                            labelSlider.InnerText = "Mobile App Notifications";
                        }
                        else
                        {
                            labelSlider.InnerText = commChannelType.Key;
                        }

                        divColumn.Controls.Add(labelSlider);

                        chksDisplay = new CheckBox();
                        // ID format "chkb_{RecordId}_{channel value}", for example "chkb_42_3",
                        // which submit splits at the first underscore after the prefix into
                        // property "42" and channel 3.
                        chksDisplay.ID = "chkb_" + prop.PropertyName.RecordId.ToString() + "_" + commChannelType.Value;
                        chksDisplay.Attributes.Add("onclick", "checkIfAllNo(this.id);");

                        // Retrieving the current customer preferences
                        if (commPrefList.Find(x => x.PropertyId == prop.PropertyName.RecordId && x.ChannelType == commChannelType.Value && x.ExplicitOptInOptOutDoubleOptIn == true) != null)
                        {
                            chksDisplay.Checked = true;
                        }

                        labelSlider = new HtmlGenericControl("label");
                        labelSlider.Attributes.Add("class", "switch");

                        divSlider = new HtmlGenericControl("span");
                        divSlider.Attributes.Add("class", "slider round");

                        labelSlider.Controls.Add(chksDisplay);
                        labelSlider.Controls.Add(divSlider);
                        divColumn.Controls.Add(labelSlider);

                        divRow.Controls.Add(divColumn);
                    }
                }
            }

            if (divRow != null)
            {
                pnlExistingCPs.Controls.Add(divRow);
            }

            // Properties with no entry in the preference list, compared by id string. They are
            // offered as plain checkboxes whose ID is the bare RecordId, without the "chkb_"
            // prefix, so the submit loop does not read them.
            var missingProperties = propertiesList.Where(p => !commPrefList.Any(p2 => p2.PropertyId.ToString() == p.PropertyName.RecordId.ToString())).ToList();

            // Subscribe to new PARKS Code
            if (missingProperties.Any())
            {
                HtmlGenericControl divContainer = new HtmlGenericControl("div");
                divContainer.Attributes.Add("class", "full-width-row");

                divTag = new HtmlGenericControl("div");
                divTag.Attributes.Add("class", "title");
                HtmlGenericControl h2 = new HtmlGenericControl("h2");
                h2.InnerText = "Want to be the first to hear more great offers and news?";
                divTag.Controls.Add(h2);
                divContainer.Controls.Add(divTag);

                divTag = new HtmlGenericControl("div");
                divTag.Attributes.Add("class", "subheading");
                HtmlGenericControl h3 = new HtmlGenericControl("h3");
                h3.InnerText = "Check the below boxes to subscribe!";
                divTag.Controls.Add(h3);
                divContainer.Controls.Add(divTag);

                divTag = new HtmlGenericControl("div");
                divTag.Attributes.Add("class", "park_options");
                foreach (DataContract.Property property in missingProperties)
                {
                    HtmlGenericControl l = new HtmlGenericControl("label");
                    l.Attributes.Add("class", "custom_checkbox");

                    chksDisplay = new CheckBox();
                    chksDisplay.ID = property.PropertyName.RecordId.ToString();
                    chksDisplay.Attributes.Add("onclick", "showHidePark(this.id, this.checked);");

                    abbr = propertiesList.Find(p => p.PropertyName.RecordId.ToString() == property.PropertyName.RecordId.ToString()).Abbreviation;
                    strImgSource = ConfigurationManager.AppSettings["noimage"];

                    if (!string.IsNullOrEmpty(abbr))
                    {
                        strImgSource = ConfigurationManager.AppSettings[abbr + "_image"];

                        if (string.IsNullOrEmpty(strImgSource))
                        {
                            strImgSource = ConfigurationManager.AppSettings["noimage"];
                        }
                    }

                    imgTag = new HtmlGenericControl("img");
                    imgTag.Attributes.Add("src", strImgSource);
                    imgTag.Attributes.Add("height", "60");
                    imgTag.Attributes.Add("title", property.PropertyName.RecordName);

                    divSlider = new HtmlGenericControl("span");
                    divSlider.Attributes.Add("class", "checkmark");

                    l.Controls.Add(imgTag);
                    l.Controls.Add(chksDisplay);
                    l.Controls.Add(divSlider);

                    divTag.Controls.Add(l);
                }
                divContainer.Controls.Add(divTag);
                pnlExistingCPs.Controls.Add(divContainer);
            }

            pnlExistingCPs.Controls.Add(new HtmlGenericControl("p"));

            // Create controls required for UI
            divRow = new HtmlGenericControl("div");
            divRow.Attributes.Add("class", "buttonPadding");

            divColumn = new HtmlGenericControl("div");
            // A button with no type attribute submits its form by default, so this one triggers
            // the postback that runs btnSubmit_Click.
            HtmlGenericControl btnSubmit = new HtmlGenericControl("button");
            btnSubmit.Attributes.Add("id", "btnSubmit");
            btnSubmit.InnerText = " SUBMIT ";

            divColumn.Controls.Add(btnSubmit);

            HtmlInputHidden hdnUnsubscribeAll = new HtmlInputHidden();
            hdnUnsubscribeAll.ID = "hdnUnsubscribeAll";
            // Starts at "0"; submit treats only a posted "1" as the unsubscribe-all choice.
            hdnUnsubscribeAll.Value = "0";

            btnSubmit = new HtmlGenericControl("button");
            // type="button" stops this one from submitting, so it acts only through its onclick
            // script.
            btnSubmit.Attributes.Add("type", "button");
            btnSubmit.Attributes.Add("id", "btnUnsubscribeAll");
            btnSubmit.Attributes.Add("class", "btn-unsuscribe btn-danger");
            btnSubmit.Attributes.Add("onclick", "unsubscribeAll();");
            btnSubmit.InnerText = "UNSUBSCRIBE ALL";

            HtmlGenericControl lblSpace = new HtmlGenericControl("label");
            Label lblTitle2 = new Label();
            lblTitle2.Text = "&nbsp; &nbsp;";
            lblSpace.Controls.Add(lblTitle2);

            divColumn.Controls.Add(lblSpace);
            divColumn.Controls.Add(btnSubmit);

            divRow.Controls.Add(divColumn);
            pnlExistingCPs.Controls.Add(divRow);

            // Both hidden inputs sit in the panel inside the form, so their values are posted with
            // the checkboxes.
            pnlExistingCPs.Controls.Add(hdnUnsubscribeAll);
            pnlExistingCPs.Controls.Add(hdnProperties);

        }

        /// <summary>
        /// Runs on every postback. It rebuilds the guest's selection from the posted checkbox
        /// names, updates the existing preferences, creates preferences for the selected rows whose
        /// property id is listed in hdnProperties, then abandons the session and redirects. Errors
        /// after the id check are logged and lead to Error.aspx.
        /// </summary>
        protected void btnSubmit_Click()
        {
            // SelectedYesNo is always true here, because browsers post only checked checkboxes; an
            // unchecked toggle is simply absent from this table.
            var CurrentCommPrefSelection = new DataTable("PreferencesSelection");
            CurrentCommPrefSelection.Columns.Add(new DataColumn("PropertyId", typeof(string)));
            CurrentCommPrefSelection.Columns.Add(new DataColumn("ChannelType", typeof(int)));
            CurrentCommPrefSelection.Columns.Add(new DataColumn("SelectedYesNo", typeof(bool)));
            bool IsAnyCheckboxChecked = false;
            string mdmId = Request["id"];
            if (string.IsNullOrEmpty(mdmId))
            {
                // This throw is outside the try below, so it reaches Page_Load's catch instead of
                // the Error.aspx redirect.
                throw new Exception("GUID not provided");
            }

            try
            {
                // Check the checkboxes where relevant, if checkbox is clear that implies the option is changed to NOT checked
                List<KeyValuePair<string, int?>> channelTypes = DataCache.GetCommunicationChannels();

                // List.Find returns a default pair (null key and value) when no "Email" channel
                // exists, rather than throwing.
                KeyValuePair<string, int?> emailCH = channelTypes.Find(ch => ch.Key.Equals("Email"));

                List<DataContract.Property> propertiesList = DataCache.GetProperties();
                propertiesList = propertiesList.Where(x => x.IsLeisureFacility == true).ToList();

                foreach (string nextControl in this.Request.Form.AllKeys)
                {
                    if (nextControl.StartsWith("chkb_") && !nextControl.EndsWith("_All")) // ignore the subscribe checkbox
                    {
                        // For "chkb_42_3", removing the five-character prefix leaves "42_3", the
                        // property id is "42" and the channel is 3. A property id containing an
                        // underscore would be cut at its first underscore.
                        string nextId = nextControl.Substring(5);
                        string propertyId = nextId.Substring(0, nextId.IndexOf("_"));
                        int channelType = Convert.ToInt32(nextId.Substring(nextId.IndexOf("_") + 1));

                        CurrentCommPrefSelection.Rows.Add(new Object[] { propertyId, channelType, true });

                        if (channelType == emailCH.Value && IsAnyCheckboxChecked == false)
                        {
                            IsAnyCheckboxChecked = false;
                        }
                    }
                }

                CrmEntityManager crmMgr = new Helper.CrmEntityManager();
                // A missing contact means the first request's Session data is gone, so submit
                // stops with "Session expired" and goes to Error.aspx.
                DataContract.Contact contact = (DataContract.Contact)Session["Contact"];
                DataContract.GuestProfile guestProfile = (DataContract.GuestProfile)Session["GuestProfile"];
                if (contact == null)
                {
                    throw new Exception("Session expired");
                }

                if (this.Request.Form["hdnUnsubscribeAll"] != null && this.Request.Form["hdnUnsubscribeAll"] == "1")
                { // Customers decided to unsubscribe all options
                    IsAnyCheckboxChecked = true;
                }

                if (Request.Form["selectLanguage"] != null)
                    contact.preferredLanguage = Convert.ToInt32(Request.Form["selectLanguage"]);

                var signInModel = crmMgr.RetrieveSignInBody(Models.Constants.TokenUrl);
                // A new token is fetched for this request rather than reused from the first load.
                string token = Helper.BellevoHelper.RetrieveToken(DataCache.GetCRMConfiguration(), signInModel);

                if (Session["CommunicationPreferences"] != null)
                {
                    // The current selection is compared with the preference list stored at first
                    // load, using language "en" and the unfiltered cached channels. Each returned
                    // item is then sent to the remote service on its own, keyed by the id and the
                    // guest's email.
                    CommunicationPreferenceAPIVO comPrefs = crmMgr.UpdateCommunicationPreferences(CurrentCommPrefSelection, (List<DataContract.CommunicationPreference>)Session["CommunicationPreferences"], propertiesList, "en", channelTypes);

                    if (comPrefs != null && comPrefs.communicationPreferencesVO != null)
                    {
                        Helper.Configuration configuration = DataCache.GetCRMConfiguration();

                        foreach (CommunicationPreferencesVO comPref in comPrefs.communicationPreferencesVO)
                        {
                            Helper.BellevoHelper.UpdateCommunicationPreferencesBELLEVO(mdmId, guestProfile.email, comPref, configuration, token);
                        }
                    }
                }

                // Create new preferences for new options selected by Customer.
                string[] propertiesArray = this.Request.Form["hdnProperties"].Split('|');
                // The Split above throws if hdnProperties was not posted, which also leads to
                // Error.aspx. Only selected rows whose PropertyId equals one of the pipe-separated
                // ids are kept for the create call.
                IEnumerable<DataRow> newRowsToProcess = CurrentCommPrefSelection.AsEnumerable()
                        .Where(item => propertiesArray.Any(propertiesArrayItem => propertiesArrayItem.Equals(item["PropertyId"])));

                if (newRowsToProcess.Any())
                {
                    // CopyToDataTable throws on an empty sequence, so the Any check must come
                    // first.
                    DataTable newRowsTable = newRowsToProcess.CopyToDataTable();
                    CommunicationPreferenceApi newCommPrefs = crmMgr.CreateCommunicationPreferences(newRowsTable, (List<DataContract.CommunicationPreference>)Session["CommunicationPreferences"], contact, propertiesList, "en", channelTypes);

                    if (newCommPrefs != null && newCommPrefs.communicationPreferencesIO != null)
                    {
                        Helper.Configuration configuration = DataCache.GetCRMConfiguration();
                        Helper.BellevoHelper.CreateCommunicationPreferencesBELLEVO(mdmId, guestProfile.email, newCommPrefs, configuration, token);
                    }
                }

                if (Session != null)
                {
                    // Abandoning the session clears the stored contact and preferences, so a
                    // repeated post fails with "Session expired" instead of applying again.
                    Session.Abandon();
                }

                // Passing false lets the current request finish instead of aborting its thread.
                Response.Redirect("./Success.aspx", false);
            }
            catch (Exception ex)
            {
                _Logger.LogError("Update Comm-Pref Consent form Error on Submit: " + ex.Message + ", Stack Trace: " + ex.StackTrace, ex);
                Response.Redirect("./Error.aspx", false);
            }
        }
    }
}
