/*
 * Top-level settings object: node identity fields, strings for authentication, storage, colors,
 * analytics and a notification hub, plus the toolkits, the alerts and one ToolOnline settings
 * entry.
 */
using System.Collections.Generic;

namespace midafen.Models
{
    public class RootObject
    {
        public int nodeid { get; set; }
        /// <summary>
        /// Typed as object, so these fields can hold a value of any type; callers must check the
        /// runtime type before using one.
        /// </summary>
        public object title { get; set; }
        public object alias { get; set; }
        public object domain { get; set; }
        public object key { get; set; }
        public object isdefault { get; set; }
        public object about { get; set; }
        public bool hassettings { get; set; }
        public int settingsversion { get; set; }
        public string AUTH_MODE { get; set; }
        /// <summary>
        /// The period values are strings, not numbers, so they must be parsed before use as
        /// minutes.
        /// </summary>
        public string TOKEN_EXPIRY_PERIOD_IN_MINUTES { get; set; }
        public string TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES { get; set; }
        public string ADAL_CLIENT_ID { get; set; }
        public string ADAL_RETURN_URI { get; set; }
        public string ADAL_AUTHORITY { get; set; }
        public string ADAL_RESOURCE_URI { get; set; }
        public string BASIC_AUTH_SIGNIN_URL { get; set; }
        public string BASIC_IDP_AUTH_SIGNIN_URL { get; set; }
        public string BASIC_AUTH_ACS_URL { get; set; }
        public string BASIC_AUTH_RETURN_URL { get; set; }
        public string BASIC_AUTH_COOKIE_NAME { get; set; }
        public string ADHOC_AUTH_API_URL { get; set; }
        public string AZURE_STORAGE_ACCOUNT_NAME { get; set; }
        public string AZURE_STORAGE_CONTAINER_NAME { get; set; }
        public string AZURE_SHAREDKEY_AUTHORIZATION_SCHEME { get; set; }
        public string AZURE_PRIMARY_ACCESSKEY { get; set; }
        public string AZURE_SECONDARY_ACCESSKEY { get; set; }
        /// <summary>
        /// Colors are plain strings with no format check in this class.
        /// </summary>
        public string MAIN_COLOR { get; set; }
        public string SECONDARY_COLOR { get; set; }
        public string ACTIONBUTTON_COLOR { get; set; }
        public string NAVBAR_COLOR { get; set; }
        public string BANNER_TEXT_COLOR { get; set; }
        public string PROGRESSBAR_COLOR { get; set; }
        public string GA_CODE { get; set; }
        public string GA_DISPATCH_PERIOD { get; set; }
        public string GA_ALLOW_TRACKING_KEY { get; set; }
        public string NOTIFICATIONHUB_CONNECTIONSTRING { get; set; }
        public string NOTIFICATIONHUB_PATH { get; set; }
        /// <summary>
        /// Each toolkit carries its own list of ToolOnline entries.
        /// </summary>
        public List<Models.Toolkit> toolkits { get; set; }
        public List<Models.Alert> alerts { get; set; }
        /// <summary>
        /// settings uses the ToolOnline shape, the same type as a downloadable tool entry.
        /// </summary>
        public Models.ToolOnline settings { get; set; }
    }
}
