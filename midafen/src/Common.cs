/*
 * Collects the app's shared names and values in one place: key names for stored settings and
 * preferences, toolbar image file names, hex button colors, platform identifiers, a layout width,
 * and tag strings named for feed, settings, tool and toolkit downloads and for screen state. None
 * of it has behaviour. Code that matches on these values depends on their exact text, including
 * case, so renaming a field is harmless but changing a value breaks anything stored or compared
 * under the old text. Const fields are copied into callers at compile time, while the static
 * readonly ones are read at run time once the class is initialised.
 */
using System;

namespace midafen
{
    public class Common
    {
        public const string AUTH_KEY = "<AUTH_KEY>";

        /* string const fields */
        public const string DatabaseName = "midafen.db3";
        /// <summary>
        /// A second database file name, distinct from DatabaseName; nothing in this class relates
        /// the two.
        /// </summary>
        public const string DatabaseOLDName = "medkit.db3";
        public const string NATIVE_BACK = "#BACK";
        public const string NATIVE_BACKTOP = "#POPTOROOT";
        public const string TOOLKIT_ID = "TOOLKIT_ID";
        public const string TOOL_ID = "TOOL_ID";
        /// <summary>
        /// Its value differs from KEY_SETTINGS_VERSION's text, so the two never match each other in
        /// a string comparison.
        /// </summary>
        public const string SETTINGS_VERSION = "SETTINGS_VERSION";
        public const string FILENAME = "FILENAME";
        /// <summary>
        /// Kept as the string "30", so it must be parsed into a number before it can serve as a
        /// period; no unit is given here.
        /// </summary>
        public const string GA_DISPATCH_PERIOD = "30";
        /// <summary>
        /// The value "AllowTracking" differs from KEY_GA_ALLOW_TRACKING_KEY's value, so the two
        /// names never collide.
        /// </summary>
        public const string GA_ALLOW_TRACKING_KEY = "AllowTracking";
        // Toolbar Icons
        public const string BACK_ICON = "back.png";
        /// <summary>
        /// Each value includes the .png extension, so the image assets must carry exactly these
        /// names; several icons come in plain and filled pairs, such as PLUS and PLUS_FILLED or PIN
        /// and PIN_FILLED.
        /// </summary>
        public const string CLOSE_ICON = "close.png";
        public const string HAMBURGER_ICON = "hamburger_right.png";
        public const string BELL_ICON = "bell.png";
        public const string PLUS_ICON = "plus.png";
        public const string PLUS_FILLED_ICON = "plus_filled.png";
        public const string MINUS_ICON = "minus.png";
        public const string PIN_ICON = "pin.png";
        public const string PIN_FILLED_ICON = "pin_filled.png";
        public const string DOWNLOAD_ICON = "download.png";
        public const string DOWNLOAD_TOOLKITS_ICON = "download_toolkits.png";
        public const string GRID_ICON = "grid.png";
        public const string LOCK_ICON = "lock.png";
        public const string SEARCH_ICON = "search.png";
        public const string SETTINGS_ICON = "settings.png";
        public const string SPEECH_ICON = "speech.png";
        public const string TICK_ICON = "tick.png";
        public const string STAR_ICON = "star.png";
        public const string DEFAULT_ICON = "default_icon.png";
        public const string ECLIPSE_ICON = "eclipse.png";
        public const string FEEDBACK_ICON = "feedback.png";
        public const string PAPERCLIP_ICON = "paperclip.png";
        public const string PAPERCLIP_PIN_ICON = "paperclip_pin.png";
        public const string PIN2_ICON = "pin2.png";
        public const string ECLIPSE_PAPERCLIP_ICON = "eclipse_paperclip.png";
        /// <summary>
        /// These two sit among the icons but are not image file names.
        /// </summary>
        public const string HIDE_PINBUTTON = "HIDE_PINBUTTON";
        public const string OPEN_IN_APP = "###OPEN_IN_APP###";

