/*
 * Supplies fixed configuration: the feed service domain and two URLs built from it, Azure storage
 * and notification hub settings, sign-in endpoints and token periods, default theme colors, and
 * per-platform app identifiers. Most field names match the values of Common's KEY_ names, which
 * pairs each value here with a settings key. Every field is const except the two URLs, which are
 * built when the type is initialised.
 */
namespace midafen
{
    public class Constants
    {
        // URL of REST service
        public const string DOMAIN = "feeds.example";
        /// <summary>
        /// string.Format places DOMAIN between the https scheme and the /feed/ path, keeping the
        /// trailing slash; because DOMAIN is const, it is already set when this runs. Unlike
        /// ALERT_FEED_URL, this field is not readonly and can be reassigned at run time.
        /// </summary>
        public static string FEED_URL = string.Format("https://{0}/feed/", DOMAIN);
        public static readonly string ALERT_FEED_URL = string.Format("https://{0}/notification/", DOMAIN);

        // Azure API Management
        public const string AZURE_MANAGEMENT_API_SUBSCRIPTION = "";

        // Settings Variables
        public const string AZURE_STORAGE_ACCOUNT_NAME = "samplestorage";
        public const string AZURE_STORAGE_CONTAINER_NAME = "samplecontent";
        public const string GA_CODE = "<GA_TRACKING_ID>";
        public const string AZURE_PRIMARY_ACCESSKEY = "<AZURE_PRIMARY_ACCESSKEY>";
        public const string AZURE_SECONDARY_ACCESSKEY = "<AZURE_SECONDARY_ACCESSKEY>";
        public const string AUTH_MODE = "None";
        /// <summary>
        /// Both periods are strings, not numbers: 40320 minutes is 28 days and 4320 minutes is 3
        /// days, so the warning period is shorter than the expiry period.
        /// </summary>
        public const string TOKEN_EXPIRY_PERIOD_IN_MINUTES = "40320";
        public const string TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES = "4320";

        public const string ADAL_CLIENT_ID = "<ADAL_CLIENT_ID>";
        public const string ADAL_RETURN_URI = "http://app-auth.example/";
        public const string ADAL_AUTHORITY = "https://login.microsoftonline.com/common";
        public const string ADAL_RESOURCE_URI = "https://graph.windows.net";
        /// <summary>
        /// Holds two issuer entries joined by a comma with no spaces, each ending in a slash.
        /// </summary>
        public const string ADAL_TARGET_IDP = "https://sts.windows.net/<TENANT_ID_1>/,https://sts.windows.net/<TENANT_ID_2>/";

        public const string BASIC_AUTH_SIGNIN_URL = "https://portal.example/AuthServices/Signin";
        public const string BASIC_IDP_AUTH_SIGNIN_URL = "https://idp-login.example";
        public const string BASIC_AUTH_ACS_URL = "https://portal.example/AuthServices/Acs";
        public const string BASIC_AUTH_RETURN_URL = "https://portal.example/";
        public const string BASIC_AUTH_COOKIE_NAME = "Auth";
        public const string BASIC_ALT_AUTH_RETURN_URL = "";

        public const string ADHOC_AUTH_API_URL = "";

        /// <summary>
        /// Written in Azure connection-string form: semicolon-separated name=value pairs for the
        /// endpoint, the access key name and the key.
        /// </summary>
        public const string NOTIFICATIONHUB_CONNECTIONSTRING = "Endpoint=sb://samplehubnamespace.servicebus.windows.net/;SharedAccessKeyName=DefaultFullSharedAccessSignature;SharedAccessKey=<NOTIFICATIONHUB_ACCESS_KEY>";
        public const string NOTIFICATIONHUB_PATH = "samplehub";

        /// <summary>
        /// MAIN_COLOR and NAVBAR_COLOR share one value, as do SECONDARY_COLOR and
        /// ACTIONBUTTON_COLOR; PROGRESSBAR_COLOR below repeats MAIN_COLOR's value.
        /// </summary>
        public const string MAIN_COLOR = "#2C3E50";
        public const string SECONDARY_COLOR = "#18BC9C";
        public const string ACTIONBUTTON_COLOR = "#18BC9C";
        public const string NAVBAR_COLOR = "#2C3E50";
        public const string BANNER_TEXT_COLOR = "#FFFFFF";

        // Color constants
        public const string LIGHTGRAY = "#E2E2E2";
        public const string DARKGRAY = "#282828";
        public const string MENUCELL_BACKGROUND = "#232323";
        public const string PROGRESSBAR_COLOR = "#2C3E50";

        // Keys used by each platform to identify the app
        public const string APP_CENTER_ID_DROID = "<APP_CENTER_ID_DROID>";
        public const string APP_CENTER_ID_IOS = "<APP_CENTER_ID_IOS>";

        // Branch keys used for test and live branches
        public const string BRANCH_LIVE_KEY = "";
        public const string BRANCH_TEST_KEY = "";
    }
}
