/*
 * Resolves the platform file service once in the constructor to build the database file path, then
 * InitialiseAsync opens that file through PelsabexDatabase and stores its connection in
 * App.Connection for the rest of the app. DatabaseExists only checks whether the file is present
 * on disk.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using SQLite;
using midafen.Models;

namespace midafen
{
    public class DatabaseService : IDatabaseService
    {
        IFileService _fs;
        SQLiteConnectionWithLock _conn; //because Branch.SDK also uses SQLite...
        String _datafilepath = "";

        public DatabaseService()
        {
            _fs = DependencyService.Get<IFileService>();
            // The path is fixed at construction, so both later methods act on the same file.
            _datafilepath = _fs.GetDatabaseFilePath("midafen.db3"); 
       }

        public async Task InitialiseAsync()
        {
            PelsabexDatabase _db = new PelsabexDatabase(_datafilepath);
            await _db.InitializeAsync();
            // Later readers of App.Connection get this connection, so they must run after
            // InitialiseAsync.
            App.Connection = _db.database;
        }
        public Boolean DatabaseExists()
        {
            // Table setup during InitialiseAsync opens the file, so a first-run check belongs
            // before that call.
            return File.Exists(_datafilepath);
        }
    }
}
