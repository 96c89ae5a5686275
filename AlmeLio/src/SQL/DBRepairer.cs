/*
 * Rebuilds a damaged SQLite database file by copying whatever can still be read into a new file,
 * checking that file's integrity, and then putting it in place of the original. Repair runs the
 * fixed sequence of steps: set up the paths, back up the file, recover the data, verify the new
 * file, then finalize or clean up. SetupPaths fills the private path fields, and every later step
 * reads them, so it must run before any of the others. Recovery opens the old file read-only and
 * copies the table schemas first, then the row data in batches, then the AUTOINCREMENT counters,
 * and last the indexes, views and triggers. Each step logs its progress through the replaceable
 * Log delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using SQLitePCL;

namespace AlmeLio.SQL
{
    public class DBRepairer
    {
        /// <summary>
        /// Receives every progress line. It defaults to Console.WriteLine, and setting it to null
        /// silences output because LogMessage invokes it with a null-conditional call.
        /// </summary>
        public Action<string> Log { get; set; } = Console.WriteLine;
        /// <summary>
        /// Shared path state for one repair. SetupPaths fills it from the caller's path, and it
        /// holds the last repair's paths until Repair runs again.
        /// </summary>
        private string _dbFilePath = "";
        private string _dbDirectory = "";
        private string _dbFileName = "";
        private string _fixedDbFilePath = "";
        private string _backupPath = "";

        /// <summary>
        /// Returns true only when recovery and the integrity check both succeed and the rebuilt
        /// file has been moved over the original. An exception thrown while copying the backup or
        /// while replacing the file is not caught here and reaches the caller.
        /// </summary>
        public async Task<bool> Repair(string databaseFilePath)
        {
            // An empty, whitespace-only or missing path fails before any path field or file is
            // touched.
            if (string.IsNullOrWhiteSpace(databaseFilePath) || !File.Exists(databaseFilePath))
            {
                LogMessage($"[!] ERROR: Database file not found at '{databaseFilePath}'");
                return false;
            }

            SetupPaths(databaseFilePath);
            LogMessage($"Backing up corrupted database file...");
            // The copy is made before the source is opened, so the untouched original survives any
            // later failure. Overwrite is on, so a backup left by an earlier failed run is
            // replaced.
            BackupCorruptedFile();
            LogMessage($"...Backup complete.", true);

            LogMessage($"Attempting to recover data from corrupted database...");
            if (!await RecoverDataFromCorruptedDatabase())
            {
                LogMessage($"[!] FATAL ERROR: Could not recover data from the database.", true);
                // Both failure branches remove only the half-built _FIXED file and leave the
                // backup and the original as they were.
                CleanupAfterFailure();
                return false;
            }

            LogMessage($"Verifying integrity of new database...");
            if (!await VerifyIntegrity())
            {
                LogMessage("[!] FATAL ERROR: The rebuilt database is still corrupt.", true);
                CleanupAfterFailure();
                return false;
            }

            LogMessage("[+] SUCCESS: New database passed integrity check!", true);
            LogMessage($"Finalizing and replacing original file...");
            FinalizeSuccess();
            LogMessage($"...Repair process completed successfully.", true);
            return true;
        }

        /// <summary>
        /// Returns true when at least one table yielded one or more rows. A database whose tables
        /// are all empty therefore counts as a failed recovery.
        /// </summary>
        private async Task<bool> RecoverDataFromCorruptedDatabase()
        {
            SQLiteAsyncConnection? sourceConn = null;
            SQLiteAsyncConnection? destConn = null;

            try
            {
                // 1. Make sure there's no existing fixed database file
                if (File.Exists(_fixedDbFilePath))
                {
                    // A _FIXED file left by an earlier run is removed so the CREATE TABLE
                    // statements start from an empty database instead of failing on existing
                    // tables.
                    File.Delete(_fixedDbFilePath);
                }

                // 2. Connect to the corrupted database with READ ONLY flags
                var sourceConnectionString = new SQLiteConnectionString(
                    databasePath: _dbFilePath,
                    openFlags: SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
                    storeDateTimeAsTicks: true,
                    key: null,
                    preKeyAction: null,
                    postKeyAction: null,
                    vfsName: null,
                    dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff",
                    storeTimeSpanAsTicks: true
                );
                
                // The corrupted file is opened with ReadOnly, so nothing in the recovery can write
                // to the original.
                sourceConn = new SQLiteAsyncConnection(sourceConnectionString);

                // 3. Create the new database
                destConn = new SQLiteAsyncConnection(_fixedDbFilePath, storeDateTimeAsTicks: true);

                // 4. Extract schema information
                LogMessage("Extracting database schema...", true);
                // Names beginning with sqlite_ are excluded because SQLite creates its internal
                // tables itself. sqlite_sequence is carried over separately by CopySqliteSequence.
                // Rows without SQL text, such as automatic indexes, are dropped here too.
                var allSchemas = await sourceConn.QueryAsync<SqliteMasterRow>(
                    "SELECT name, type, sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'"
                );

                // Create tables first
                var tableSchemas = allSchemas
                    .Where(s => s.type == "table" && !string.IsNullOrWhiteSpace(s.sql))
                    .Select(s => s.sql)
                    .ToList();

                // With no CREATE TABLE text there is nothing to rebuild, so recovery stops before
                // copying anything.
                if (tableSchemas.Count == 0)
                {
                    LogMessage("[!] Could not extract any schema information", true);
                    return false;
                }

                // 5. Create all tables in new database
                LogMessage($"Creating {tableSchemas.Count} tables in new database...", true);
                foreach (var schema in tableSchemas)
                {
                    // A table whose CREATE statement fails is only logged. Its later data copy
                    // then fails on insert, and that table is not counted.
                    try
                    {
                        await destConn.ExecuteAsync(schema);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"[!] Warning: Could not create table: {ex.Message}", true);
                    }
                }

                // 6. Get list of tables for data recovery
                var tables = allSchemas
                    .Where(s => s.type == "table")
                    .Select(s => s.name)
                    .ToList();

                LogMessage($"Found {tables.Count} tables to recover data from...", true);

                // 7. Copy data from each table
                var successfulTables = 0;
                // Tables are copied one after another in sqlite_master order. A failure in one
                // table is contained by CopyTableData and does not stop the rest.
                foreach (var tableName in tables)
                {
                    if (await CopyTableData(sourceConn, destConn, tableName))
                    {
                        successfulTables++;
                    }
                }

                LogMessage($"Successfully recovered data from {successfulTables}/{tables.Count} tables", true);

                // 8. Restore AUTOINCREMENT counters
                LogMessage("Restoring AUTOINCREMENT counters...", true);
                // Runs after the data copy because SQLite adds sqlite_sequence rows to the new
                // file as rows are inserted into AUTOINCREMENT tables. This step then overwrites
                // those rows with the source's counter values.
                await CopySqliteSequence(sourceConn, destConn);

                // 9. Create indexes, views, and triggers (after data is copied)
                var otherObjects = allSchemas
                    .Where(s => s.type == "index" || s.type == "view" || s.type == "trigger")
                    .ToList();
                    
                // These objects are created only after the rows are in place. Triggers therefore
                // do not fire on the copied inserts, and each index is built once over the loaded
                // data.
                await CopyDatabaseObjects(destConn, otherObjects);

                return successfulTables > 0;
            }
            catch (Exception ex)
            {
                LogMessage($"[!] Error during recovery: {ex.Message}", true);
                return false;
            }
            finally
            {
                // Both connections are closed on every path, including the early return when no
                // schema was found.
                if (sourceConn is not null)
                    await sourceConn.CloseAsync();
                if (destConn is not null)
                    await destConn.CloseAsync();
            }
        }

        /// <summary>
        /// Counts a table as recovered only when at least one row was inserted, so an intact but
        /// empty table returns false.
        /// </summary>
        private async Task<bool> CopyTableData(SQLiteAsyncConnection sourceConn, SQLiteAsyncConnection destConn, string tableName)
        {
            try
            {
                LogMessage($"Recovering data from table: {tableName}...", true);

                // Get table schema info using proper PRAGMA query
                var tableInfo = await GetTableColumns(sourceConn, tableName);
                if (tableInfo.Count == 0)
                {
                    LogMessage($"[!] Could not get column info for table {tableName}", true);
                    return false;
                }

                var columnList = string.Join(", ", tableInfo.Select(c => QuoteIdentifier(c.name)));
                
                var rowCount = await CopyTableDataUsingParameterizedQueries(sourceConn, destConn, tableName, columnList);
                LogMessage($"    Recovered {rowCount} rows from {tableName}", true);
                return rowCount > 0;
            }
            catch (Exception ex)
            {
                LogMessage($"[!] Error copying table {tableName}: {ex.Message}", true);
                return false;
            }
        }

        /// <summary>
        /// Pages through the table with LIMIT/OFFSET in batches of 1000 inside one destination
        /// transaction and returns the number of rows inserted. Example: with 2500 rows, the
        /// batches at offsets 0, 1000 and 2000 read 1000, 1000 and 500 rows, and the short last
        /// batch ends the loop.
        /// </summary>
        private async Task<int> CopyTableDataUsingParameterizedQueries(SQLiteAsyncConnection sourceConn, SQLiteAsyncConnection destConn, string tableName, string columnList)
        {
            int totalRows = 0;
            int offset = 0;
            const int batchSize = 1000;
            bool hasMoreData = true;

            // Use a transaction for better performance
            await destConn.ExecuteAsync("BEGIN TRANSACTION");

            try
            {
                // A batch that throws is skipped by moving the offset forward one batch size. This
                // lets reading continue past a damaged region instead of stopping the whole table.
                while (hasMoreData)
                {
                    try
                    {
                        // Quote table name and use LIMIT/OFFSET
                        var quotedTableName = QuoteIdentifier(tableName);
                        var selectQuery = $"SELECT {columnList} FROM {quotedTableName} LIMIT {batchSize} OFFSET {offset}";
                        
                        // Use raw SQLite3 API directly with the source connection
                        var conn = sourceConn.GetConnection();
                        // The statement is prepared on the raw handle so that each value can be
                        // read with its own storage class rather than being mapped to a .NET type.
                        var stmt = SQLite3.Prepare2(conn.Handle, selectQuery);
                        
                        try
                        {
                            int rowsRead = 0;
                            // Stepping stops at the first result other than Row. That covers the
                            // end of the batch and also an error the corrupted file reports
                            // partway through.
                            while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                            {
                                rowsRead++;
                                var columnPlaceholders = new List<string>();
                                var parameterValues = new List<object?>();

                                // Extract all column values using SQLite3 API
                                int columnCount = SQLite3.ColumnCount(stmt);
                                
                                for (int i = 0; i < columnCount; i++)
                                {
                                    // The type is read per value, not from the declared column
                                    // type, so a column holding mixed storage classes is copied
                                    // value by value as stored.
                                    var columnType = SQLite3.ColumnType(stmt, i);
                                    object? value = null;
                                    
                                    switch (columnType)
                                    {
                                        case SQLite3.ColType.Integer:
                                            value = SQLite3.ColumnInt64(stmt, i);
                                            break;
                                        case SQLite3.ColType.Float:
                                            value = SQLite3.ColumnDouble(stmt, i);
                                            break;
                                        case SQLite3.ColType.Text:
                                            value = SQLite3.ColumnString(stmt, i);
                                            break;
                                        case SQLite3.ColType.Blob:
                                            value = SQLite3.ColumnBlob(stmt, i);
                                            break;
                                        case SQLite3.ColType.Null:
                                            value = null;
                                            break;
                                    }
                                    
                                    // The placeholders are numbered in column order, @p0, @p1 and
                                    // so on, and SQLite binds them by position to the array passed
                                    // to ExecuteAsync.
                                    columnPlaceholders.Add($"@p{i}");
                                    parameterValues.Add(value);
                                }

                                // Build INSERT query with quoted table name
                                if (parameterValues.Count > 0)
                                {
                                    var insertQuery = $"INSERT INTO {quotedTableName} ({columnList}) VALUES ({string.Join(", ", columnPlaceholders)})";
                                    
                                    try
                                    {
                                        // Each row is inserted on its own, so one rejected row
                                        // does not affect the others in the batch.
                                        await destConn.ExecuteAsync(insertQuery, parameterValues.ToArray());
                                        totalRows++;
                                    }
                                    catch (Exception ex)
                                    {
                                        LogMessage($"[!] Warning: Skipping corrupted row: {ex.Message}", true);
                                        continue;
                                    }
                                }
                            }
                            
                            // If we read less than batchSize rows, that was the last batch
                            if (rowsRead < batchSize)
                            {
                                hasMoreData = false;
                            }
                        }
                        finally
                        {
                            // The statement is finalized even when reading throws. The outer catch
                            // then moves on to the next offset.
                            SQLite3.Finalize(stmt);
                        }

                        // The offset grows by a full batch whether or not some rows in this batch
                        // were rejected on insert.
                        offset += batchSize;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"[!] Warning: Error in batch at offset {offset}: {ex.Message}", true);
                        offset += batchSize;
                        
                        // If we've tried too many times, stop
                        if (offset > 1000000) // Reasonable safety limit
                        {
                            hasMoreData = false;
                        }
                    }
                }

                // Commit the transaction
                await destConn.ExecuteAsync("COMMIT");
            }
            catch (Exception ex)
            {
                // Rollback on error
                await destConn.ExecuteAsync("ROLLBACK");
                LogMessage($"[!] Transaction failed: {ex.Message}", true);
            }

            return totalRows;
        }

        /// <summary>
        /// Copies each AUTOINCREMENT counter so that newly inserted rows in the rebuilt file get
        /// ids above those already used. Every failure is logged and never stops the repair.
        /// </summary>
        private async Task CopySqliteSequence(SQLiteAsyncConnection sourceConn, SQLiteAsyncConnection destConn)
        {
            try
            {
                // Check if sqlite_sequence table exists in the source.
                var sequenceTableExists = await sourceConn.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='sqlite_sequence'");
    
                // A source without AUTOINCREMENT tables has no sqlite_sequence table, and
                // selecting from it would fail.
                if (sequenceTableExists == 0)
                {
                    LogMessage("    No AUTOINCREMENT tables found, skipping sequence restoration.", true);
                    return;
                }

                // 1. Fetch all sequence data into a temporary dictionary using raw SQLite calls
                var conn = sourceConn.GetConnection();
                var destConnObj = destConn.GetConnection();
                var stmt = SQLite3.Prepare2(conn.Handle, "SELECT name, seq FROM sqlite_sequence");
        
                // All source rows are read into memory and the statement is finalized before any
                // destination writes begin. If a name appears twice, the later row wins.
                var sequenceData = new Dictionary<string, long>();

                try
                {
                    while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                    {
                        var name = SQLite3.ColumnString(stmt, 0);
                        var seq = SQLite3.ColumnInt64(stmt, 1);
                        sequenceData[name] = seq;
                    }
                }
                finally
                {
                    // Ensure the reader is closed to free the connection
                    SQLite3.Finalize(stmt);
                }

                // 2. Check if there's any data to copy
                if (sequenceData.Any())
                {
                    // 3. Now that the reader is closed, execute updates/inserts on the destination
                    foreach (var entry in sequenceData)
                    {
                        var tableName = entry.Key;
                        var currentSeq = entry.Value;
                        
                        try
                        {
                            // The table name is embedded as a quoted string literal, while the
                            // counter value is a long and is written in as a number.
                            var quotedName = QuoteString(tableName);
                            
                            // First try to update existing sequence
                            var updateQuery = $"UPDATE sqlite_sequence SET seq = {currentSeq} WHERE name = {quotedName}";
                            
                            var destStmt = SQLite3.Prepare2(destConnObj.Handle, updateQuery);
                            try
                            {
                                SQLite3.Step(destStmt);
                                SQLite3.Finalize(destStmt);
                                
                                // If update didn't affect any rows, insert new sequence
                                if (SQLite3.Changes(destConnObj.Handle) == 0)
                                {
                                    var insertQuery = $"INSERT INTO sqlite_sequence (name, seq) VALUES ({quotedName}, {currentSeq})";
                                    var insertStmt = SQLite3.Prepare2(destConnObj.Handle, insertQuery);
                                    try
                                    {
                                        SQLite3.Step(insertStmt);
                                    }
                                    finally
                                    {
                                        SQLite3.Finalize(insertStmt);
                                    }
                                }
                                
                                LogMessage($"    Restored AUTOINCREMENT counter for {tableName} to {currentSeq}", true);
                            }
                            catch
                            {
                                // On failure the statement is finalized before the exception goes
                                // to the per-table catch, which logs it and continues with the
                                // next table.
                                SQLite3.Finalize(destStmt);
                                throw;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"[!] Warning: Could not restore sequence for table {tableName}: {ex.Message}", true);
                        }
                    }
                    LogMessage($"    Processed AUTOINCREMENT counters for {sequenceData.Count} tables.", true);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"[!] Warning: Could not fully restore sqlite_sequence table. Some AUTOINCREMENT counters may be reset. Error: {ex.Message}", true);
            }
        }

        private async Task<List<TableInfoRow>> GetTableColumns(SQLiteAsyncConnection conn, string tableName)
        {
            var columns = new List<TableInfoRow>();
            
            try
            {
                // Use proper PRAGMA query
                var pragmaQuery = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
                columns = await conn.QueryAsync<TableInfoRow>(pragmaQuery);
            }
            catch (Exception ex)
            {
                LogMessage($"[!] Error getting columns for table {tableName}: {ex.Message}", true);
            }

            return columns;
        }

        /// <summary>
        /// Every object is attempted even if earlier ones fail, and only the objects actually
        /// created are counted.
        /// </summary>
        private async Task CopyDatabaseObjects(SQLiteAsyncConnection destConn, List<SqliteMasterRow> objects)
        {
            try
            {
                LogMessage("Recreating indexes, views, and triggers...", true);
                
                // Sort objects to ensure proper creation order (indexes first, then views, then triggers)
                var sortedObjects = objects
                    .Where(o => !string.IsNullOrWhiteSpace(o.sql))
                    .OrderBy(o => o.type == "index" ? 1 : o.type == "view" ? 2 : 3)
                    .ToList();

                var createdObjects = 0;
                foreach (var obj in sortedObjects)
                {
                    try
                    {
                        await destConn.ExecuteAsync(obj.sql);
                        createdObjects++;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"[!] Warning: Could not create {obj.type} '{obj.name}': {ex.Message}", true);
                    }
                }
                
                LogMessage($"    Created {createdObjects} database objects", true);
            }
            catch (Exception ex)
            {
                LogMessage($"[!] Error copying database objects: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Returns false without opening anything when the _FIXED file is missing or empty.
        /// Otherwise it passes only when the first result of integrity_check is "ok" in any letter
        /// case. When problems are found, that result is instead the first error message.
        /// </summary>
        private async Task<bool> VerifyIntegrity()
        {
            if (!File.Exists(_fixedDbFilePath) || new FileInfo(_fixedDbFilePath).Length == 0)
            {
                return false;
            }

            SQLiteAsyncConnection? conn = null;
            try
            {
                conn = new SQLiteAsyncConnection(_fixedDbFilePath, storeDateTimeAsTicks: true);
                var integrityResult = await conn.ExecuteScalarAsync<string>("PRAGMA integrity_check;");
                return "ok".Equals(integrityResult, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogMessage($"[!] Error during integrity check on new DB: {ex.Message}", true);
                return false;
            }
            finally
            {
                if (conn is not null)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Worked example: for the input data/app.db3, the full path is resolved first. The rebuilt
        /// file becomes app_FIXED.db3 and the backup becomes app_CORRUPTED_BACKUP.db3, both in the
        /// same directory as the original.
        /// </summary>
        private void SetupPaths(string dbPath)
        {
            _dbFilePath = Path.GetFullPath(dbPath);
            _dbDirectory = Path.GetDirectoryName(_dbFilePath) ?? "";
            _dbFileName = Path.GetFileNameWithoutExtension(_dbFilePath);
            _fixedDbFilePath = Path.Combine(_dbDirectory, _dbFileName + "_FIXED.db3");
            _backupPath = Path.Combine(_dbDirectory, _dbFileName + "_CORRUPTED_BACKUP.db3");
        }

        private void BackupCorruptedFile()
        {
            File.Copy(_dbFilePath, _backupPath, true);
        }

        /// <summary>
        /// Moves the verified file over the original. If File.Replace throws, it falls back to
        /// deleting the original and then moving the new file into place.
        /// </summary>
        private void FinalizeSuccess()
        {
            try
            {
                // The null backup argument tells File.Replace not to keep the replaced file. The
                // separate backup copy already holds the original content.
                if (File.Exists(_dbFilePath))
                    File.Replace(_fixedDbFilePath, _dbFilePath, null);
                else
                    File.Move(_fixedDbFilePath, _dbFilePath);
            }
            catch (Exception ex)
            {
                // Fall back to delete + move if Replace fails
                LogMessage($"[!] File.Replace failed ({ex.Message}); falling back to delete+move", true);
                if (File.Exists(_dbFilePath)) File.Delete(_dbFilePath);
                File.Move(_fixedDbFilePath, _dbFilePath);
            }
            // Delete stale WAL/SHM/journal sidecars left over from the original database.
            foreach (var sidecar in new[] { _dbFilePath + "-wal", _dbFilePath + "-shm", _dbFilePath + "-journal" })
            {
                try { if (File.Exists(sidecar)) File.Delete(sidecar); }
                catch (Exception ex) { LogMessage($"[!] Could not delete sidecar {sidecar}: {ex.Message}", true); }
            }
            // The backup is deleted only on this success path. Every failure path keeps it.
            if (File.Exists(_backupPath)) File.Delete(_backupPath);
        }

        /// <summary>
        /// Only the _FIXED file is removed, and the original file is left untouched.
        /// </summary>
        private void CleanupAfterFailure()
        {
            if (File.Exists(_fixedDbFilePath)) File.Delete(_fixedDbFilePath);
            LogMessage($"...Temporary files have been cleaned up.", true);
            LogMessage($"...A backup of the original file remains at: {_backupPath}", true);
        }

        /// <summary>
        /// Sub-messages are indented by four spaces so that they group under the step line logged
        /// before them.
        /// </summary>
        private void LogMessage(string message, bool isSubMessage = false)
        {
            Log?.Invoke(isSubMessage ? $"    {message}" : message);
        }

        // Helper method to safely quote identifiers
        private static string QuoteIdentifier(string value)
        {
            return $"\"{(value ?? "").Replace("\"", "\"\"")}\"";
        }

        // Helper method to safely quote string values
        private static string QuoteString(string value)
        {
            return $"'{(value ?? "").Replace("'", "''")}'";
        }

        /// <summary>
        /// The property names match the sqlite_master columns, so sqlite-net can fill them by name
        /// from the schema query. The query selects only name, type and sql, so tbl_name and
        /// rootpage keep their default values.
        /// </summary>
        private class SqliteMasterRow
        {
            public string? type { get; set; }
            public string? name { get; set; }
            public string? tbl_name { get; set; }
            public int rootpage { get; set; }
            public string? sql { get; set; }
        }

        private class TableInfoRow
        {
            public int cid { get; set; }
            public string? name { get; set; }
            public string? type { get; set; }
            public int notnull { get; set; }
            public string? dflt_value { get; set; }
            public int pk { get; set; }
        }

        /// <summary>
        /// The properties mirror the two columns of sqlite_sequence, the table name and its
        /// last-used AUTOINCREMENT value.
        /// </summary>
        private class SqliteSequenceRow
        {
            public string? name { get; set; }
            public long seq { get; set; }
        }
    }
}
