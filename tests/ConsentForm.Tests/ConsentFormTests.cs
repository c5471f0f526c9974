/*
 * Drives the running site over HTTP as a visitor would, then checks the returned HTML, the log
 * file and the preferences the guest API stub stored. Each test opens ManagePreferences.aspx in a
 * Browser and reads the page with regular expressions. Save tests post the form back with some
 * switches changed, then reopen the page in a fresh Browser to see what was stored. Error tests
 * note the log's length first and then read only what was added after it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace ConsentForm.Tests
{
    /// <summary>
    /// The site's jobs, run against the stand-ins' data: venues 1 Sunrise Park, 2 Wave Park,
    /// 3 Comète Park (parks; a name need not be ASCII), 4 Climb Hall (not a park), 5 Race Track
    /// (not a leisure facility), 6 Old Aquarium (inactive); channels 1 Email, 2 SMS,
    /// 3 Notification, 4 Phone Call (not allowed).
    /// Each job has its own guest, as the stand-in keeps every change until it stops.
    /// </summary>
    public class ConsentFormTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        /// <summary>
        /// xUnit builds one SiteFixture for the whole class and hands it to each test's
        /// constructor, so the site starts once and each guest's changes carry over between tests.
        /// </summary>
        public ConsentFormTests(SiteFixture site)
        {
            this.site = site;
        }

        string Page(string id)
        {
            return site.BaseUrl + "ManagePreferences.aspx" + (id == null ? "" : "?id=" + id);
        }

        static string[] Texts(string html, string pattern)
        {
            // Takes each match's first captured group and HTML-decodes it, so names such as Comète
            // and the Arabic label compare as plain text.
            return Regex.Matches(html, pattern).Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value)).ToArray();
        }

        static string[] NewVenues(string html)
        {
            // Reads the titles of the elements drawn with height 60, which the view test treats as
            // the venues where the guest has no preferences yet.
            return Texts(html, "height=\"60\" title=\"([^\"]*)\"");
        }

        [Fact]
        public void Start_LoadsChannelTypesLanguagesAndVenuesFromCrm()
        {
            string html = new Browser().Open(Page("1001"));

            Assert.Equal(new[] { "English", "Arabic (عربى)" }, Texts(html, "<option[^>]*>([^<]*)</option>"));
            Assert.Equal(new[] { "Email", "SMS", "Mobile App Notifications" }, Texts(html, "class=\"preference_icon\"></img><h4>([^<]*)</h4>"));
            Assert.Contains("chkb_" + Browser.Venue(1) + "_3", html);
            // Four venue rows: Race Track, which is not a leisure facility, and the inactive Old
            // Aquarium are left out.
            Assert.Equal(4, Texts(html, "class=\"park_name col-md-2\">([^<]*)<").Length);
        }

        [Fact]
        public void View_ShowsTheGuestsSwitchesPerVenueAndTheVenuesWithoutPreferences()
        {
            string html = new Browser().Open(Page("1001"));

            Assert.Contains("<h4>Ms Jane Doe</h4>", html);
            Assert.Contains("<option selected=\"selected\" value=\"0\">English</option>", html);
            // The expected order puts the parks first, sorted by name, and Climb Hall, which is
            // not a park, last, even though its name sorts earlier.
            Assert.Equal(new[] { "Comète Park", "Sunrise Park", "Wave Park", "Climb Hall" }, Texts(html, "class=\"park_name col-md-2\">([^<]*)<"));
            // Sunrise Park's SMS (1_2) is opted in only implicitly, so its switch is off.
            Assert.Equal(new[] { "1_1", "1_3", "2_2" }, Browser.SwitchesOn(html));
            Assert.Equal(new[] { "Comète Park", "Climb Hall" }, NewVenues(html));

            string other = new Browser().Open(Page("1002"));
            Assert.Contains("<h4>Mr Omar Haddad</h4>", other);
            Assert.Contains("<option selected=\"selected\" value=\"1\">Arabic", other);
        }

        [Theory]
        [InlineData(null, "GUID not provided")]
        [InlineData("9999", "Invalid guest profile Id")]
        public void Read_WithoutOrWithAnUnknownId_ShowsTheMessageAndLogsTheError(string id, string error)
        {
            // If the log file does not exist yet this gives 0, so the whole log is read
            // afterwards.
            long log = SiteFixture.LogLength();

            Assert.Contains("Oops! The action you tried could not be completed.", new Browser().Open(Page(id)));
            Assert.Contains("Error on Read: " + error, SiteFixture.LogSince(log));
        }

        [Fact]
        public void Save_UpdatesChangedOptInsAndCreatesNewlySwitchedOnChannels()
        {
            var browser = new Browser();
            browser.Open(Page("1002"));
            browser.Submit(form =>
            {
                // Removing a field unticks its switch, since an unchecked box is not posted, and
                // setting a field to on ticks it.
                form.Remove("chkb_" + Browser.Venue(1) + "_1");
                form["chkb_" + Browser.Venue(1) + "_3"] = "on";
                form["chkb_" + Browser.Venue(3) + "_1"] = "on";
            });

            Assert.EndsWith("/Success.aspx", browser.Url);
            Assert.Equal(new[] { "1_2", "1_3", "3_1", "3_3" }, Browser.SwitchesOn(new Browser().Open(Page("1002"))));
            // A switch changes only the explicit opt-in: each changed preference keeps its implicit one.
            string stored = SiteFixture.StoredPreferences("1002");
            // The [^}]* part keeps each match inside a single preference object. The space after
            // the colon matches the indented JSON that the stub's JObject.ToString writes.
            Assert.Matches("\"cp-106\"[^}]*\"implicit_opt_in_out\": \"Y\"", stored);
            Assert.Matches("\"cp-108\"[^}]*\"implicit_opt_in_out\": \"N\"", stored);
        }

        [Fact]
        public void SubscribeToNewVenue_CreatesItsSwitchedOnChannelsAndOnlyForTickedVenues()
        {
            var browser = new Browser();
            browser.Open(Page("1003"));
            browser.Submit(form =>
            {
                // hdnProperties lists the venues taking part, separated by |. Only venue 3 joins
                // the list, so venue 4's ticked switch must create nothing, and Climb Hall stays
                // among the new venues.
                form["hdnProperties"] += "|" + Browser.Venue(3);
                form["chkb_" + Browser.Venue(3) + "_1"] = "on";
                form["chkb_" + Browser.Venue(3) + "_2"] = "on";
                form["chkb_" + Browser.Venue(4) + "_1"] = "on";
            });

            Assert.EndsWith("/Success.aspx", browser.Url);
            string html = new Browser().Open(Page("1003"));
            Assert.Equal(new[] { "2_1", "3_1", "3_2" }, Browser.SwitchesOn(html));
            Assert.Equal(new[] { "Sunrise Park", "Climb Hall" }, NewVenues(html));
        }

        [Fact]
        public void UnsubscribeAll_TurnsEveryOptInOff()
        {
            var browser = new Browser();
            Assert.NotEmpty(Browser.SwitchesOn(browser.Open(Page("1004"))));
            browser.Submit(UnsubscribeAll);

            Assert.EndsWith("/Success.aspx", browser.Url);
            Assert.Empty(Browser.SwitchesOn(new Browser().Open(Page("1004"))));
        }

        /// <summary>
        /// UNSUBSCRIBE ALL as its button posts the form: every switch off.
        /// </summary>
        static void UnsubscribeAll(Dictionary<string, string> form)
        {
            // ToList copies the names first, since removing entries from a Dictionary while
            // enumerating its Keys throws.
            foreach (string name in form.Keys.Where(k => k.StartsWith("chkb_")).ToList())
                form.Remove(name);
            form["hdnUnsubscribeAll"] = "1";
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Submit_WithoutAGuestInTheSession_LeadsToTheErrorPageAndLogsTheError(bool unsubscribeAll)
        {
            long log = SiteFixture.LogLength();
            var browser = new Browser();
            browser.Open(Page("1001"));
            browser.EndSession();
            // With false the form is posted unchanged; with true it is posted as UNSUBSCRIBE ALL,
            // so both submit paths meet the missing session.
            browser.Submit(form => { if (unsubscribeAll) UnsubscribeAll(form); });

            Assert.EndsWith("/Error.aspx", browser.Url);
            Assert.Contains("Error on Submit", SiteFixture.LogSince(log));
        }
    }
}
