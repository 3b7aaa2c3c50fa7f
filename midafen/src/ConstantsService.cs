/*
 * Keeps app configuration values in persistent settings, filling each from a feed object or from a
 * built-in fallback. SaveConstants writes every value through InsertFeedConstants and then loads
 * the App colors back through GetConstant. GetConstant reads a stored value and, when it is empty,
 * falls back to the same-named static field of Constants via reflection. The remaining methods
 * read or write single settings such as the disclaimer, the last selected toolkit and the install
 * date, or read fixed fields of Constants directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Xamarin.Forms;
using System.Reflection;
using Plugin.Settings.Abstractions;
using Plugin.Settings;

namespace midafen
{
    public static class ConstantsService
    {

        /// <summary>
        /// Reads go through the cross-platform settings plugin. All writes in this class go through
        /// midafen.Helpers.Settings instead.
        /// </summary>
        static ISettings AppSettings
        {
            get { return CrossSettings.Current; }
        }

        /// <summary>
        /// Writes value when it is non-empty, otherwise defaultvalue when that is non-empty. When
        /// both are empty or null, nothing is written, so any value stored earlier under key stays
        /// in place.
        /// </summary>
        public static void InsertFeedConstants(string key, string value, string defaultvalue)
        {
            if (!string.IsNullOrEmpty(value))
                midafen.Helpers.Settings.SetString(key, value);
            else if (!string.IsNullOrEmpty(defaultvalue))
                midafen.Helpers.Settings.SetString(key, defaultvalue);
        }

        public static void SetConstant(string key, string value)
        {
            midafen.Helpers.Settings.SetString(key, value);
        }

        /// <summary>
        /// A null ro leaves every setting and App color unchanged.
        /// </summary>
        public static void SaveConstants(midafen.Models.RootObject ro)
        {
            if (ro != null)
            {

                InsertFeedConstants("AZURE_STORAGE_ACCOUNT_NAME", ro.AZURE_STORAGE_ACCOUNT_NAME, "examplestorage");
                InsertFeedConstants("AZURE_STORAGE_CONTAINER_NAME", ro.AZURE_STORAGE_CONTAINER_NAME, "examplecontainer");
                InsertFeedConstants("AZURE_PRIMARY_ACCESSKEY", ro.AZURE_PRIMARY_ACCESSKEY, "<AZURE_PRIMARY_ACCESSKEY>");
                InsertFeedConstants("AZURE_SECONDARY_ACCESSKEY", ro.AZURE_SECONDARY_ACCESSKEY, "<AZURE_SECONDARY_ACCESSKEY>");

                InsertFeedConstants("MAIN_COLOR", ro.MAIN_COLOR, "#2C3E50");
                InsertFeedConstants("SECONDARY_COLOR", ro.SECONDARY_COLOR, "#18BC9C");
                InsertFeedConstants("ACTIONBUTTON_COLOR", ro.ACTIONBUTTON_COLOR, "#18BC9C");
                InsertFeedConstants("NAVBAR_COLOR", ro.NAVBAR_COLOR, "#2C3E50");
                InsertFeedConstants("BANNER_TEXT_COLOR", ro.BANNER_TEXT_COLOR, "#FFFFFF");
                InsertFeedConstants("GA_CODE", ro.GA_CODE, "<GA_TRACKING_ID>");
                InsertFeedConstants("GA_DISPATCH_PERIOD", ro.GA_DISPATCH_PERIOD, "30");
                InsertFeedConstants("GA_ALLOW_TRACKING_KEY", ro.GA_ALLOW_TRACKING_KEY, "AllowTracking");
                InsertFeedConstants("AUTH_MODE", ro.AUTH_MODE, "None");
                InsertFeedConstants("TOKEN_EXPIRY_PERIOD_IN_MINUTES", ro.TOKEN_EXPIRY_PERIOD_IN_MINUTES, "40320");
                InsertFeedConstants("TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES", ro.TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES, "4320");
                InsertFeedConstants("ADAL_CLIENT_ID", ro.ADAL_CLIENT_ID, "<ADAL_CLIENT_ID>");
                InsertFeedConstants("ADAL_RETURN_URI", ro.ADAL_RETURN_URI, "http://app.example/");
                InsertFeedConstants("ADAL_AUTHORITY", ro.ADAL_AUTHORITY, "https://login.microsoftonline.com/common");
                InsertFeedConstants("ADAL_RESOURCE_URI", ro.ADAL_RESOURCE_URI, "https://graph.windows.net");
                // The empty default means an empty feed value writes nothing here, so an earlier
                // stored URL survives.
                InsertFeedConstants("ADHOC_AUTH_API_URL", ro.ADHOC_AUTH_API_URL, "");
                InsertFeedConstants("BASIC_AUTH_SIGNIN_URL", ro.BASIC_AUTH_SIGNIN_URL, "https://auth.example/AuthServices/Signin");
                InsertFeedConstants("BASIC_IDP_AUTH_SIGNIN_URL", ro.BASIC_IDP_AUTH_SIGNIN_URL, "https://idp.example");
                InsertFeedConstants("BASIC_AUTH_ACS_URL", ro.BASIC_AUTH_ACS_URL, "https://auth.example/AuthServices/Acs");
                InsertFeedConstants("BASIC_AUTH_RETURN_URL", ro.BASIC_AUTH_RETURN_URL, "https://auth.example/");
                InsertFeedConstants("BASIC_AUTH_COOKIE_NAME", ro.BASIC_AUTH_COOKIE_NAME, "Auth");
                InsertFeedConstants("NOTIFICATIONHUB_CONNECTIONSTRING", ro.NOTIFICATIONHUB_CONNECTIONSTRING, "Endpoint=sb://notificationhub.example/;SharedAccessKeyName=DefaultFullSharedAccessSignature;SharedAccessKey=<NOTIFICATIONHUB_ACCESS_KEY>");
                InsertFeedConstants("NOTIFICATIONHUB_PATH", ro.NOTIFICATIONHUB_PATH, "examplehub");
                // With a null default, these two keys are only written from the feed value. The
                // KEY_ prefix lets GetConstant fall back to the Constants fields named without it.
                InsertFeedConstants("KEY_HASSETTINGS", ro.hassettings.ToString(), null);
                InsertFeedConstants("KEY_SETTINGS_VERSION", ro.settingsversion.ToString(), null);
                InsertFeedConstants("KEY_PROGRESSBAR_COLOR", ro.PROGRESSBAR_COLOR, "#2C3E50");

                // The writes above must come first so that these reads see the fresh values. Each
                // read returns the stored string or the Constants fallback, and Color.FromHex then
                // converts the hex text, for example "#2C3E50", into a Color.
                App.MainColorString = GetConstant("MAIN_COLOR");
                App.MainColor = Color.FromHex(App.MainColorString);
                App.SecondaryColorString = GetConstant("SECONDARY_COLOR");
                App.SecondaryColor = Color.FromHex(App.SecondaryColorString);
                App.BannerTextColor = Color.FromHex(GetConstant("BANNER_TEXT_COLOR"));
                App.FABColorString = GetConstant("ACTIONBUTTON_COLOR");
                App.FABColor = Color.FromHex(App.FABColorString);
            }
        }

        /// <summary>
        /// get a config constant value
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>

        public static string GetConstant(string key)
        {
            // An empty string is used as the default so that "missing" and "stored empty" take the
            // same fallback path.
            string s = AppSettings.GetValueOrDefault(key, "", null);
            if (string.IsNullOrEmpty(s))
            {
                // The prefix is stripped before the field lookup. For example,
                // "KEY_PROGRESSBAR_COLOR" is looked up as the Constants field "PROGRESSBAR_COLOR",
                // while "MAIN_COLOR" is looked up unchanged.
                if (key.StartsWith("KEY_", StringComparison.CurrentCulture))
                    s = getdefaultvalue(key.Remove(0, 4));
                else
                    s = getdefaultvalue(key);
            }
            return s;
        }
        /// <summary>
        /// Any exception while reading the int returns defaultint instead of propagating.
        /// </summary>
        public static int GetIntConstant(string key, int defaultint)
        {
            int I = defaultint;
            try
            {
                I = midafen.Helpers.Settings.GetInt(key);
            }
            catch (Exception)
            {
                I = defaultint;
            }
            return I;
        }

        /// <summary>
        /// Matches a runtime field of Constants by exact, case-sensitive name and reads it as
        /// static. Returns "" when no such field exists.
        /// </summary>
        public static string getdefaultvalue(string key)
        {
            string response = "";
            var field = typeof(Constants).GetRuntimeFields().Where(i => i.Name == key).FirstOrDefault();
            if (field != null)
            {
                response = field.GetValue(null).ToString();
            }

            return response;
        }



        /// <summary>
        /// Get Defined Aspect ratio used to display images and scale them correctly
        /// </summary>
        /// <returns></returns>
        public static int GetAspectRatio()
        {
            // The fallback of 1 is returned when ASPECT_RATIO is absent or does not parse as a
            // whole number. For example, "16" gives 16, while "1.5" gives 1.
            int _default = 1;
            var ratiofield = typeof(Constants).GetRuntimeFields().Where(i => i.Name == "ASPECT_RATIO").FirstOrDefault();
            if (ratiofield != null)
            {
                int i;
                if (int.TryParse(ratiofield.GetValue(null).ToString(), out i))
                    return i;
            }
            return _default;
        }

        /// <summary>
        /// Get the stored Disclaimer from last accepted RSS Version
        /// </summary>
        /// <returns></returns>
        /// 
        public static string GetDisclaimer()
        {
            return midafen.Helpers.Settings.GetString("DISCLAIMER");
        }

        /// <summary>
        /// Did you accept the last disclaimer presented ?
        /// </summary>
        /// <returns></returns>
        public static bool GetDisclaimerAccepted()
        {
            // Any non-zero stored int counts as accepted.
            return midafen.Helpers.Settings.GetInt("DISCLAIMER_ACCEPTED") != 0;
        }

        /// <summary>
        /// Get Defined background color used around aspect-fitted images
        /// </summary>
        /// <returns></returns>
        public static string GetAspectFitColor()
        {
            // The fallback hex text has no leading '#'. It is also used when the field exists but
            // its text is empty.
            string _default = "FFFFFF";
            var colorfield = typeof(Constants).GetRuntimeFields().Where(i => i.Name == "ASPECT_FIT_COLOR").FirstOrDefault();
            if (colorfield != null && !string.IsNullOrEmpty(colorfield.GetValue(null).ToString()))
            {
                return colorfield.GetValue(null).ToString();
            }
            return _default;
        }

        /// <summary>
        /// Get the Defined Branch Key
        /// </summary>
        /// <param name="debug"></param>
        /// <returns></returns>
        public static string GetBranchKey(out bool debug)
        {
            // Returns null when Constants has no BRANCH_LIVE_KEY field.
            var keyfield = typeof(Constants).GetRuntimeFields().Where(i => i.Name == "BRANCH_LIVE_KEY").FirstOrDefault();
            // debug is always set to false, whether or not the field is found.
            debug = false;
            return keyfield?.GetValue(null).ToString();
        }
        /// <summary>
        /// Get the Defined Branch Key
        /// </summary>
        /// <returns></returns>
        public static string GetBranchKey()
        {
            var keyfield = typeof(Constants).GetRuntimeFields().Where(i => i.Name == "BRANCH_LIVE_KEY").FirstOrDefault();
            return keyfield?.GetValue(null).ToString();
        }

		/// <summary>
		/// Save the last selected Toolkit id
		/// </summary>
		/// <param name="id"></param>
		public static void SetLastSelectedToolkitId(int id)
		{
			// Stored as an int under the key held in Common.LASTSELECTED_TOOLKITID, which
			// GetLastSelectedToolkitId reads back.
			midafen.Helpers.Settings.SetInt(Common.LASTSELECTED_TOOLKITID, id);
		}

		/// <summary>
		/// Get the last selected toolkit id
		/// </summary>
		public static int GetLastSelectedToolkitId()
		{
			return midafen.Helpers.Settings.GetInt(Common.LASTSELECTED_TOOLKITID);
		}

		/// <summary>
		/// Date time App installed
		/// </summary>
		/// <param name="_date"></param>
		public static void SetDateInstalled(string _date)
		{
			midafen.Helpers.Settings.SetString("KEY_DATE_INSTALLED", _date);
		}

        /// <summary>
        /// The first call that finds no stored date records the current time and returns it. Later
        /// calls return that same stored text.
        /// </summary>
        public static string GetDateInstalled()
        {
            string _dateInstalled = midafen.Helpers.Settings.GetString("KEY_DATE_INSTALLED");
            if(string.IsNullOrEmpty(_dateInstalled))
            {
                // The MMM month abbreviation follows the current culture. The stored text can
                // therefore differ between devices with different language settings.
                SetDateInstalled(DateTime.Now.ToString("dd MMM yyyy HH:mm:ss")); //"29 Mar 2017 16:34:01"
                // The value is re-read from settings so that the returned text matches exactly
                // what was stored.
                _dateInstalled = midafen.Helpers.Settings.GetString("KEY_DATE_INSTALLED");
            }
            return _dateInstalled;

        }

    }
}
