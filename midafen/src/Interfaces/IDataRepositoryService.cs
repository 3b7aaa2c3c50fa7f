/*
 * Declares the async storage contract that shared code calls: key and value strings, notes, tools
 * and toolkits, pins, alerts, search, access keys and the side menu data. Every member returns a
 * Task, so callers await it, or use AsyncHelpers.RunSync when they must block. Many members take a
 * toolkit id to limit results to that toolkit.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using midafen.Models;

namespace midafen
{
    /// <summary>
    /// The public members of DataRepositoryService, without the ones that take a SQLiteConnection.
    /// </summary>
    public interface IDataRepositoryService
    {
        Task<string> getKeyValuePair(string key);
        Task<string> setKeyValuePair(string _key, string _value);
        Task deleteKeyValueAsync(string key);

        Task<Note> getNoteAsync(string key);
        Task<List<Note>> getAllNotesAsync();
        Task addNoteAsync(string _key, string _value, string _title, string _url);
        Task deleteNoteAsync(string key);
        Task deleteNoteByToolkitAsync(int toolkitid);

        Task<List<Tool>> getAllToolsAsync();
        Task<List<Tool>> getInstalledToolsForToolkitAsync(int toolkitid);
        Task<List<ToolkitDownloadCellModel>> getToolkitsForDownloadAsync();
        Task<int> GetInstalledToolCount(int toolkitid);
        Task<List<ToolOnline>> getToolOnlinesByToolkitIdAsync(int toolkitid);
        Task<ToolOnline> getToolOnlinesByIdAsync(int toolid);
        Task<int> GetToolkitNeedUpdateCount(int toolkitid);
        Task<string> getToolOnlinesFilenameAsync(int toolid);
        Task<bool> IsToolUptodate(int toolid);
        Task<List<MenuListItem>> getSettingsItemsAsync();
        Task InsertTool(Tool tool);
        Task insertNodes(List<Node> nodes);
        Task insertSettingsNodes(List<Node> nodes);
        /// <summary>
        /// Callers that omit the last two arguments get nodeid 0 and the table name "Node".
        /// </summary>
        Task<string> getHtmlAsync(string url, int nodeid = 0, string tablename = "Node");
        Task<Node> getNodeAsync(string url, int nodeid = 0);
        Task DeleteToolkitAsync(int toolkitid);

        Task<bool> PinExist(int nodeid, string url);
        Task<Pin> GetPinById(int id);
        Task AddPin(int nodeid, string url, string title);
        Task DeletePinById(int id);
        Task DeletePin(int nodeid, string url);
        Task<List<Pin>> getAllPinsAsync();

        Task updateAlerts(RootObject ro);
        Task<List<Alert>> getAllAlertsByToolkitIdAsync(int toolkitid);
        Task<List<Alert>> GetAllAlertsAsync();
        Task<Alert> getAlertByIdAsync(int id);
        Task markasReadAlertAsync(int id);
        Task markasDeleteAlertAsync(int id);
        Task<int> getUnreadCount(int toolkitid);
        Task<bool> hasAlertsForToolkitIdAsync(int toolkitid);
        Task<bool> HasAlertsIncludingDeleted();

        Task<List<SearchResultItem>> SearchAsync(string searchterm, int toolkitid);

        Task<bool> IsLockedAsync(int toolkitid);
        Task<List<Toolkit>> GetToolkits();
        Task<List<string>> GetInstalledToolkitIds();
        Task<bool> CheckAccessKeyAsync(string accesskey, int toolkitid);
        Task InsertAccessKeyAsync(string accesskey, int toolkitid);
        Task DeleteAccessKey(int toolkitid);

        Task saveFeedToDatabase(RootObject ro);
        /// <summary>
        /// The id defaults to 0 when the caller omits it.
        /// </summary>
        Task SaveAlertsToDatabase(List<AlertObject> ao, int id = 0);

        Task<int> GetToolkitCount();
        Task<Toolkit> GetToolkit(int toolkitid);
        /// <summary>
        /// Returns a Xamarin.Forms ImageSource, ready to set on an Image.
        /// </summary>
        Task<ImageSource> GetIconToolId(int toolid);
        /// <summary>
        /// An ObservableCollection lets a bound list see later additions and removals.
        /// </summary>
        Task<ObservableCollection<GroupedMenuListItem>> GetMenuDataAsync();
        Task<List<MenuListItem>> GetPinsAndNotesForMenu();
        Task<List<MenuListItem>> GetToolkitsForMenu();
    }
}