        // Settings Variables
        public const string KEY_AZURE_STORAGE_ACCOUNT_NAME = "AZURE_STORAGE_ACCOUNT_NAME";
        /// <summary>
        /// Each KEY_ value is the field name without its KEY_ prefix, and that text is also the
        /// name of the matching field in Constants.
        /// </summary>
        public const string KEY_AZURE_STORAGE_CONTAINER_NAME = "AZURE_STORAGE_CONTAINER_NAME";
        public const string KEY_AZURE_PRIMARY_ACCESSKEY = "AZURE_PRIMARY_ACCESSKEY";
        public const string KEY_AZURE_SECONDARY_ACCESSKEY = "AZURE_SECONDARY_ACCESSKEY";
        public const string KEY_MAIN_COLOR = "MAIN_COLOR";
        public const string KEY_SECONDARY_COLOR = "SECONDARY_COLOR";
        public const string KEY_ACTIONBUTTON_COLOR = "ACTIONBUTTON_COLOR";
        public const string KEY_NAVBAR_COLOR = "NAVBAR_COLOR";
        public const string KEY_BANNER_TEXT_COLOR = "BANNER_TEXT_COLOR";
        /// <summary>
        /// Unlike its neighbours, this value keeps the KEY_ prefix, so anything stored under it
        /// uses that full text.
        /// </summary>
        public const string KEY_PROGRESSBAR_COLOR = "KEY_PROGRESSBAR_COLOR";
        public const string KEY_GA_CODE = "GA_CODE";
        public const string KEY_GA_DISPATCH_PERIOD = "GA_DISPATCH_PERIOD";
        public const string KEY_GA_ALLOW_TRACKING_KEY = "GA_ALLOW_TRACKING_KEY";
        public const string KEY_AUTH_MODE = "AUTH_MODE";
        public const string KEY_TOKEN_EXPIRY_PERIOD_IN_MINUTES = "TOKEN_EXPIRY_PERIOD_IN_MINUTES";
        public const string KEY_TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES = "TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES";
        public const string KEY_ADAL_CLIENT_ID = "ADAL_CLIENT_ID";
        public const string KEY_ADAL_RETURN_URI = "ADAL_RETURN_URI";
        public const string KEY_ADAL_AUTHORITY = "ADAL_AUTHORITY";
        public const string KEY_ADAL_RESOURCE_URI = "ADAL_RESOURCE_URI";
        public const string KEY_ADHOC_AUTH_API_URL = "ADHOC_AUTH_API_URL";
        public const string KEY_BASIC_AUTH_SIGNIN_URL = "BASIC_AUTH_SIGNIN_URL";
        public const string KEY_BASIC_IDP_AUTH_SIGNIN_URL = "BASIC_IDP_AUTH_SIGNIN_URL";
        public const string KEY_BASIC_AUTH_ACS_URL = "BASIC_AUTH_ACS_URL";
        public const string KEY_BASIC_AUTH_RETURN_URL = "BASIC_AUTH_RETURN_URL";
        public const string KEY_BASIC_AUTH_COOKIE_NAME = "BASIC_AUTH_COOKIE_NAME";
        public const string KEY_NOTIFICATIONHUB_CONNECTIONSTRING = "NOTIFICATIONHUB_CONNECTIONSTRING";
        public const string KEY_NOTIFICATIONHUB_PATH = "NOTIFICATIONHUB_PATH";
        /// <summary>
        /// These install and settings-state keys also keep the KEY_ prefix in their values.
        /// </summary>
        public const string KEY_HASSETTINGS = "KEY_HASSETTINGS";
        public const string KEY_SETTINGS_VERSION = "KEY_SETTINGS_VERSION";
        public const string KEY_SETTINGS_INSTALLED_VERSION = "KEY_SETTINGS_INSTALLED_VERSION";
        public const string KEY_DATE_INSTALLED = "KEY_DATE_INSTALLED";
        public const string KEY_ERROR404 = "KEY_ERROR404";

        // Azure API Management
        public const string KEY_AZURE_MANAGEMENT_API_SUBSCRIPTION = "Ocp-Apim-Subscription-Key";

