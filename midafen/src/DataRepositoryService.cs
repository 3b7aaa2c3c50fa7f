/*
 * Stores and reads the app's local SQLite data through the shared async connection App.Connection.
 * That data covers persisted settings, notes, pins, alerts, online and installed tools, toolkits,
 * content nodes and a full-text search table named pages. Feed data comes in through
 * saveFeedToDatabase and SaveAlertsToDatabase, and tool content through InsertTool and
 * insertNodes. Read methods turn rows into menu, download-list and search-result models.
 * Multi-statement writes run inside RunInTransactionAsync, whose synchronous SQLiteConnection is
 * passed down to helpers such as insertNodes, clearToolData and addFTSdataConnection. Every node
 * those helpers write also refreshes its pages row.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Xamarin.Forms;
using SQLite;
using midafen.Models;

namespace midafen
{
	public class DataRepositoryService : IDataRepositoryService
	{
		Cache _cache;

		/// <summary>
		/// Every method reads App.Connection directly, so it has to be set before any call; this
		/// constructor only starts the platform database initialisation when it is still null, and
		/// does not wait for that task.
		/// </summary>
		public DataRepositoryService()
		{
            _cache = new Cache();
			if (App.Connection == null)
			{
				DependencyService.Get<IDatabaseService>().InitialiseAsync();
			}
		}

		#region key-value pairs
		// Key - Value Pairs
		// use for settings that need to persist

		public async System.Threading.Tasks.Task<string> getKeyValuePair(string key)
		{
			// The result stays empty for a null or empty key, for a missing row, and for any
			// exception, because the catch block swallows errors.
			var res = "";
			try
			{
				if (!string.IsNullOrEmpty(key))
				{
					var _kv = await App.Connection.Table<KeyValue>().Where(t => t.key == key).FirstOrDefaultAsync();
					if (_kv != null)
					{
						res = _kv.value;
					}
				}
			}
			catch (Exception)
			{
			}
			return res;
		}

		/// <summary>
		/// Upserts one setting and returns "saved" only if the transaction body ran. An empty key
		/// or value, or any exception, writes nothing and returns an empty string. A setting
		/// therefore cannot be cleared through this method, only removed with deleteKeyValueAsync.
		/// </summary>
		public async System.Threading.Tasks.Task<string> setKeyValuePair(string _key, string _value)
		{
			var res = "";
			try
			{
				if (!string.IsNullOrEmpty(_key) && !string.IsNullOrEmpty(_value))
				{
					// REPLACE INTO deletes a row that conflicts on a unique key before inserting
					// the new one, so a repeated key overwrites instead of adding a second row.
					var sql = "REPLACE INTO KeyValue(key,value) VALUES (@key,@value);";
					await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
					{
						var cmd = conn.CreateCommand(sql);
						cmd.Bind("@key", _key);
						cmd.Bind("@value", _value);
						cmd.ExecuteNonQuery();
						res = "saved";
					});
				}
			}
			catch (Exception)
			{
			}
			return res;
		}

		/// <summary>
		/// An empty key does nothing. Unlike the getter and setter, database errors propagate to
		/// the caller.
		/// </summary>
		public async System.Threading.Tasks.Task deleteKeyValueAsync(string key)
		{
			if (!string.IsNullOrEmpty(key))
			{
				await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
				{
					var cmd = conn.CreateCommand("DELETE FROM KeyValue WHERE key=@key;");
					cmd.Bind("@key", key);
					cmd.ExecuteNonQuery();
				});
			}
		}
		#endregion

		#region Notes
		/// <summary>
		/// Returns null for an empty key or when no note has that key; errors are rethrown.
		/// </summary>
		public async System.Threading.Tasks.Task<Note> getNoteAsync(string key)
		{
			Note _note = null;
			try
			{
				if (!string.IsNullOrEmpty(key))
				{
					_note = await App.Connection.Table<Note>().Where(t => t.key == key).FirstOrDefaultAsync();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return _note;
		}

		public async System.Threading.Tasks.Task<List<Note>> getAllNotesAsync()
		{
			return await App.Connection.Table<Note>().ToListAsync();
		}

		/// <summary>
		/// Keeps at most one note per key by deleting any existing one first. The delete and the
		/// insert are separate calls rather than one transaction.
		/// </summary>
		public async System.Threading.Tasks.Task addNoteAsync(string _key, string _value, string _title, string _url)
		{
			await deleteNoteAsync(_key);
			// A 14-digit local timestamp sorts chronologically as text, and GetPinsAndNotesForMenu
			// parses it as a long to compare note and pin dates.
			var _date = DateTime.Now.ToString("yyyyMMddHHmmss");
			int _nodeid = -1;
			// The key doubles as a node id when it parses to a positive integer. For example, key
			// "42" gives nodeid 42, while "abc" or "0" gives -1. With -1 and an empty url,
			// getNodeAsync returns null.
			int.TryParse(_key, out _nodeid);
			if (_nodeid < 1)
			{
				_nodeid = -1;
			}
			// A page opened from the menu can belong to another toolkit than the open one.
			Node _node = await getNodeAsync("", _nodeid);
			// When no node is found, the note is filed under the toolkit currently open in
			// App.ToolkitId.
			Note _n = new Note
			{
				nodeid = _nodeid,
				url = _url,
				title = _title,
				key = _key,
				value = _value,
				toolkitid = _node != null ? _node.toolkitid : App.ToolkitId,
				date = _date
			};
			await App.Connection.InsertAsync(_n);
		}

		public async System.Threading.Tasks.Task deleteNoteAsync(string key)
		{
			if (!string.IsNullOrEmpty(key))
			{
				await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
				{
					var sql = "DELETE FROM Note WHERE key=@key;";
					var cmd = conn.CreateCommand(sql);
					cmd.Bind("@key", key);
					cmd.ExecuteNonQuery();
				});
			}
		}

		/// <summary>
		/// Removes every note of a toolkit in one statement; the toolkit id is bound as a
		/// parameter.
		/// </summary>
		public async System.Threading.Tasks.Task deleteNoteByToolkitAsync(int toolkitid)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				var sql = "DELETE FROM Note WHERE toolkitid=@toolkitid;";
				var cmd = conn.CreateCommand(sql);
				cmd.Bind("@toolkitid", toolkitid);
				cmd.ExecuteNonQuery();
			});
		}
		#endregion

		#region Tool
		public async System.Threading.Tasks.Task<List<Tool>> getAllToolsAsync()
		{
			// Installed tools come back ordered by their sortorder column, across all toolkits.
			return await App.Connection.Table<Tool>().OrderBy(x => x.sortorder).ToListAsync();
		}

		public async System.Threading.Tasks.Task<List<Tool>> getInstalledToolsForToolkitAsync(int toolkitid)
		{
			return await App.Connection.Table<Tool>().Where(x => x.toolkitid == toolkitid).OrderBy(x => x.sortorder).ToListAsync();
		}
		#endregion

		#region Toolkit
		/// <summary>
		/// Builds one download-list row per toolkit that has at least one online tool, in Toolkit
		/// sortorder. Each row combines the lock state, the installed and online tool counts, and a
		/// human-readable size.
		/// </summary>
		public async System.Threading.Tasks.Task<List<ToolkitDownloadCellModel>> getToolkitsForDownloadAsync()
		{
			//get a list of toolkits that have tools available to download
			var _tmp = new List<ToolkitDownloadCellModel>();
			try
			{
				string _query = @"SELECT * FROM Toolkit ORDER BY sortorder ASC;";
				var _toolkits = (await App.Connection.QueryAsync<Toolkit>(_query)).ToList();
				foreach (var tk in _toolkits)
				{
					bool _islocked = false;
					if (!string.IsNullOrEmpty(tk.key))
					{
						// Only toolkits with a key can be locked. IsLockedAsync reports locked
						// until an accepted access key for that toolkit is stored.
						_islocked = await IsLockedAsync(tk.nodeid);
					}
					string toolonlinequery = String.Format(@"SELECT COUNT(nodeid) FROM ToolOnline WHERE toolkitid = {0};", (tk.nodeid).ToString());
					var installedcount = await GetInstalledToolCount(tk.nodeid);
					var totaltoolcount = await App.Connection.ExecuteScalarAsync<int>(toolonlinequery);
					bool installed = (installedcount > 0 ? true : false);
					// Counts tools not yet installed, not version differences. For example, 5
					// online and 3 installed tools give 2.
					int updatecount = totaltoolcount - installedcount;
					string _size = "";
					// Sizes under 1,000,000 bytes are shown in KB and larger ones in MB, using
					// 1024-based divisors and banker's rounding of the decimal. For example,
					// 999,999 bytes gives 977KB, and 1,000,000 bytes gives 1MB (0.95 rounded).
					if (tk.size < 1000000)
					{
						_size = Math.Round(((decimal)tk.size / 1024), 0).ToString() + "KB";
					}
					else
					{
						_size = Math.Round(((decimal)tk.size / (1024 * 1024)), 0).ToString() + "MB";
					}
					//only show toolkits with online tools
					if (totaltoolcount > 0)
					{
						_tmp.Add(new ToolkitDownloadCellModel
						{
							Title = tk.title,
							Id = tk.nodeid,
							IsLocked = _islocked,
							UpdateCount = updatecount,
							SortOrder = tk.sortorder,
							Installed = installed,
							Progress = 0,
							Size = _size
						});
					}
				}
			}
			catch (Exception ex)
			{
				// On any error the message is logged and the rows collected so far are returned.
				DependencyService.Get<IFileService>().ConsoleWrite($"Error: {ex.Message}");
			}
			return _tmp;
		}
		/// <summary>
		/// Counts Tool rows of the toolkit, meaning installed tools, whatever their version.
		/// </summary>
		public async System.Threading.Tasks.Task<int> GetInstalledToolCount(int toolkitid)
		{
			string _query = String.Format(@"SELECT COUNT(nodeid) FROM Tool WHERE toolkitid = {0};", (toolkitid).ToString());
			return await App.Connection.ExecuteScalarAsync<int>(_query);
		}

		/// <summary>
		/// Returns an empty list rather than null when no online tools match, ordered by sortorder.
		/// </summary>
		public async System.Threading.Tasks.Task<List<ToolOnline>> getToolOnlinesByToolkitIdAsync(int toolkitid)
		{
			var _tmp = new List<ToolOnline>();
			string _query = String.Format(@"SELECT * FROM ToolOnline WHERE toolkitid = {0} ORDER BY sortorder ASC;", (toolkitid).ToString());
			var _res = await App.Connection.QueryAsync<ToolOnline>(_query);

			if (_res != null)
			{
				foreach (ToolOnline t in _res)
				{
					_tmp.Add(t);
				}
			}
			return _tmp;
		}
		/// <summary>
		/// Returns null when no online tool has that node id.
		/// </summary>
		public async System.Threading.Tasks.Task<ToolOnline> getToolOnlinesByIdAsync(int toolid)
		{
			string _query = String.Format(@"SELECT * FROM ToolOnline WHERE nodeid = {0};", (toolid).ToString());
			ToolOnline tool = null;
			var _res = await App.Connection.QueryAsync<ToolOnline>(_query);
			if (_res != null)
			{
				tool = _res.FirstOrDefault();
			}
			return tool;
		}
		/// <summary>
		/// Update count is the number of online tools minus those whose installed version equals
		/// the online version. For example, 5 online tools with 4 installed, of which 3 match,
		/// gives 2: one outdated and one missing.
		/// </summary>
		public async System.Threading.Tasks.Task<int> GetToolkitNeedUpdateCount(int toolkitid)
		{
			string _query = String.Format(@"SELECT COUNT(nodeid) FROM ToolOnline WHERE toolkitid = {0};", (toolkitid).ToString());
			string _query1 = String.Format(@"SELECT COUNT(ToolOnline.nodeid) FROM ToolOnline INNER JOIN Tool ON ToolOnline.nodeid = Tool.nodeid WHERE ToolOnline.toolkitid = {0} AND ToolOnline.version = Tool.version;", (toolkitid).ToString());
			var totaltoolcount = await App.Connection.ExecuteScalarAsync<int>(_query);
			var installedcount = await App.Connection.ExecuteScalarAsync<int>(_query1);
			return totaltoolcount - installedcount;
		}

		/// <summary>
		/// A non-positive tool id skips the query and returns the fixed archive name used for the
		/// settings package. Otherwise the tool's downloadurl column is returned.
		/// </summary>
		public async System.Threading.Tasks.Task<string> getToolOnlinesFilenameAsync(int toolid)
		{
			string _query = "";
			string url = "";
			if (toolid > 0)
			{
				_query = String.Format(@"SELECT downloadurl FROM ToolOnline WHERE nodeid = {0};", (toolid).ToString());
				url = await App.Connection.ExecuteScalarAsync<string>(_query);
			}
			else
			{
				url = "settings.zip";
			}
			return url;
		}

		/// <summary>
		/// Returns false when the tool is not installed or has no online entry in its toolkit.
		/// Otherwise the installed version, converted to int, must equal the online version.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> IsToolUptodate(int toolid)
		{
			bool _isuptodate = false;
			//check the local(installed) version against what is on the server
			var tool = await App.Connection.Table<Tool>().Where(t => t.nodeid == toolid).FirstOrDefaultAsync();
			if (tool != null)
			{
				var toolkitid = tool.toolkitid;
				var online = (await getToolOnlinesByToolkitIdAsync(toolkitid)).Where(x => x.nodeid == toolid).FirstOrDefault();
				if (online != null && online.version == Convert.ToInt32(tool.version))
				{
					_isuptodate = true;
				}
			}

			return _isuptodate;
		}
		#endregion

		#region Settings
		/// <summary>
		/// Maps nodes of type appMenuItem and appDisclaimer into Settings-section menu items,
		/// ordered by sortorder, with a zero badge count.
		/// </summary>
		public async System.Threading.Tasks.Task<List<MenuListItem>> getSettingsItemsAsync()
		{
			var _tmp = new List<MenuListItem>();
			try
			{
				String _query = @"SELECT * FROM Node WHERE type IN ('appMenuItem','appDisclaimer') ORDER BY sortorder ASC;";
				var _result = await App.Connection.QueryAsync<Node>(_query);
				if (_result != null)
				{
					foreach (Node n in _result)
					{
						_tmp.Add(new MenuListItem
						{
							Name = n.title,
							sortorder = n.sortorder,
							Id = n.nodeid,
							Section = Section.Settings.ToString(),
							count = 0
						});
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return _tmp;
		}
		#endregion

		#region InsertToolkit

		/// <summary>
		/// Runs the whole install in one transaction, so an exception rolls back the deletes and
		/// inserts together.
		/// </summary>
		public async System.Threading.Tasks.Task InsertTool(Tool tool)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				insertToolData(conn, tool);
			});
		}

		/// <summary>
		/// Old Node and pages rows of the tool are deleted first, so nodes missing from the new
		/// version do not linger. The tool is then stored both in Tool and as a Node whose toolid
		/// is its own nodeid. That lets getNodeAsync and getHtmlAsync find its page, and lets
		/// clearToolData remove it with the rest.
		/// </summary>
		private void insertToolData(SQLiteConnection conn, Tool tool)
		{
			var cmd = conn.CreateCommand(String.Format(@"DELETE FROM Node WHERE toolid = {0};", tool.nodeid));
			cmd.ExecuteNonQuery();
			cmd = conn.CreateCommand(String.Format(@"DELETE FROM pages WHERE toolid = {0};", tool.nodeid));
			cmd.ExecuteNonQuery();

			conn.InsertOrReplace(tool);

			var toolnode = new Node
			{
				nodeid = tool.nodeid,
				title = tool.title,
				html = tool.html,
				url = tool.url,
				toolid = tool.nodeid,
				toolkitid = tool.toolkitid,
				searchkeywords = tool.searchkeywords,
				ignoresearch = tool.ignoresearch
			};
			conn.InsertOrReplace(toolnode);
			// Indexes the tool's own page for search under the same rules as its child nodes.
			addFTSdataConnection(conn, toolnode.ignoresearch, toolnode.nodeid, toolnode.toolkitid, toolnode.toolid, toolnode.title, toolnode.searchkeywords, toolnode.html);

			//resourcesnodes
			if (tool.resourcesnodes != null && tool.resourcesnodes.Count > 0)
			{
				// Resource nodes and regular nodes go through the same recursive insert, resources
				// first.
				insertNodes(conn, tool.resourcesnodes);
			}

			//nodes
			if (tool.nodes != null && tool.nodes.Count > 0)
			{
				insertNodes(conn, tool.nodes);
			}
		}

		/// <summary>
		/// Walks the node tree depth-first, upserting each node by primary key and indexing it
		/// before its children. Recursion depth equals tree depth. All writes use the caller's
		/// connection, so they share the caller's transaction.
		/// </summary>
		public void insertNodes(SQLiteConnection conn, List<Node> nodes)
		{
			foreach (Node node in nodes)
			{
				conn.InsertOrReplace(node);
				addFTSdataConnection(conn, node.ignoresearch, node.nodeid, node.toolkitid, node.toolid, node.title, node.searchkeywords, node.html);

				//sub nodes
				if (node.nodes != null && node.nodes.Count > 0)
				{
					insertNodes(conn, node.nodes);
				}
            }
		}

		/// <summary>
		/// Wraps the recursive insert in its own transaction for callers that hold no connection.
		/// </summary>
		public async System.Threading.Tasks.Task insertNodes(List<Node> nodes)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				insertNodes(conn, nodes);
			});
		}

		/// <summary>
		/// Only rows of type appMenuItem are deleted before the new settings nodes are written.
		/// Other node types, such as appDisclaimer, are overwritten by primary key through
		/// InsertOrReplace.
		/// </summary>
		public async System.Threading.Tasks.Task insertSettingsNodes(List<Node> nodes)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				//delete old setting entries
				var cmd = conn.CreateCommand(@"DELETE FROM NODE WHERE type =  @p1;");
				cmd.Bind("@p1", @"appMenuItem");
				cmd.ExecuteNonQuery();
				insertNodes(conn, nodes);
				conn.Commit();
			});
		}

		#endregion

		#region RetrieveToolkit
		/// <summary>
		/// Looks up by nodeid when it is positive, otherwise by url. For example, ("x", 12) queries
		/// nodeid 12 and ignores "x". The table name is placed into the SQL text, while the lookup
		/// value is bound as a ? parameter. An empty tablename falls back to Node.
		/// </summary>
		public async System.Threading.Tasks.Task<string> getHtmlAsync(string url, int nodeid = 0, string tablename="Node")
		{
			var html = "";
			var _query = "";

			var _tablename = "Node";
			if (!string.IsNullOrEmpty(tablename))
			{
				_tablename = tablename;
			}
			object[] _args = { url };
			_query = String.Format(@"SELECT html FROM {0} WHERE url = ?;", _tablename);
			if (nodeid > 0)
			{
				_query = String.Format(@"SELECT html FROM {0} WHERE nodeid = ?;", _tablename);
				_args = new object[] { nodeid };
			}
			var _res = await App.Connection.ExecuteScalarAsync<string>(_query, _args);
			if (!string.IsNullOrEmpty(_res))
			{
				html = _res;
			}
			// A missing row or empty html yields the stored 404 page constant, never an empty
			// string.
			if (string.IsNullOrEmpty(html))
			{
				// get 404 error
				html = ConstantsService.GetConstant("KEY_ERROR404");
			}
			return html;
		}
		/// <summary>
		/// nodeid takes precedence over url. With a non-positive id and an empty url, no query runs
		/// and null is returned.
		/// </summary>
		public async System.Threading.Tasks.Task<Node> getNodeAsync(string url, int nodeid = 0)
		{
			Node _tmp = null;
			if (nodeid > 0)
			{
				_tmp = await App.Connection.Table<Node>().Where(t => t.nodeid == nodeid).FirstOrDefaultAsync();
			}
			else if (!string.IsNullOrEmpty(url))
			{
				_tmp = await App.Connection.Table<Node>().Where(t => t.url == url).FirstOrDefaultAsync();
			}
			return _tmp;
		}
		#endregion

		#region DeleteToolkit
		/// <summary>
		/// Tool ids are read before the transaction. Inside it, each tool's pages, Tool and Node
		/// rows are cleared, then the toolkit's access keys, pins, notes, alerts and remaining Tool
		/// rows. The Toolkit row itself stays; saveFeedToDatabase replaces that table wholesale.
		/// </summary>
		public async System.Threading.Tasks.Task DeleteToolkitAsync(int toolkitid)
		{
			string _query = String.Format(@"SELECT nodeid FROM Tool WHERE toolkitid = {0};", toolkitid);
			var _tools = await App.Connection.QueryAsync<Tool>(_query);
			var toolslist = _tools.ToList();
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				foreach (Tool _tool in toolslist)
				{
					clearToolData(conn, _tool.nodeid);
				}
				//remove accesskey cache
				var cmd = conn.CreateCommand(@"DELETE FROM AccessKey WHERE toolkitid =  @p1;");
				cmd.Bind("@p1", toolkitid);
				cmd.ExecuteNonQuery();
				//remove pin cache
				var cmdpin = conn.CreateCommand(@"DELETE FROM Pin WHERE toolkitid = @p1;");
				cmdpin.Bind("@p1", toolkitid);
				cmdpin.ExecuteNonQuery();
				//remove notes cache
				var cmdnote = conn.CreateCommand(@"DELETE FROM Note WHERE toolkitid = @p1;");
				cmdnote.Bind("@p1", toolkitid);
				cmdnote.ExecuteNonQuery();
				//remove alerts cache
				var cmdalert = conn.CreateCommand(@"DELETE FROM Alert WHERE toolkitid = @p1;");
				cmdalert.Bind("@p1", toolkitid);
				cmdalert.ExecuteNonQuery();
				//remove tools
				var cmdtool = conn.CreateCommand(@"DELETE FROM Tool WHERE toolkitid = @p1;");
				cmdtool.Bind("@p1", toolkitid);
				cmdtool.ExecuteNonQuery();

			});
			// After the transaction, any saved selection pointing at the removed toolkit is reset:
			// ToolkitId to 0 and the last selected id to -1.
			if (toolkitid == midafen.Helpers.Settings.ToolkitId)
			{
				midafen.Helpers.Settings.ToolkitId = 0;
			}
			if (toolkitid == ConstantsService.GetLastSelectedToolkitId())
			{
				ConstantsService.SetLastSelectedToolkitId(-1);
			}
		}

		/// <summary>
		/// Uses the caller's connection, so it joins the caller's transaction. The Node delete also
		/// removes the tool's own page node, because insertToolData stores it with toolid equal to
		/// its nodeid.
		/// </summary>
		public void clearToolData(SQLiteConnection conn, int toolid)
		{
			//remove pages
			var cmd1 = conn.CreateCommand(@"DELETE FROM pages WHERE toolid =  @p1;");
			cmd1.Bind("@p1", toolid);
			cmd1.ExecuteNonQuery();
			//remove tool nodes
			var cmd2 = conn.CreateCommand(@"DELETE FROM Tool WHERE nodeid = @p1;");
			cmd2.Bind("@p1", toolid);
			cmd2.ExecuteNonQuery();
			//remove nodes
			var cmd3 = conn.CreateCommand(@"DELETE FROM Node WHERE toolid = @p1;");
			cmd3.Bind("@p1", toolid);
			cmd3.ExecuteNonQuery();
		}
		#endregion

		#region Pin
		/// <summary>
		/// When both arguments are given, the url count overwrites the nodeid count and decides the
		/// result. For example, a pin matching nodeid 5 but not the url returns false.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> PinExist(int nodeid, string url)
		{
			int _cnt = 0;
			if (nodeid > 0)
			{//use nodeid
				string _query = String.Format(@"SELECT COUNT(id) FROM Pin WHERE nodeid = {0};", (nodeid).ToString());
				_cnt = await App.Connection.ExecuteScalarAsync<int>(_query);
			}
			if (!string.IsNullOrEmpty(url))
			{//use url
				string _query = @"SELECT COUNT(id) FROM Pin WHERE url = ?;";
				_cnt = await App.Connection.ExecuteScalarAsync<int>(_query, url);
			}
			return _cnt > 0 ? true : false;
		}

		/// <summary>
		/// A non-positive id returns null without a query.
		/// </summary>
		public async System.Threading.Tasks.Task<Pin> GetPinById(int id)
		{
			Pin _pin = null;
			if (id > 0)
			{ //use id
				_pin = await App.Connection.Table<Pin>().Where(t => t.id == id).FirstOrDefaultAsync();
			}
			return _pin;
		}

		/// <summary>
		/// Deleting by url and by nodeid first keeps one pin per page. The toolkit is taken from
		/// the node, or from App.ToolkitId when the node is unknown.
		/// </summary>
		public async System.Threading.Tasks.Task AddPin(int nodeid, string url, string title)
		{
			await DeletePin(nodeid, url);
			var _date = DateTime.Now.ToString("yyyyMMddHHmmss");
			Node _node = await getNodeAsync("", nodeid);
			Pin _pin = new Pin
			{
				nodeid = nodeid,
				url = url,
				title = title,
				date = _date,
				toolkitid = _node != null ? _node.toolkitid : App.ToolkitId
			};
			await App.Connection.InsertAsync(_pin);
		}

		public async System.Threading.Tasks.Task DeletePinById(int id)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				if (id > 0)
				{
					var cmd = conn.CreateCommand("DELETE FROM Pin WHERE id=@id;");
					cmd.Bind("@id", id);
					cmd.ExecuteNonQuery();
				}
			});
		}
		/// <summary>
		/// Each condition deletes separately, so pins matching either the url or the positive
		/// nodeid are removed.
		/// </summary>
		public async System.Threading.Tasks.Task DeletePin(int nodeid, string url)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				if (!string.IsNullOrEmpty(url))
				{
					var cmd = conn.CreateCommand("DELETE FROM Pin WHERE url=@url;");
					cmd.Bind("@url", url);
					cmd.ExecuteNonQuery();
				}
				if (nodeid > 0)
				{
					var cmd = conn.CreateCommand("DELETE FROM Pin WHERE nodeid=@nodeid;");
					cmd.Bind("@nodeid", nodeid);
					cmd.ExecuteNonQuery();
				}
			});
		}

		public async System.Threading.Tasks.Task<List<Pin>> getAllPinsAsync()
		{
			// Newest first, because the 14-digit date text sorts chronologically.
			string _query = "SELECT * FROM Pin ORDER BY date DESC;";
			var _result = await App.Connection.QueryAsync<Pin>(_query);
			return _result.ToList();
		}
		#endregion

		#region Alerts
		/// <summary>
		/// For each alert, an existing row is updated in place. Otherwise an id-only row is
		/// inserted and then filled by the same UPDATE. Either way the read and deleted columns are
		/// never written here, so a user's read or dismissed state survives a refresh.
		/// </summary>
		public async System.Threading.Tasks.Task updateAlerts(RootObject ro)
		{
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				foreach (Toolkit toolkit in ro.toolkits)
				{
					foreach (Alert a in toolkit.alerts)
					{
						var cnt = conn.CreateCommand(@"SELECT COUNT(id) FROM Alert WHERE id=@id;");
						cnt.Bind("@id", a.id);
						var _cnt = cnt.ExecuteScalar<int>();
						if (_cnt > 0)
						{
							var cmd = conn.CreateCommand(@"UPDATE Alert SET toolkitid = @toolkitid, title=@title, description=@description, html=@html, date=@date, sortorder=@sortorder WHERE id = @id;");
							cmd.Bind("@id", a.id);
							cmd.Bind("@toolkitid", a.toolkitid);
							cmd.Bind("@title", a.title);
							cmd.Bind("@description", a.description);
							cmd.Bind("@html", a.html);
							cmd.Bind("@date", a.date);
							cmd.Bind("@sortorder", a.sortorder);
							cmd.ExecuteNonQuery();
						}
						else
						{
							var c = conn.CreateCommand(@"INSERT OR REPLACE INTO Alert(id) VALUES(@id);");
							c.Bind("@id", a.id);
							c.ExecuteNonQuery();
							var cmd = conn.CreateCommand(@"UPDATE Alert SET toolkitid = @toolkitid, title=@title, description=@description, html=@html, date=@date, sortorder=@sortorder WHERE id = @id;");
							cmd.Bind("@id", a.id);
							cmd.Bind("@toolkitid", a.toolkitid);
							cmd.Bind("@title", a.title);
							cmd.Bind("@description", a.description);
							cmd.Bind("@html", a.html);
							cmd.Bind("@date", a.date);
							cmd.Bind("@sortorder", a.sortorder);
							cmd.ExecuteNonQuery();
						}
					}
				}
			});
		}

		public async System.Threading.Tasks.Task<List<Alert>> getAllAlertsByToolkitIdAsync(int toolkitid)
		{
			// Soft-deleted alerts are hidden, with NULL counted as not deleted. Descending
			// sortorder puts newest first, since SaveAlertsToDatabase stores the date as a
			// year-month-day integer there.
			string _query = String.Format(@"SELECT * FROM Alert WHERE toolkitid = {0} AND (deleted =0 OR deleted IS NULL) ORDER BY sortorder DESC;", toolkitid.ToString());
			var _result = await App.Connection.QueryAsync<Alert>(_query);
			return _result.ToList();
		}
		/// <summary>
		/// Lists every non-deleted alert, highest id first.
		/// </summary>
		public async System.Threading.Tasks.Task<List<Alert>> GetAllAlertsAsync()
		{
			string _query = String.Format(@"SELECT * FROM Alert WHERE (deleted =0 OR deleted IS NULL) ORDER BY id DESC;", "-1");
			var _result = await App.Connection.QueryAsync<Alert>(_query);
			return _result.ToList();
		}
		public async System.Threading.Tasks.Task<Alert> getAlertByIdAsync(int id)
		{
			string _query = String.Format(@"SELECT * FROM Alert WHERE id = {0};", (id).ToString());
			Alert alert = null;
			var _res = await App.Connection.QueryAsync<Alert>(_query);
			if (_res != null)
			{
				alert = _res.FirstOrDefault();
			}
			return alert;
		}
		/// <summary>
		/// Sets the read flag that the unread count tests.
		/// </summary>
		public async System.Threading.Tasks.Task markasReadAlertAsync(int id)
		{
			string _query = String.Format(@"UPDATE Alert SET read=1 WHERE id = {0};", (id).ToString());
			await App.Connection.ExecuteAsync(_query);
		}

		/// <summary>
		/// A soft delete: the row stays, so updateAlerts and SaveAlertsToDatabase keep the flag on
		/// later refreshes, while list queries skip it.
		/// </summary>
		public async System.Threading.Tasks.Task markasDeleteAlertAsync(int id)
		{
			string _query = String.Format(@"UPDATE Alert SET deleted=1 WHERE id = {0};", (id).ToString());
			await App.Connection.ExecuteAsync(_query);
		}
		public async System.Threading.Tasks.Task<int> getUnreadCount(int toolkitid)
		{
			// Both flags are tested for 0 or NULL, so rows whose flags were never written still
			// count as unread and present.
			string _query = @"SELECT COUNT (id) FROM ALERT WHERE (read = 0 OR read IS NULL) AND (deleted =0 OR deleted IS NULL);";
			return await App.Connection.ExecuteScalarAsync<int>(_query);
		}

		public async System.Threading.Tasks.Task<bool> hasAlertsForToolkitIdAsync(int toolkitid)
		{
			string _query = @"SELECT COUNT (id) FROM ALERT WHERE (deleted =0 OR deleted IS NULL);";
			var _result = await App.Connection.ExecuteScalarAsync<int>(_query);
			return _result > 0 ? true : false;
		}

		/// <summary>
		/// Counts soft-deleted alerts too.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> HasAlertsIncludingDeleted()
		{
			string _query = @"SELECT COUNT (id) FROM ALERT;";
			var _result = await App.Connection.ExecuteScalarAsync<int>(_query);
			return _result > 0 ? true : false;
		}
		#endregion

		#region Search

		/// <summary>
		/// Rebuilds the search table only when pages is empty and Node has rows, reindexing every
		/// node under the usual filters. A null connection does nothing.
		/// </summary>
		public void BuildFTS(SQLiteConnection conn)
		{
			if (conn != null)
			{
				int cnt_fts = conn.CreateCommand(@"SELECT COUNT(*) FROM pages;").ExecuteScalar<int>();
				int cnt_node = conn.CreateCommand(@"SELECT COUNT(*) FROM Node;").ExecuteScalar<int>();
				if (cnt_fts == 0 && cnt_node > 0)
				{
					var cmd = conn.CreateCommand(@"DELETE FROM pages;");
					cmd.ExecuteNonQuery();
					foreach (Node node in conn.Table<Node>())
					{
						addFTSdataConnection(conn, node.ignoresearch, node.nodeid, node.toolkitid, node.toolid, node.title, node.searchkeywords, node.html);
					}
				}
			}
		}

		/// <summary>
		/// Does nothing unless the node, toolkit and tool ids are all positive. Otherwise the
		/// node's old pages row is always deleted first, so a node that is now hidden, empty or
		/// unparsable ends with no row.
		/// </summary>
		public void addFTSdataConnection(SQLiteConnection conn, bool hidefromsearch, int nodeid, int toolkitid, int toolid, string title, string keywords, string body)
		{
			try
			{
				if (nodeid > 0 && toolkitid > 0 && toolid > 0)
				{
					//delete existing row
					var cmdd = conn.CreateCommand(@"DELETE FROM pages WHERE nodeid = @p1;");
					cmdd.Bind("@p1", nodeid);
					cmdd.ExecuteNonQuery();
					if (!hidefromsearch)
					{
						var _tmpbody = "";
						if (!string.IsNullOrEmpty(body))
						{
							try
							{
								var doc = new HtmlAgilityPack.HtmlDocument();
								doc.LoadHtml(body);

								// The list is materialised before removal so the descendants
								// enumeration is not modified while nodes are removed. Script,
								// style and comment content is dropped from the indexed text.
								var nodes = doc.DocumentNode.Descendants().Where(n => n.Name == "script" || n.Name == "style" || n.NodeType == HtmlAgilityPack.HtmlNodeType.Comment).ToList();
								foreach (var node in nodes)
								{
									node.Remove();
								}
								_tmpbody = doc.DocumentNode.InnerText.Trim();
                                // The hide marker is checked on the raw body, because comment
                                // nodes were already stripped from the parsed document.
                                if (!string.IsNullOrEmpty(_tmpbody) && !body.Contains("<!--HIDEFROMSEARCH-->"))
								{
									var com = conn.CreateCommand(@"INSERT INTO pages (nodeid, toolkitid, toolid, title, keywords, body) VALUES (@p1, @p2, @p3, @p4, @p5, @p6)");
									com.Bind("@p1", nodeid);
									com.Bind("@p2", toolkitid);
									com.Bind("@p3", toolid);
									com.Bind("@p4", title);
									com.Bind("@p5", keywords);
									com.Bind("@p6", _tmpbody);
									com.ExecuteNonQuery();

								}
							}
							catch (Exception)
							{
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Runs an FTS prefix query, so "diab" also matches "diabetes", then keeps pages of the
		/// requested toolkit. The filter compares toolkit ids as strings in memory.
		/// </summary>
		public async System.Threading.Tasks.Task<List<SearchResultItem>> SearchAsync(string searchterm, int toolkitid)
		{
			var _tmp = new List<SearchResultItem>();
			try
			{
				string _query = @"SELECT * FROM pages WHERE pages MATCH ?;";
				var _res = await App.Connection.QueryAsync<page>(_query, searchterm + "*");
				//filter by toolkit
				var _pages = _res.Where(x => x.toolkitid == toolkitid.ToString()).ToList();
				foreach (page p in _pages)
				{
					var search = new SearchResultItem();
					int rank = 0;
					//add 8 points for keyword match
					if (!string.IsNullOrEmpty(p.keywords) && p.keywords.ToLower().Contains(searchterm.ToLower()))
					{
						rank = rank + 8;
					}
					//add 16 points for title match
					if (p.title.ToLower().Contains(searchterm.ToLower()))
					{
						rank = rank + 16;
					}
					//add points for body counting the search term
					int _cnt = Regex.Matches(p.body.ToLower(), Regex.Escape(searchterm.ToLower())).Count;
					if (_cnt > 0)
					{
						rank = rank + _cnt;
					}
					// One query per result fetches the installed tool, to decide whether the
					// result gets the web root as its icon path.
					string _query_tool = String.Format(@"SELECT * FROM Tool WHERE NodeId = {0};", Convert.ToInt32(p.toolid ?? "0"));
					var _rx_tool = await App.Connection.QueryAsync<ToolOnline>(_query_tool);
					var _tmp_tool = _rx_tool.Where(x => x.nodeid == Convert.ToInt32(p.toolid ?? "0")).FirstOrDefault();

					if (_tmp_tool != null && !string.IsNullOrEmpty(_tmp_tool.icon))
					{
						search.icon = DependencyService.Get<IFileService>().GetWebRoot();
					}
					else
					{
						search.icon = "";
					}
					search.nodeid = Convert.ToInt32(p.nodeid ?? "0");
					search.toolid = Convert.ToInt32(p.toolid ?? "0");
					search.toolkitid = Convert.ToInt32(p.toolkitid ?? "0");
					search.title = string.Format("{0}", p.title);
					search.rank = rank;
					_tmp.Add(search);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			// Results come back highest rank first; errors are rethrown.
			return _tmp.OrderByDescending(s => s.rank).ToList();
		}
		#endregion 

		#region AccessKey
		/// <summary>
		/// A toolkit counts as locked while no AccessKey row exists for it; CheckAccessKeyAsync
		/// adds that row when a key is accepted.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> IsLockedAsync(int toolkitid)
		{
			String _query = String.Format(@"SELECT * FROM AccessKey WHERE toolkitid={0};", toolkitid.ToString());
			var _tmp = await App.Connection.QueryAsync<AccessKey>(_query);
			return _tmp.Count > 0 ? false : true;
		}

		/// <summary>
		/// Returns an empty list rather than null.
		/// </summary>
		public async System.Threading.Tasks.Task<List<Toolkit>> GetToolkits()
		{
			var toolkits = new List<Toolkit>();
			string _query = @"SELECT * FROM Toolkit;";
			var _res = await App.Connection.QueryAsync<Toolkit>(_query);
			if (_res != null)
			{
				toolkits = _res.ToList();
			}
			return toolkits;
		}

		/// <summary>
		/// A toolkit counts as installed when at least one Tool row references it. Ids are returned
		/// as strings so they can be intersected with alert tag ids. This costs one query per
		/// toolkit.
		/// </summary>
		public async System.Threading.Tasks.Task<List<string>> GetInstalledToolkitIds()
		{
			var ids = new List<string>();
			var toolkits = await App.Connection.QueryAsync<Toolkit>(@"SELECT * FROM Toolkit;");
			if (toolkits != null)
			{
				foreach (Toolkit tk in toolkits.ToList())
				{
					var tools = await App.Connection.QueryAsync<Tool>(String.Format(@"SELECT * FROM Tool WHERE toolkitid = {0};", tk.nodeid.ToString()));
					if (tools != null && tools.Count > 0)
					{
						ids.Add(tk.nodeid.ToString());
					}
				}
			}
			return ids;
		}
		/// <summary>
		/// Same installed test as GetInstalledToolkitIds, returning titles instead of ids.
		/// </summary>
		private async System.Threading.Tasks.Task<List<string>> GetInstalledToolkitNames()
		{
			var names = new List<string>();
			var toolkits = await App.Connection.QueryAsync<Toolkit>(@"SELECT * FROM Toolkit;");
			if (toolkits != null)
			{
				foreach (Toolkit tk in toolkits.ToList())
				{
					var tools = await App.Connection.QueryAsync<Tool>(String.Format(@"SELECT * FROM Tool WHERE toolkitid = {0};", tk.nodeid.ToString()));
					if (tools != null && tools.Count > 0)
					{
						names.Add(tk.title.ToString());
					}
				}
			}
			return names;
		}

		/// <summary>
		/// The toolkit's key column holds space-separated accepted keys, compared trimmed and
		/// lower-cased. For example, stored "abc DEF" accepts " def ". On a match, the key is
		/// recorded as typed, which unlocks the toolkit for IsLockedAsync. An empty key or key
		/// column returns false.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> CheckAccessKeyAsync(string accesskey, int toolkitid)
		{
			bool _hasaccess = false;
			if (!string.IsNullOrEmpty(accesskey))
			{
				var _query = String.Format(@"SELECT key FROM Toolkit WHERE nodeid = {0};", toolkitid.ToString());
				var _res = await App.Connection.ExecuteScalarAsync<string>(_query);
				if (!string.IsNullOrEmpty(_res))
				{
					string[] keys = _res.Split(' ');
					foreach (string key in keys)
					{
						if (key.Trim().ToLower() == accesskey.Trim().ToLower())
						{
							_hasaccess = true;
							await InsertAccessKeyAsync(accesskey, toolkitid);
						}
					}
				}
			}
			return _hasaccess;
		}

		/// <summary>
		/// Inserts only when the exact toolkit and code pair is absent, so re-entering a key adds
		/// no duplicate.
		/// </summary>
		public async System.Threading.Tasks.Task InsertAccessKeyAsync(string accesskey, int toolkitid)
		{
			var item = await App.Connection.Table<AccessKey>().Where(x => x.toolkitid == toolkitid && x.code == accesskey).FirstOrDefaultAsync();
			if (item == null)
			{
				item = new AccessKey
				{
					toolkitid = toolkitid,
					code = accesskey,
				};
				await App.Connection.InsertAsync(item);
			}
		}

		/// <summary>
		/// Removing all keys makes IsLockedAsync report the toolkit as locked again.
		/// </summary>
		public async System.Threading.Tasks.Task DeleteAccessKey(int toolkitid)
		{
			var _query = String.Format(@"DELETE FROM AccessKey WHERE toolkitid={0};", toolkitid.ToString());
			await App.Connection.ExecuteAsync(_query);
		}
		#endregion

		#region API_Json to database 
		/// <summary>
		/// Constants are saved first. Local toolkits missing from the feed are then removed, each
		/// in its own transaction. For example, feed ids 3 and 7 select rows with nodeid NOT IN
		/// (3,7).
		/// </summary>
		public async System.Threading.Tasks.Task saveFeedToDatabase(RootObject ro)
		{
			ConstantsService.SaveConstants(ro);

			string strTkIds = string.Join(",", ro.toolkits.Select(t => t.nodeid).ToList());
			string delquery = string.Format("SELECT * FROM Toolkit WHERE nodeid NOT IN ({0});", strTkIds);
			var _tks = await App.Connection.QueryAsync<Toolkit>(delquery);
			if (_tks.Count > 0)
			{
				foreach (Toolkit _tk in _tks)
				{
					await DeleteToolkitAsync(_tk.nodeid);
				}
			}

			// Installed ids must be read before the transaction clears the Toolkit table, because
			// GetInstalledToolkitIds starts from that table.
			var installedtoolkits = await GetInstalledToolkitIds();
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				//settings
				var cmdTmp = conn.CreateCommand(@"DELETE FROM ToolOnline WHERE nodeid = -1;");
				cmdTmp.ExecuteNonQuery();
				if (ro.settings != null)
				{
					var settings = ro.settings;
					var cmdq = conn.CreateCommand(@"INSERT OR REPLACE INTO ToolOnline(nodeid,title,alias,downloadurl,version,icon,toolkitid,sortorder,status,dateadded,dateupdated,size) VALUES (@nodeid,@title,@alias,@downloadurl,@version,@icon,@toolkitid,@sortorder,@status,@dateadded,@dateupdated,@size);");
					cmdq.Bind("@nodeid", settings.nodeid);
					cmdq.Bind("@title", settings.title);
					cmdq.Bind("@alias", settings.alias);
					cmdq.Bind("@downloadurl", settings.downloadurl);
					cmdq.Bind("@version", settings.version);
					cmdq.Bind("@icon", @"");
					cmdq.Bind("@toolkitid", settings.toolkitid);
					cmdq.Bind("@sortorder", settings.sortorder);
					cmdq.Bind("@status", settings.status);
					cmdq.Bind("@dateadded", settings.dateadded);
					cmdq.Bind("@dateupdated", settings.dateupdated);
					cmdq.Bind("@size", settings.size);
					cmdq.ExecuteNonQuery();
				}

				//drop toolkit table data
				var cmd = conn.CreateCommand(@"DELETE FROM Toolkit;");
				cmd.ExecuteNonQuery();

				//Toolkits and online tools
				if (midafen.Helpers.Settings.AutoDownloadNodeId == -1 && installedtoolkits.Count > 0)
				{
					midafen.Helpers.Settings.PassedFirstSession = true;
				}
				midafen.Helpers.Settings.AutoDownloadNodeId = -1;
				midafen.Helpers.Settings.AutoDownloadSize = -1;
				foreach (Toolkit tk in ro.toolkits)
				{
					if (tk.autoDownloadToolkit && string.IsNullOrEmpty(tk.key))
					{
						// While the first session is not passed, the smallest keyless toolkit
						// flagged for auto-download is chosen. For example, flagged sizes of 5MB
						// then 2MB end with the 2MB toolkit; equal sizes keep the earlier one.
						if (midafen.Helpers.Settings.AutoDownloadSize == -1 || midafen.Helpers.Settings.AutoDownloadSize > tk.size)
						{
							if (!midafen.Helpers.Settings.PassedFirstSession)
							{
								midafen.Helpers.Settings.AutoDownloadNodeId = tk.nodeid;
								midafen.Helpers.Settings.AutoDownloadSize = tk.size;
							}
						}
					}

					//toolkit table
					var cmdx = conn.CreateCommand(@"INSERT INTO Toolkit(nodeid,title,alias,sortorder,splashscreen,alwaysshowsplashscreen,key,size) VALUES(@nodeid,@title,@alias,@sortorder,@splashscreen,@alwaysshowsplashscreen,@key,@size);");
					cmdx.Bind("@nodeid", tk.nodeid);
					cmdx.Bind("@title", tk.title);
					cmdx.Bind("@alias", tk.alias);
					cmdx.Bind("@sortorder", tk.sortorder);
					cmdx.Bind("@splashscreen", tk.splashscreen);
					cmdx.Bind("@alwaysshowsplashscreen", tk.alwaysshowsplashscreen);
					cmdx.Bind("@key", tk.key);
					cmdx.Bind("@size", tk.size);
					cmdx.Bind("@autodownload", tk.autoDownloadToolkit);
					cmdx.ExecuteNonQuery();


					//ToolOnline table
					var delq = conn.CreateCommand(@"DELETE FROM ToolOnline WHERE toolkitid = @toolkitid;");
					delq.Bind("@toolkitid", tk.nodeid);
					delq.ExecuteNonQuery();
					foreach (ToolOnline tool in tk.tools)
					{
						var cmdMisc = conn.CreateCommand(@"INSERT OR REPLACE INTO ToolOnline(nodeid,title,alias,downloadurl,version,icon,toolkitid,sortorder,status,dateadded,dateupdated,size) VALUES (@nodeid,@title,@alias,@downloadurl,@version,@icon,@toolkitid,@sortorder,@status,@dateadded,@dateupdated,@size);");
						cmdMisc.Bind("@nodeid", tool.nodeid);
						cmdMisc.Bind("@title", tool.title);
						cmdMisc.Bind("@alias", tool.alias);
						cmdMisc.Bind("@downloadurl", tool.downloadurl);
						cmdMisc.Bind("@version", tool.version);
						cmdMisc.Bind("@icon", tool.icon);
						cmdMisc.Bind("@toolkitid", tool.toolkitid);
						cmdMisc.Bind("@sortorder", tool.sortorder);
						cmdMisc.Bind("@status", tool.status);
						cmdMisc.Bind("@dateadded", tool.dateadded);
						cmdMisc.Bind("@dateupdated", tool.dateupdated);
						cmdMisc.Bind("@size", tool.size);
						cmdMisc.ExecuteNonQuery();
					}
				}

			}); //End transaction
		}

		/// <summary>
		/// Upserts feed alerts with toolkit id 0, queues soft deletes, then hard-deletes rows whose
		/// ids are absent from the feed. Installed toolkit ids and the 180-day UTC cutoff are
		/// computed before the transaction.
		/// </summary>
		public async System.Threading.Tasks.Task SaveAlertsToDatabase(List<AlertObject> ao, int id = 0)
		{
			var alertIds = new List<string>();
			var deleteAlertIds = new List<int>();
			var installedtoolkits = await GetInstalledToolkitIds();
			//Below date is 6 months ago, this is used to remove old alerts that have never been installed
			DateTime sixMonthsAgo = DateTime.UtcNow.Date.AddDays(-180);
			var _res = await HasAlertsIncludingDeleted();
			await App.Connection.RunInTransactionAsync((SQLiteConnection conn) =>
			{
				foreach (AlertObject alert in ao)
				{
					// Every feed id is kept for the final NOT IN delete, even when its date fails
					// to parse and the alert is not written.
					alertIds.Add(alert.id.ToString());
					var cnt = conn.CreateCommand(@"SELECT COUNT(id) FROM Alert WHERE id=@id;");
					cnt.Bind("@id", alert.id);
					var _cnt = cnt.ExecuteScalar<int>();
					DateTime parsedDateTime;
					// Specifically in the format you'll get from the API
					if (DateTime.TryParseExact(alert.createdon,
						"dd MMMM yyyy - HH:mm:ss", // required format
						CultureInfo.InvariantCulture, // Language culture
						DateTimeStyles.AssumeUniversal, // Time zone flags
						out parsedDateTime)
						|| DateTime.TryParseExact(alert.createdon,
						"dd/MM/yyyy HH:mm:ss", // required format
						CultureInfo.InvariantCulture, // Language culture
						DateTimeStyles.AssumeUniversal, // Time zone flags
						out parsedDateTime)
					)
					{
						var friendlydate = parsedDateTime.ToString("dd MMM yyyy");
						// The date becomes Y*10000 + M*100 + D, so later days give larger numbers
						// and descending sortorder lists newest first.
						var createdon = parsedDateTime.Year * 10000 + parsedDateTime.Month * 100 + parsedDateTime.Day;
						// Alerts older than the cutoff, or dated before the app's install time,
						// are soft-deleted after the transaction.
						if (parsedDateTime < sixMonthsAgo || parsedDateTime < midafen.Helpers.Settings.InstallDateTime)
						{
							deleteAlertIds.Add(alert.id);
						}
						var tagids = alert.tagids.Split(',').ToList();

						if (_cnt > 0)
						{
							//update
							var cmd = conn.CreateCommand(@"UPDATE Alert SET toolkitid = 0, title = @title, description = @description, html = @html, date = @date, sortorder = @sortorder WHERE id = @id;");
							cmd.Bind("@id", alert.id);
							cmd.Bind("@title", alert.title);
							cmd.Bind("@description", alert.description);
							cmd.Bind("@html", alert.content);
							cmd.Bind("@date", friendlydate);
							cmd.Bind("@sortorder", createdon);
							cmd.ExecuteNonQuery();
						}
						else
						{
							var c = conn.CreateCommand(@"INSERT OR REPLACE INTO Alert(id) VALUES (@id);");
							c.Bind("@id", alert.id);
							c.ExecuteNonQuery();
							var cmd = conn.CreateCommand(@"UPDATE Alert SET toolkitid = 0, title = @title, description = @description, html = @html, date = @date, sortorder = @sortorder WHERE id = @id;");
							cmd.Bind("@id", alert.id);
							cmd.Bind("@title", alert.title);
							cmd.Bind("@description", alert.description);
							cmd.Bind("@html", alert.content);
							cmd.Bind("@date", friendlydate);
							cmd.Bind("@sortorder", createdon);

							cmd.ExecuteNonQuery();
							//exclude if alert doesn't match with any of the installed toolkits
							if (tagids.Any() && !tagids.Intersect(installedtoolkits).Any())
							{
								if (alert.id != id)
								{
									deleteAlertIds.Add(alert.id);
								}
							}
						}
					}
				}
			});
			// Soft deletes run as separate statements after the transaction has committed.
			foreach (int _id in deleteAlertIds)
			{
				await markasDeleteAlertAsync(_id);
			}
			//remove alerts that don't come from the api
			if (alertIds.Count > 0)
			{
				var _queryids = string.Join(",", alertIds);
				var query = string.Format("DELETE FROM Alert WHERE id NOT IN ({0});", _queryids);
				await App.Connection.ExecuteAsync(query);
			}
		}
		#endregion

		#region Common

		/// <summary>
		/// Counts every toolkit row from the feed, installed or not.
		/// </summary>
		public async System.Threading.Tasks.Task<int> GetToolkitCount()
		{
			string _query = String.Format(@"SELECT COUNT(nodeid) FROM Toolkit;");
			return await App.Connection.ExecuteScalarAsync<int>(_query);
		}

        /// <summary>
        /// Returns null when missing. Otherwise the toolkit comes back with its online tools
        /// attached, ordered by sortorder.
        /// </summary>
        public async System.Threading.Tasks.Task<Toolkit> GetToolkit(int toolkitid)
		{
			Toolkit toolkit = null;
			string _query = String.Format(@"SELECT * FROM Toolkit WHERE nodeid={0};", toolkitid.ToString());
			var _res = await App.Connection.QueryAsync<Toolkit>(_query);
			if (_res != null)
			{
				toolkit = _res.ToList().FirstOrDefault();
				if (toolkit != null)
				{
					toolkit.tools = await getToolOnlinesByToolkitIdAsync(toolkitid);
				}
			}
			return toolkit;
		}    

		/// <summary>
		/// Returns null when the tool is missing or has no icon. Otherwise the bundled default icon
		/// is returned, unless a file exists at the path. In that case a 64x64 resize is served,
		/// computed each time the stream is requested. The lookup is always logged.
		/// </summary>
		public async System.Threading.Tasks.Task<ImageSource> GetIconToolId(int toolid)
		{
			var _fs = DependencyService.Get<IFileService>();
			Tool _tmp = null;
			string _imagepath = "";
			ImageSource _isrc = null;
			string _query = String.Format(@"SELECT * FROM Tool WHERE nodeid={0};", toolid.ToString());
			var _res = await App.Connection.QueryAsync<Tool>(_query);
			if (_res != null)
			{
				_tmp = _res.ToList().FirstOrDefault();
				if (_tmp != null && !string.IsNullOrEmpty(_tmp.icon))
				{
					string extn = "";
					_imagepath = _fs.GetWebRoot() + extn;
					_isrc = ImageSource.FromResource("default_icon.png");
					if (_fs.Exist(_imagepath))
					{
						_isrc = ImageSource.FromStream(() => { return new System.IO.MemoryStream(_fs.ResizeImage(_imagepath, 64, 64)); });
					}
					else
					{
						_isrc = ImageSource.FromResource("default_icon.png");
					}
				}
			}
			_fs.ConsoleWrite($"GetIconToolId : Id={toolid.ToString()},icon={_imagepath}");
			return _isrc;
		}

		/// <summary>
		/// Groups appear in the order Toolkits, Settings, Pins/Notes, and empty groups are left
		/// out. Toolkit and pin items get the automation ids used to locate cells.
		/// </summary>
		public async System.Threading.Tasks.Task<ObservableCollection<GroupedMenuListItem>> GetMenuDataAsync()
		{
			var _fs = DependencyService.Get<IFileService>();
			ObservableCollection<GroupedMenuListItem> _menuitems = new ObservableCollection<GroupedMenuListItem>();

			var _settings = await getSettingsItemsAsync();
			var _tmp_pins_and_notes = await GetPinsAndNotesForMenu();

			GroupedMenuListItem toolkitGroup = new GroupedMenuListItem() { Title = "Toolkits" };
			GroupedMenuListItem settingsGroup = new GroupedMenuListItem() { Title = "Settings" };
			GroupedMenuListItem pinsGroup = new GroupedMenuListItem() { Title = "Pins/Notes" };
			//Toolkits - Get tools
			var _tmp_toolkits = await GetToolkitsForMenu();

			if (_tmp_toolkits != null && _tmp_toolkits.Count > 0)
			{
				foreach (MenuListItem _tmp_toolkit in _tmp_toolkits)
				{
					_tmp_toolkit.CellAutomationId = "menu.toolkit";
					toolkitGroup.Add(_tmp_toolkit);
				}
				_menuitems.Add(toolkitGroup);
			}
			//Settings
			if (_settings != null && _settings.Count > 0)
			{
				foreach (MenuListItem mf in _settings)
				{
					settingsGroup.Add(mf);
				}
			}
			//Pins & Notes
			if (_tmp_pins_and_notes != null)
			{
				foreach (MenuListItem mf in _tmp_pins_and_notes)
				{
					mf.CellAutomationId = "menu.pin";
					pinsGroup.Add(mf);
				}
			}


			if (settingsGroup.Count > 0)
			{
				_menuitems.Add(settingsGroup);
			}
			if (pinsGroup.Count > 0)
			{
				_menuitems.Add(pinsGroup);
			}

			return _menuitems;
		}

		public async System.Threading.Tasks.Task<List<MenuListItem>> GetPinsAndNotesForMenu()
		{
			var _tmp = new List<MenuListItem>();

			try
			{
				var pins = await getAllPinsAsync();
				var notes = await getAllNotesAsync();
				// The UNION removes duplicate rows, so a page both pinned and noted with the same
				// title appears once. Different titles give two entries.
				string _query = @"SELECT DISTINCT nodeid, url, title, toolkitid, '' AS type, '' AS date  FROM note "
								+ " UNION "
								+ " SELECT nodeid, url, title, toolkitid, '' AS type, '' as date FROM pin";
				var _res = await App.Connection.QueryAsync<PinAndNote>(_query);
				foreach (PinAndNote pn in _res)
				{
					var pin = pins.Where(x => x.nodeid == pn.nodeid && x.url == pn.url).FirstOrDefault();
					var note = notes.Where(x => x.nodeid == pn.nodeid && x.url == pn.url).FirstOrDefault();
					// Items are matched to pins and notes by nodeid and url. When both exist, the
					// type is Both and the date is the larger parsed 14-digit stamp.
					if (pin != null && note != null)
					{
						long pindate, notedate;
						long.TryParse(pin.date, out pindate);
						long.TryParse(note.date, out notedate);
						pn.date = pindate > notedate ? pindate.ToString() : notedate.ToString();
						pn.type = "Both";
					}
					else if (pin != null && note == null)
					{
						pn.date = pin.date;
						pn.type = "Pin";
					}
					else if (note != null && pin == null)
					{
						pn.date = note.date;
						pn.type = "Note";
					}
					_tmp.Add(new MenuListItem
					{
						Name = pn.title,
						nodeid = pn.nodeid,
						url = pn.url,
						type = pn.type,
						Section = "Pin",
						date = pn.date

					});
				}
			}

			catch (Exception ex)
			{
				// On an error the message is logged and the items gathered so far are still
				// returned, sorted by name.
				DependencyService.Get<IFileService>().ConsoleWrite($"GetPinsAndNotesForMenu : error:D ={ex.Message}");
			}
			return _tmp.OrderBy(a => a.Name).ToList();
		}

		/// <summary>
		/// The inner joins list only toolkits with at least one installed and one online tool, and
		/// DISTINCT collapses the join product to one row per toolkit. The count column equals
		/// GetToolkitNeedUpdateCount: online tools minus installed tools at the online version.
		/// Column aliases map onto MenuListItem properties.
		/// </summary>
		public async System.Threading.Tasks.Task<List<MenuListItem>> GetToolkitsForMenu()
		{
			var _tmp = new List<MenuListItem>();
			var _query = new System.Text.StringBuilder();
			_query.Append("SELECT DISTINCT ");
			_query.Append("Toolkit.title AS 'Name', ");
			_query.Append("'Toolkit' AS 'Section', ");
			_query.Append("Toolkit.nodeid AS 'Id', ");
			_query.Append("(SELECT COUNT(ToolOnline.nodeid) FROM ToolOnline WHERE ToolOnline.toolkitid = Toolkit.nodeid)-(SELECT COUNT(Tool.nodeid) FROM Tool INNER JOIN " +
						  " ToolOnline ON Tool.nodeid = ToolOnline.nodeid " +
						  " WHERE Tool.toolkitid = Toolkit.nodeid AND Tool.version = ToolOnline.version) AS 'count',");
			_query.Append("Toolkit.sortorder AS 'sortorder' ");
			_query.Append("FROM Toolkit ");
			_query.Append("INNER JOIN  Tool ON Tool.toolkitid = Toolkit.nodeid ");
			_query.Append("INNER JOIN  ToolOnline ON ToolOnline.toolkitid = Toolkit.nodeid ");
			var _res = await App.Connection.QueryAsync<MenuListItem>(_query.ToString());
			if (_res != null)
			{
				_tmp = _res.ToList();
			}
			return _tmp;
		}
		#endregion

	}
}
