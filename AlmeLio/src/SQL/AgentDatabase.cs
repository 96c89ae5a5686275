using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlmeLio.Utilities;
using SQLite;

namespace AlmeLio.SQL
{
    /// <summary>
    /// The program's database (XML/fileDB.db3 in the data folder): recordings and their flags,
    /// alerts, photo tags, investigations and detection embeddings, over one sqlite-net
    /// connection. Database holds the instance that Threads.StartUp opens.
    /// </summary>
    public partial class AgentDatabase
    {
        public static AgentDatabase Database { get; set; }

        private readonly SQLiteAsyncConnection _db;

        private AgentDatabase(SQLiteAsyncConnection db)
        {
            _db = db;
        }

        /// <summary>
        /// Loads the native SQLite library before the first connection is opened.
        /// </summary>
        public static void Init()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

        /// <summary>
        /// Opens (or creates) the database at path. A repair asked for through the configuration
        /// ("repairdatabase", then a restart) runs first; a file SQLite reports as damaged or as
        /// no database is repaired and opened again. When nothing can be recovered, DBRepairer
        /// has kept a backup copy of the file and an empty database takes its place.
        /// </summary>
        public static async Task<AgentDatabase> CreateAsync(string path)
        {
            if (Statics.Conf.RepairDatabase)
            {
                Statics.Conf.RepairDatabase = false;
                Statics.SaveConfig();
                if (File.Exists(path))
                    await RepairAsync(path).ConfigureAwait(false);
            }

            SQLiteAsyncConnection db;
            try
            {
                db = await OpenAsync(path).ConfigureAwait(false);
            }
            catch (SQLiteException ex) when (ex.Result == SQLite3.Result.Corrupt || ex.Result == SQLite3.Result.NonDBFile)
            {
                Logger.LogError("Database " + path + " is damaged (" + ex.Message + "), repairing");
                if (!await RepairAsync(path).ConfigureAwait(false))
                {
                    Logger.LogError("Database could not be repaired, starting a new one");
                    foreach (var f in new[] { path, path + "-wal", path + "-shm" })
                        if (File.Exists(f)) File.Delete(f);
                }
                db = await OpenAsync(path).ConfigureAwait(false);
            }

            var database = new AgentDatabase(db);
            await database.LoadTagsAsync().ConfigureAwait(false);
            return database;
        }

        private static async Task<SQLiteAsyncConnection> OpenAsync(string path)
        {
            var db = new SQLiteAsyncConnection(path, storeDateTimeAsTicks: true);
            try
            {
                await db.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
                await db.CreateTablesAsync(CreateFlags.None, typeof(AgentFile), typeof(AgentAlert), typeof(Investigations),
                    typeof(ImageTag), typeof(DetectionEmbedding)).ConfigureAwait(false);
                // The file queries select by device and time, and by file name.
                await db.ExecuteAsync("CREATE INDEX IF NOT EXISTS AgentFile_Device ON AgentFile (ObjectId, ObjectTypeId, CreatedDateTicksUTC)").ConfigureAwait(false);
                await db.ExecuteAsync("CREATE INDEX IF NOT EXISTS AgentFile_Filename ON AgentFile (Filename)").ConfigureAwait(false);
                return db;
            }
            catch
            {
                await db.CloseAsync().ConfigureAwait(false);
                throw;
            }
        }

        private static Task<bool> RepairAsync(string path)
        {
            var repairer = new DBRepairer { Log = message => Logger.LogMessage(message) };
            return repairer.Repair(path);
        }

        /// <summary>
        /// The columns StorageMonitor.DeleteFiles needs to decide on a file: its row, whether it
        /// is locked, and where it was archived.
        /// </summary>
        public class AgentFileDeleteRef
        {
            public int ID { get; set; }
            public string Filename { get; set; }
            public bool Locked { get; set; }
            public bool Archived { get; set; }
            public string ArchiveLocation { get; set; }
        }

        /// <summary>
        /// Recordings per local day: D is the day number since year 1, C the count.
        /// </summary>
        public class AgentFileDayCount
        {
            public long D { get; set; }
            public int C { get; set; }
        }

        public class AgentFileDeviceDayCount : AgentFileDayCount
        {
            public int Oid { get; set; }
            public int Ot { get; set; }
        }
    }
}
