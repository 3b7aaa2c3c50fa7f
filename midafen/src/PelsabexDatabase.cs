/*
 * Opens an async SQLite connection and creates the whole schema inside the constructor. The schema
 * is nine mapped tables plus an FTS4 virtual table named pages. DatabaseService builds one of
 * these and takes the public database field as the app-wide connection. Because every setup step
 * blocks on Wait, the schema is ready as soon as construction returns.
 */
using System.Threading.Tasks;
using SQLite;
using midafen.Models;

namespace midafen
{
    public class PelsabexDatabase
    {
        public readonly SQLiteAsyncConnection database;

        public PelsabexDatabase(string dbpath)
        {
            // The true argument is sqlite-net's storeDateTimeAsTicks flag, so DateTime columns are
            // saved as tick counts.
            database = new SQLiteAsyncConnection(dbpath, true);
            database.CreateTableAsync<Toolkit>().Wait();
            database.CreateTableAsync<ToolOnline>().Wait();
            database.CreateTableAsync<Tool>().Wait();
            database.CreateTableAsync<Node>().Wait();
            database.CreateTableAsync<Alert>().Wait();
            database.CreateTableAsync<Pin>().Wait();
            database.CreateTableAsync<AccessKey>().Wait();
            database.CreateTableAsync<Note>().Wait();
            database.CreateTableAsync<KeyValue>().Wait();
            // The pages table holds full-text search rows keyed by node, toolkit and tool ids.
            database.ExecuteAsync("CREATE VIRTUAL TABLE IF NOT EXISTS pages USING fts4 (nodeid, toolkitid, toolid, title, keywords, body);").Wait();
        }

        /// <summary>
        /// The method has an empty body and completes as soon as it is awaited, because all setup
        /// work happens in the constructor.
        /// </summary>
        public async Task InitializeAsync()
        {
        }
    }
}
