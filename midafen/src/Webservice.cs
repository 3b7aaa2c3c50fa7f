/*
 * Static client for the feed server. GetData and GetAlerts fetch JSON over one shared HttpClient,
 * replace null lists and tags, save through the data repository, then publish events on the main
 * thread. The other calls fetch the disclaimer, post feedback or register a push token.
 * GetStringAsync adds the subscription header when one is configured and turns non-2xx answers
 * into null. Every public call catches and logs its own exceptions, then returns null, false or
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using midafen.Models;

namespace midafen
{
    /// <summary>
    /// Calls to the feed server. Errors are swallowed: callers retry or treat the result as "no
    /// change".
    /// </summary>
    public static class Webservice
    {
        /// <summary>
        /// One client reused by every call; a request taking over 30 seconds fails, and the caller
        /// logs the error.
        /// </summary>
        static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static string DisclaimerUrl => string.Format("https://{0}/disclaimer/", Constants.DOMAIN);
        static string FeedbackUrl => string.Format("https://{0}/feedback/", Constants.DOMAIN);
        static string RegisterUrl => string.Format("https://{0}/register/", Constants.DOMAIN);

        /// <summary>
        /// Fetches the feed, stores it and publishes FeedUpdatedEvent. A feed without toolkits is
        /// not stored.
        /// </summary>
        public static async Task GetData()
        {
            try
            {
                var json = await GetStringAsync(Constants.FEED_URL);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }
                var ro = JsonConvert.DeserializeObject<RootObject>(json);
                // An empty or unreadable feed, or one without toolkits, leaves the stored feed
                // untouched.
                if (ro == null || ro.toolkits == null || ro.toolkits.Count == 0)
                {
                    Log("GetData: feed has no toolkits");
                    return;
                }
                // Toolkits without tools get an empty list, so code reading tools never meets
                // null.
                foreach (var tk in ro.toolkits)
                {
                    if (tk.tools == null)
                    {
                        tk.tools = new List<ToolOnline>();
                    }
                }
                // The feed is saved to the database before the settings copy is set and the event
                // goes out, so listeners find the new data.
                await DependencyService.Get<IDataRepositoryService>().saveFeedToDatabase(ro);
                midafen.Helpers.Settings.Feed = ro;
                // Listeners are told on the main thread; nothing is published when no aggregator
                // exists.
                OnMainThread(() => App.eventAggregator?.GetEvent<FeedUpdatedEvent>().Publish());
            }
            catch (Exception ex)
            {
                Log($"GetData: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches the full alert list and stores it. id is an alert that stays visible even when
        /// it is not tagged for an installed toolkit.
        /// </summary>
        public static async Task GetAlerts(int id = 0)
        {
            // Another run is fetching the same list: wait for it, and only fetch again when a
            // particular alert is asked for.
            if (App.AreAlertsLoading)
            {
                // Waits up to 300 × 100 ms, about 30 seconds, for the other run. A plain call then
                // returns and relies on the other run's result. A call for a particular id fetches
                // again, unless the other run is still loading.
                for (int i = 0; i < 300 && App.AreAlertsLoading; i++)
                {
                    await Task.Delay(100);
                }
                if (id == 0 || App.AreAlertsLoading)
                {
                    return;
                }
            }
            // Set before the fetch and cleared in finally, so even an early return or an error
            // releases it.
            App.AreAlertsLoading = true;
            try
            {
                var json = await GetStringAsync(Constants.ALERT_FEED_URL);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }
                var alerts = JsonConvert.DeserializeObject<List<AlertObject>>(json);
                if (alerts == null)
                {
                    return;
                }
                // Null entries are dropped and missing tag ids become empty strings before saving.
                alerts = alerts.Where(a => a != null).ToList();
                foreach (var a in alerts)
                {
                    if (a.tagids == null)
                    {
                        a.tagids = "";
                    }
                }
                var repo = DependencyService.Get<IDataRepositoryService>();
                await repo.SaveAlertsToDatabase(alerts, id);
                // The count is read after saving, so the badge reflects the new list for the
                // current toolkit.
                var unread = await repo.getUnreadCount(App.ToolkitId);
                OnMainThread(() =>
                {
                    App.eventAggregator?.GetEvent<AlertsChangedEvent>().Publish();
                    App.eventAggregator?.GetEvent<UpdateAlertBadgeEvent>().Publish(new AlertBadgeModel { ToolkitId = App.ToolkitId, Count = unread });
                });
            }
            catch (Exception ex)
            {
                Log($"GetAlerts: {ex.Message}");
            }
            finally
            {
                App.AreAlertsLoading = false;
            }
        }

        /// <summary>
        /// The disclaimer HTML, or null when it cannot be fetched.
        /// </summary>
        public static async Task<string> GetDisclaimer()
        {
            try
            {
                return await GetStringAsync(DisclaimerUrl);
            }
            catch (Exception ex)
            {
                Log($"GetDisclaimer: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Posts the form as {"data": form} with the ###TAG### values filled in; true on a 2xx
        /// answer.
        /// </summary>
        public static async Task<bool> SendFeedback(FeedbackFormModel form)
        {
            try
            {
                var fs = DependencyService.Get<IFileService>();
                // ###TAG### placeholders in each non-empty tag value are filled in through the
                // file service; the form's values are changed in place.
                if (form.tags != null && fs != null)
                {
                    foreach (var t in form.tags)
                    {
                        if (!string.IsNullOrEmpty(t.value))
                        {
                            t.value = fs.ReplaceHashTags(t.value);
                        }
                    }
                }
                return await PostJsonAsync(FeedbackUrl, new formdata { data = form });
            }
            catch (Exception ex)
            {
                Log($"SendFeedback: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Registers the push token of this device with the backend.
        /// </summary>
        public static async Task RegisterForNotification(string token, string deviceId, string platform, string extra)
        {
            try
            {
                // The result is ignored here; PostJsonAsync has already logged any non-2xx answer.
                await PostJsonAsync(RegisterUrl, new { token = token, deviceId = deviceId, platform = platform, extra = extra });
            }
            catch (Exception ex)
            {
                Log($"RegisterForNotification: {ex.Message}");
            }
        }

        static async Task<string> GetStringAsync(string url)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The subscription key header is sent only when a key is configured.
                if (!string.IsNullOrEmpty(Constants.AZURE_MANAGEMENT_API_SUBSCRIPTION))
                {
                    request.Headers.Add(Common.KEY_AZURE_MANAGEMENT_API_SUBSCRIPTION, Constants.AZURE_MANAGEMENT_API_SUBSCRIPTION);
                }
                using (var response = await _client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Log($"GET {url}: {(int)response.StatusCode}");
                        // Non-2xx answers are logged and become null, which callers treat as no
                        // data.
                        return null;
                    }
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        static async Task<bool> PostJsonAsync(string url, object body)
        {
            var json = JsonConvert.SerializeObject(body);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await _client.PostAsync(url, content))
            {
                if (!response.IsSuccessStatusCode)
                {
                    Log($"POST {url}: {(int)response.StatusCode}");
                }
                return response.IsSuccessStatusCode;
            }
        }

        static void OnMainThread(Action action)
        {
            bool invoke;
            try
            {
                // IsInvokeRequired is false on the main thread, and the action then runs at once
                // and synchronously.
                invoke = Device.IsInvokeRequired;
            }
            catch (InvalidOperationException)
            {
                // Forms is not initialised: there is no main thread to go to.
                invoke = false;
            }
            if (invoke)
            {
                Device.BeginInvokeOnMainThread(action);
            }
            else
            {
                action();
            }
        }

        static void Log(string msg)
        {
            try
            {
                DependencyService.Get<IFileService>()?.ConsoleWrite($"Webservice {msg}");
            }
            catch (Exception)
            {
            }
        }
    }
}
