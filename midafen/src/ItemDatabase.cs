/*
 * Opens an async SQLite connection and builds the schema synchronously in its constructor. It
 * creates seven mapped tables plus an FTS4 search table, the same set PelsabexDatabase builds
 * except for the Note and KeyValue tables.
 */
using SQLite;
using midafen.Models;

namespace midafen
{
    public class ItemDatabase
    {
        readonly SQLiteAsyncConnection _database;

        public ItemDatabase(string dbPath)
        {
            _database = new SQLiteAsyncConnection(dbPath, true);
            // Wait blocks the constructor until each table exists, so the schema is complete once
            // construction returns.
            _database.CreateTableAsync<Toolkit>().Wait();
            _database.CreateTableAsync<ToolOnline>().Wait();
            _database.CreateTableAsync<Tool>().Wait();
            _database.CreateTableAsync<Node>().Wait();
            _database.CreateTableAsync<Alert>().Wait();
            _database.CreateTableAsync<Pin>().Wait();
            _database.CreateTableAsync<AccessKey>().Wait();
            // IF NOT EXISTS lets the constructor run again on an existing file without failing.
            _database.ExecuteAsync("CREATE VIRTUAL TABLE IF NOT EXISTS pages USING fts4 (nodeid, toolkitid, toolid, title, keywords, body);").Wait();
        }
    }
}