        // Buttons color as in Android
        public const string NOTE_BUTTON_COLOR = "#D5BF86";
        /// <summary>
        /// Colors are written as #RRGGBB hex.
        /// </summary>
        public const string PIN_BUTTON_COLOR = "#91C4F2";
        public const string FEEDBACK_BUTTON_COLOR = "#EB8258";

        // OS types
        public const string IOS = "ios";
        /// <summary>
        /// Both values are lower case, so an ordinary == comparison against "iOS" or "Droid" would
        /// not match.
        /// </summary>
        public const string DROID = "droid";

        // Platform specific
        public const string ALERT_TO_SHOW = "alerttoshow";
        public const string BRANCH_TOOLKITID = "BRANCHTOOLKITID";
        public const string INSTALL_DATETIME = "INSTALL_DATETIME";

        public const string DISCLAIMER = "DISCLAIMER";
        public const string DISCLAIMER_ACCEPTED = "DISCLAIMER_ACCEPTED";

        /* static string fields */
        public static readonly double slidewidth = 50;
        /// <summary>
        /// String is System.String, the same type as string; it is the one use that needs the using
        /// directive at the top.
        /// </summary>
        public static readonly String TOGGLERIGHT = "TOGGLERIGHT";
        public static readonly string FEED_UPDATED = "FEED_UPDATED";

        public static readonly string FEED = "FEED";
        public static readonly string SETTINGS = "SETTINGS";

        /// <summary>
        /// These tags follow a START, PROGRESS and FINISHED naming pattern for the feed, settings,
        /// tool and toolkit downloads; settings and feed have no PROGRESS entry.
        /// </summary>
        public static readonly string MENU_ITEM_SELECTED = "MENU_ITEM_SELECTED";
        public static readonly string START_FEED_DOWNLOAD = "START_FEED_DOWNLOAD";
        public static readonly string START_SETTINGS_DOWNLOAD = "START_SETTINGS_DOWNLOAD";
        public static readonly string FINISHED_FEED_DOWNLOAD = "FINISHED_FEED_DOWNLOAD";

        public static readonly string FINISHED_SETTINGS_DOWNLOAD = "FINISHED_SETTINGS_DOWNLOAD";
        public static readonly string START_TOOL_DOWNLOAD = "START_TOOL_DOWNLOAD";
        public static readonly string START_TOOLKIT_DOWNLOAD = "START_TOOLKIT_DOWNLOAD";
        public static readonly string FINISHED_TOOL_DOWNLOAD = "FINISHED_TOOL_DOWNLOAD";
        public static readonly string FINISHED_TOOLKIT_DOWNLOAD = "FINISHED_TOOLKIT_DOWNLOAD";
        public static readonly string TOOL_DOWNLOAD_PROGRESS = "TOOL_DOWNLOAD_PROGRESS";
        public static readonly string TOOLKIT_DOWNLOAD_PROGRESS = "TOOLKIT_DOWNLOAD_PROGRESS";

        public static readonly string DIDROTATE = "DIDROTATE";
        public static readonly string LASTSELECTED_TOOLKITID = "LASTSELECTED_TOOLKITID";
        public static readonly string CURRENT_NODE = "CURRENT_NODE";
        public static readonly string CURRENT_NODE_ID = "CURRENT_NODE_ID";
        public static readonly string SCREEN_WIDTH = "SCREEN_WIDTH";
        public static readonly string SCREEN_HEIGHT = "SCREEN_HEIGHT";
        public static readonly string IS_PORTRAIT = "IS_PORTRAIT";

        /// <summary>
        /// The plural name suggests a list of ids, but the field itself only holds the key text.
        /// </summary>
        public static readonly string INSTALLING_IDS = "INSTALLING_IDS";
        public static readonly string PASSED_FIRST_SESSION = "PASSED_FIRST_SESSION";

        public static readonly string AUTO_DOWNLOAD_NODE_ID = "AUTO_DOWNLOAD_NODE_ID";
        public static readonly string AUTO_DOWNLOAD_SIZE = "AUTO_DOWNLOAD_SIZE";
    }
}
