/*
 * Wraps the cross-platform key-value store in typed static properties for app state, such as
 * toolkit id, token expiry, disclaimer flags, auto-download values and a cached feed. Each
 * property reads its key with a fixed default when nothing is stored. The token members all derive
 * from TokenExpiryDate and the current clock. The feed is kept as JSON text through GetString and
 * SetString.
 */
using midafen.Models;
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System;

namespace midafen.Helpers
{
    public static class Settings
    {
        const string TokenExpiresKey = "token_expires_key";
        static readonly string SettingsDefault = string.Empty;
        const string SettingsKey = "settings_key";

        #region settings
        public static ISettings AppSettings => CrossSettings.Current;

        public static string GeneralSettings
        {
            get => AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
            set => AppSettings.AddOrUpdateValue(SettingsKey, value);
        }

        /// <summary>
        /// Toolkit Id to retrieve from the network
        /// One of the many instances - e.g. admin toolkit, NSW etc
        /// </summary>
        public static int ToolkitId
        {
            // Returns 0 when no toolkit has been stored.
            get => AppSettings.GetValueOrDefault($"TOOLKIT_ID", 0);
            set => AppSettings.AddOrUpdateValue($"TOOLKIT_ID", value);
        }

        public static void SetString(string key, string value)
        {
            AppSettings.AddOrUpdateValue(key, value);
        }
        
        /// <summary>
        /// If reading the key as a string throws, the key is read again as an int with default -1
        /// and that number is returned as text; a missing key gives "".
        /// </summary>
        public static string GetString(string key)
        {
            var returnValue = "";
            try
            { returnValue = AppSettings.GetValueOrDefault(key, ""); }
            catch(Exception ex)
            { returnValue = AppSettings.GetValueOrDefault(key, -1).ToString(); }

            return returnValue;
        }

        public static void SetInt(string key, int value)
        {
            AppSettings.AddOrUpdateValue(key, value);
        }

        public static int GetInt(string key)
        {
            // Returns -1 when the key is absent.
            return AppSettings.GetValueOrDefault(key, -1);
        }
        #endregion

        #region Sign On
        public static DateTime TokenExpiryDate
        {
            // With no stored value the default is yesterday, so a fresh install counts as expired.
            get => AppSettings.GetValueOrDefault(TokenExpiresKey, DateTime.Now.AddDays(-1));
            set => AppSettings.AddOrUpdateValue(TokenExpiresKey, value);
        }

        public static bool HasTokenExpired
        {
            get
            {
                // An expiry equal to DateTime.MinValue is treated as expired; otherwise a token
                // expiring at 10:30, checked at 10:00, leaves 30 minutes and is still valid.
                if (TokenExpiryDate != DateTime.MinValue)
                {
                    var min = (TokenExpiryDate - DateTime.Now).TotalMinutes;
                    if (min >= 0)
                        return false;
                    else
                        return true;
                }
                else
                    return true;
            }
        }

        //tell the app we're good when signing in
        public static bool PassedFirstSession
        {
            get => AppSettings.GetValueOrDefault(Common.PASSED_FIRST_SESSION, false);
            set => AppSettings.AddOrUpdateValue(Common.PASSED_FIRST_SESSION, value);
        }
        #endregion

        public static DateTime InstallDateTime
        {
            // Defaults to new DateTime(), which equals DateTime.MinValue, when never stored.
            get => AppSettings.GetValueOrDefault($"INSTALL_DATETIME", new DateTime());
            set => AppSettings.AddOrUpdateValue($"INSTALL_DATETIME", value);
        }

        public static int AutoDownloadNodeId
        {
            // -1 is returned when no node id has been stored.
            get => AppSettings.GetValueOrDefault(Common.AUTO_DOWNLOAD_NODE_ID,-1);
            set => AppSettings.AddOrUpdateValue(Common.AUTO_DOWNLOAD_NODE_ID, value);
        }

        public static string Disclaimer
        {
            get => AppSettings.GetValueOrDefault($"DISCLAIMER", "");
            set => AppSettings.AddOrUpdateValue($"DISCLAIMER", value);
        }

        public static bool DisclaimerAccepted
        {
            get => AppSettings.GetValueOrDefault($"DISCLAIMER_ACCEPTED", false);
            set => AppSettings.AddOrUpdateValue($"DISCLAIMER_ACCEPTED", value);
        }

        public static int AutoDownloadSize
        {
            get => AppSettings.GetValueOrDefault(Common.AUTO_DOWNLOAD_SIZE, -1);
            set => AppSettings.AddOrUpdateValue(Common.AUTO_DOWNLOAD_SIZE, value);
        }

        #region Alert Settings
        /// <summary>
        /// True once the clock passes expiry minus the warning period. With a 60-minute period,
        /// expiry at 12:00 and the time at 11:30, the warning time is 11:00, min is -30, and the
        /// reminder is due.
        /// </summary>
        public static bool IsReminderDue
        {
            get
            {
                if (TokenExpiryDate != DateTime.MinValue)
                {
                    var s = ConstantsService.GetConstant("TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES");

                    var alertTimeBeforeExpiry = Convert.ToInt32(ConstantsService.GetConstant("TOKEN_EXPIRY_WARNING_PERIOD_IN_MINUTES"));
                    alertTimeBeforeExpiry = alertTimeBeforeExpiry * -1; //must be negative to take effect
                    var warningTime = TokenExpiryDate.AddMinutes(alertTimeBeforeExpiry);
                    // The int cast truncates, so 0.9 minutes before the warning time gives 0 and
                    // already counts as due.
                    var min = (int)(warningTime - DateTime.Now).TotalMinutes;
                    //is the warning due within the next x minutes?
                    if (min > 0)
                    {
                        return false;
                    }
                    else
                        return true;
                }
                else
                    return false;
            }
        }

        public static string ExpireTime
        {
            get
            {
                var minutes = Convert.ToInt32(ConstantsService.GetConstant("TOKEN_EXPIRY_PERIOD_IN_MINUTES"));
                // Whole days come from integer division, so 3000 minutes reads as "2 days";
                // exactly 1440 reads "1 day"; anything less is given in minutes.
                if (minutes > 1440)
                {
                    var days = minutes / 1440;
                    return $"{days.ToString()} days";
                }
                else if (minutes == 1440)
                {
                    return $"1 day";
                }

                return $"{minutes.ToString()} minutes";
            }
        }

        public static string TimeRemaining
        {
            get
            {
                // Convert.ToInt32 rounds to the nearest minute; after expiry the count is
                // negative, for example "-5 minutes".
                var minutes = Convert.ToInt32((TokenExpiryDate - DateTime.Now).TotalMinutes);
                if (minutes > 1440)
                {
                    var days = minutes / 1440;
                    return $"{days.ToString()} days";
                }
                else if (minutes == 1440)
                {
                    return $"1 day";
                }

                return $"{minutes.ToString()} minutes";
            }
        }
        #endregion

        /// <summary>
        /// Stored as JSON under Common.FEED; a missing or empty value yields null instead of a
        /// deserialized object.
        /// </summary>
        public static RootObject Feed
        {
            get
            {
                var json = GetString(Common.FEED);
                RootObject feed = null;
                if (!string.IsNullOrEmpty(json))
                {
                    feed = JsonConvert.DeserializeObject<RootObject>(json);
                }

                return feed;
            }
            set
            {
                // The value is serialized twice, once for the emptiness test and once for storing.
                if(!string.IsNullOrEmpty(JsonConvert.SerializeObject(value)))
                    SetString(Common.FEED, JsonConvert.SerializeObject(value));
            }
        }
    }
}
