/*
 * Uploads byte content to a remote server over FTP, explicit-TLS FTPS or SFTP, and moves or
 * deletes remote files, keeping one reusable client per protocol between calls. Each public entry
 * point takes the single-slot semaphore, so only one transfer or move runs at a time on the shared
 * clients and connection signature. A request is checked first, then turned into a URI whose
 * scheme picks the protocol, then passed to the FTPAsync or SFTPAsync worker. The workers report
 * failure as a message string, and an empty string means success; the public methods turn that
 * into a bool, "OK" or the message.
 */
using AlmeLio.Imaging;
using AlmeLio.Objects;
using FluentFTP;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    public class AsynchronousFtpUpLoader : IDisposable
    {
        /// <summary>
        /// Lazily created and reused by SFTPAsync and SFTPMoveAsync while the connection signature
        /// still matches; Close sets it back to null.
        /// </summary>
        private SftpClient _sftpClient;
        private AsyncFtpClient _ftpClient;
        /// <summary>
        /// Records protocol, host, port, username and password of the last connection made. Both
        /// FTP and SFTP paths write it, and their prefixes differ, so switching protocol between
        /// calls always forces a fresh connection.
        /// </summary>
        private string _connSig;
        /// <summary>
        /// Holds one slot, so the clients and _connSig are only touched by one operation at a time;
        /// every public method releases it in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _operationGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Worked out by TryResolveProtocol from the URI scheme together with the caller's SFTP
        /// flag.
        /// </summary>
        private enum TransferProtocol
        {
            Ftp,
            Ftps,
            Sftp
        }

        /// <summary>
        /// Returns true on success; any validation or transfer message is raised as an exception
        /// and caught here, so callers only see false, and the cause goes to the log.
        /// </summary>
        public async Task<bool> Send(ConfigurationData.configurationServer ftpServer, string filename, byte[] content, string sourcePath)
        {
            try
            {
                await _operationGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // No timeout is passed, so the default of -1 leaves the FTP client at the
                    // library defaults and gives SFTP a 30000 ms timeout.
                    string ret = await ProcessFtpRequestAsync(ftpServer.server, ftpServer.port, ftpServer.usepassive, ftpServer.username, ftpServer.password,
                        filename, sourcePath, ftpServer.rename, ftpServer.sftp, content).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(ret))
                    {
                        throw new ApplicationException(ret);
                    }
                }
                finally
                {
                    _operationGate.Release();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uploads a bundled image as agent_test.jpg with a 5000 ms timeout. It returns "OK" on
        /// success, or else the error text, so a settings screen can show the outcome.
        /// </summary>
        public async Task<string> Test(ConfigurationData.configurationServer ftpServer)
        {
            string filename = "agent_test.jpg";
            // With content already loaded, the empty source path is never read.
            string sourcePath = "";
            byte[] content = ImageHelpers.GetBytes("cam_removed.jpg");
            try
            {
                await _operationGate.WaitAsync().ConfigureAwait(false);
                string ret;
                try
                {
                    ret = await ProcessFtpRequestAsync(ftpServer.server, ftpServer.port, ftpServer.usepassive, ftpServer.username,
                        ftpServer.password, filename, sourcePath, ftpServer.rename, ftpServer.sftp, content, 5000).ConfigureAwait(false);
                }
                finally
                {
                    _operationGate.Release();
                }
                // The check happens after the gate is released, so logging does not hold up other
                // operations.
                if (!string.IsNullOrEmpty(ret))
                {
                    Logger.LogError(ret);
                    return ret;
                }
                return "OK";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// When newFilename is null or empty, MoveAsync deletes the file instead of moving it; the
        /// returned string is empty on success.
        /// </summary>
        public async Task<string> Move(ConfigurationData.configurationServer ftpServer, string filename, string newFilename)
        {
            await _operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await MoveAsync(ftpServer.server, ftpServer.port, ftpServer.usepassive, ftpServer.username, ftpServer.password, filename, newFilename, ftpServer.sftp);
            }
            finally
            {
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Waits at most 5000 ms for a running operation. On timeout it logs and returns, leaving
        /// both clients as they are, because tearing them down under a running transfer would break
        /// it.
        /// </summary>
        public void Close()
        {
            bool hasLock = false;
            try
            {
                hasLock = _operationGate.Wait(5000);
                if (!hasLock)
                {
                    Logger.LogMessage("Timed out waiting for FTP operation to finish during close");
                    return;
                }

                _sftpClient?.Disconnect();
                _sftpClient?.Dispose();
                _ftpClient?.Disconnect();
                _ftpClient?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Closing FTP Client");
            }
            finally
            {
                // The fields are cleared only when the gate was taken, so the next upload builds
                // new clients. _connSig is kept, but the null client checks still force a
                // reconnect.
                if (hasLock)
                {
                    _sftpClient = null;
                    _ftpClient = null;
                    _operationGate.Release();
                }
            }
        }

        public void Dispose()
        {
            Close();
            _operationGate.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Checks the inputs in order and returns the first problem as a message; only then does it
        /// dispatch. When content is null and a source path is given, the bytes are read from disk
        /// first.
        /// </summary>
        private async Task<string> ProcessFtpRequestAsync(string server, int port, bool passive, string username, string password,
            string filename, string sourcePath, bool rename, bool useSftp, byte[] content, int timeout = -1)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                return "FTP server is not configured.";
            }

            // Ports outside the TCP range 1 to 65535 are rejected before any URI is built.
            if (port <= 0 || port > 65535)
            {
                return "FTP port is invalid.";
            }

            if (string.IsNullOrWhiteSpace(filename))
            {
                return "FTP destination filename is missing.";
            }

            // Supplied content takes priority, and the file at sourcePath is only read when no
            // bytes were passed in.
            if (content == null && !string.IsNullOrEmpty(sourcePath))
            {
                content = await Helper.ReadBytesWithRetry(new FileInfo(sourcePath)).ConfigureAwait(false);
            }

            if (content == null)
            {
                return "File content is missing and could not be read from source path.";
            }

            if (!TryBuildDestinationUri(server, port, filename, useSftp, out Uri destUri, out TransferProtocol protocol, out string destinationError))
            {
                return destinationError;
            }

            if (protocol == TransferProtocol.Sftp && !string.Equals(destUri.Scheme, "sftp", StringComparison.OrdinalIgnoreCase))
            {
                return "Expected an SFTP server URL.";
            }

            string hostName = destUri.Host;
            // AbsolutePath keeps percent escapes, so it is unescaped back to the real name; for
            // example "%20" becomes a space before the path check and upload.
            string remotePath = Uri.UnescapeDataString(destUri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return "FTP server host is missing.";
            }

            if (!IsSafeRemotePath(remotePath))
            {
                return "FTP destination path is invalid.";
            }

            Logger.LogDebug($"Server: {server} Path:{filename}");

            if (protocol == TransferProtocol.Sftp)
            {
                return await SFTPAsync(hostName, port, username, password, remotePath, content, rename, timeout);
            }
            // FTP and FTPS share one worker, and the bool switches on explicit TLS.
            return await FTPAsync(hostName, port, passive, username, password, remotePath, content, rename, timeout, protocol == TransferProtocol.Ftps);
        }

        private static Uri Combine(string baseUrl, int port, string relativePath)
        {
            UriBuilder uriBuilder = new UriBuilder(new Uri(baseUrl))
            {
                Port = port
            };

            string path = uriBuilder.Path;
            if (!path.EndsWith("/"))
            {
                path += "/";
            }

            if (relativePath.StartsWith("/"))
            {
                relativePath = relativePath.TrimStart('/');
            }

            uriBuilder.Path = path + relativePath;

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Rejects empty paths, backslashes and any "." or ".." segment so a name cannot climb out
        /// of its folder. Empty segments are dropped first, so "/a//b.jpg" passes while
        /// "/a/../b.jpg" fails.
        /// </summary>
        private static bool IsSafeRemotePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Contains('\\'))
            {
                return false;
            }

            string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                if (segment == "." || segment == "..")
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryBuildDestinationUri(string server, int port, string filename, bool useSftp,
            out Uri uri, out TransferProtocol protocol, out string error)
        {
            uri = null;
            error = "";
            protocol = useSftp ? TransferProtocol.Sftp : TransferProtocol.Ftp;
            try
            {
                string serverUrl = server;
                if (!serverUrl.Contains("://"))
                {
                    serverUrl = (useSftp ? "sftp://" : "ftp://") + serverUrl;
                }

                uri = Combine(serverUrl, port, filename);
                return TryResolveProtocol(uri, useSftp, out protocol, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same scheme defaulting and protocol check as TryBuildDestinationUri, but it keeps only
        /// host and port, because moves and deletes take their paths apart.
        /// </summary>
        private static bool TryBuildServerUri(string server, int port, bool useSftp,
            out Uri uri, out TransferProtocol protocol, out string error)
        {
            uri = null;
            error = "";
            protocol = useSftp ? TransferProtocol.Sftp : TransferProtocol.Ftp;
            try
            {
                string serverUrl = server;
                if (!serverUrl.Contains("://"))
                {
                    serverUrl = (useSftp ? "sftp://" : "ftp://") + serverUrl;
                }

                UriBuilder uriBuilder = new UriBuilder(new Uri(serverUrl))
                {
                    Port = port
                };
                uri = uriBuilder.Uri;
                return TryResolveProtocol(uri, useSftp, out protocol, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static bool TryResolveProtocol(Uri uri, bool useSftp, out TransferProtocol protocol, out string error)
        {
            protocol = useSftp ? TransferProtocol.Sftp : TransferProtocol.Ftp;
            error = "";
            if (string.Equals(uri.Scheme, "sftp", StringComparison.OrdinalIgnoreCase))
            {
                protocol = TransferProtocol.Sftp;
                if (!useSftp)
                {
                    error = "Set the SFTP option when using an sftp:// server URL.";
                    return false;
                }
            }
            else if (string.Equals(uri.Scheme, "ftp", StringComparison.OrdinalIgnoreCase))
            {
                protocol = TransferProtocol.Ftp;
                if (useSftp)
                {
                    error = "Expected an SFTP server URL.";
                    return false;
                }
            }
            else if (string.Equals(uri.Scheme, "ftps", StringComparison.OrdinalIgnoreCase))
            {
                protocol = TransferProtocol.Ftps;
                if (useSftp)
                {
                    error = "Expected an SFTP server URL.";
                    return false;
                }
            }
            else
            {
                error = "Expected ftp://, ftps:// or sftp:// server URL.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Here filename is the unescaped path from the destination URI. The client is rebuilt when
        /// the signature changes or no client exists, and is only reconnected when it merely
        /// dropped.
        /// </summary>
        private async Task<string> FTPAsync(string host, int port, bool passive, string username, string password,
            string filename, byte[] content, bool rename, int timeout, bool useFtps)
        {
            try
            {
                string currentConnSig = $"{(useFtps ? "FTPS" : "FTP")},{host},{port},{username},{password}";
                if (currentConnSig != _connSig || _ftpClient == null)
                {
                    _connSig = currentConnSig;
                    // The field is cleared before the old client is disposed, so an exception from
                    // Dispose cannot leave a disposed client stored for reuse.
                    var oldClient = _ftpClient;
                    _ftpClient = null;

                    if (oldClient != null)
                    {
                        try
                        {
                            oldClient.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "Failed to dispose of old FTP client");
                        }
                    }
                    _ftpClient = new AsyncFtpClient(host, username, password, port);
                    // Passive uses PASVEX, which in FluentFTP ignores the address in the server's
                    // PASV reply and reuses the control host; otherwise AutoActive.
                    _ftpClient.Config.DataConnectionType = passive ? FtpDataConnectionType.PASVEX : FtpDataConnectionType.AutoActive;
                    _ftpClient.Config.EncryptionMode = useFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
                    // Timeouts are set only when a client is created. A reused client keeps the
                    // timeouts of the call that built it, and a non-positive value leaves the
                    // library defaults.
                    if (timeout > 0)
                    {
                        _ftpClient.Config.ConnectTimeout = timeout;
                        _ftpClient.Config.ReadTimeout = timeout;
                        _ftpClient.Config.DataConnectionConnectTimeout = timeout;
                        _ftpClient.Config.DataConnectionReadTimeout = timeout;
                    }
                    await _ftpClient.Connect();
                }
                else if (!_ftpClient.IsConnected)
                {
                    await _ftpClient.Connect();
                }

                //make filename a full path
                string remotePath = filename.StartsWith("/") ? filename : "/" + filename;
                // Checked again because this worker gets a path that has had its leading slash
                // added.
                if (!IsSafeRemotePath(remotePath))
                {
                    return "FTP destination path is invalid.";
                }
                string originalFilename = remotePath;
                // With rename on, the data goes to name.tmp and is renamed after a successful
                // upload, so the final name only shows up once the whole file is written.
                if (rename)
                {
                    remotePath += ".tmp";
                }
                
                // Overwrites any existing file; the final true asks FluentFTP to create missing
                // remote directories.
                FtpStatus uploaded = await _ftpClient.UploadBytes(content, remotePath, FtpRemoteExists.Overwrite, true);

                if (uploaded != FtpStatus.Success)
                {
                    return $"FTP Upload failed with status: {uploaded}";
                }

                if (rename)
                {
                    await _ftpClient.Rename(remotePath, originalFilename);
                }

                Logger.LogMessage("Sent " + originalFilename + " to " + host);
                return "";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Same reuse rule as FTP, but a disconnected client is also replaced rather than
        /// reconnected. It uses password authentication only, and the timeout is the given value or
        /// 30000 ms.
        /// </summary>
        private async Task<string> SFTPAsync(string server, int port, string username, string password, string filename,
            byte[] contents, bool rename, int timeout)
        {
            try
            {
                string currentConnSig = $"SFTP,{server},{port},{username},{password}";
                if (currentConnSig != _connSig || _sftpClient == null || !_sftpClient.IsConnected)
                {
                    _connSig = currentConnSig;
                    _sftpClient?.Disconnect();
                    List<AuthenticationMethod> authenticationMethods = new List<AuthenticationMethod>
                    {
                        new PasswordAuthenticationMethod(username, password)
                    };
                    ConnectionInfo connectionInfo = new ConnectionInfo(server, port, username, authenticationMethods.ToArray())
                    {
                        Timeout = TimeSpan.FromMilliseconds(timeout > 0 ? timeout : 30000)
                    };
                    _sftpClient = new SftpClient(connectionInfo);
                    // SSH.NET calls block, so each one runs on the thread pool to keep the caller
                    // asynchronous.
                    await Task.Run(() => _sftpClient.Connect());
                }

                // Starts from the root because the working directory persists on the reused
                // client, and the relative upload below depends on it.
                await Task.Run(() => _sftpClient.ChangeDirectory("/"));

                string remoteFile = filename;
                if (!IsSafeRemotePath(remoteFile))
                {
                    return "SFTP destination path is invalid.";
                }
                string originalFilename = filename;
                if (rename)
                {
                    remoteFile += ".tmp";
                }

                // Path.GetDirectoryName can return backslash separators on Windows, so they are
                // turned back into the forward slashes SFTP expects.
                string directoryPath = Path.GetDirectoryName(remoteFile)?.Replace('\\', '/');
                string simpleFilename = Path.GetFileName(remoteFile);
                if (string.IsNullOrWhiteSpace(simpleFilename))
                {
                    return "SFTP destination filename is missing.";
                }

                // Creates each missing level in turn and then enters the deepest one. Example:
                // "/cam/day/a.jpg.tmp" checks /cam, then /cam/day, uploads "a.jpg.tmp" there and
                // renames it to "a.jpg".
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    string[] directories = directoryPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string currentDir = "";
                    foreach (string dir in directories)
                    {
                        currentDir += "/" + dir;
                        if (!_sftpClient.Exists(currentDir))
                        {
                            await Task.Run(() => _sftpClient.CreateDirectory(currentDir));
                        }
                    }

                    await Task.Run(() => _sftpClient.ChangeDirectory(currentDir));
                }

                using (var stream = new MemoryStream(contents))
                {
                    // The final true overwrites an existing remote file of the same name.
                    await Task.Run(() => _sftpClient.UploadFile(stream, simpleFilename, true));
                }

                if (rename)
                {
                    string originalSimpleFilename = Path.GetFileName(originalFilename);
                    await Task.Run(() => _sftpClient.RenameFile(simpleFilename, originalSimpleFilename));
                }

                // Going back to root leaves the shared client in a known state for the next call.
                await Task.Run(() => _sftpClient.ChangeDirectory("/"));

                Logger.LogMessage("Sent " + originalFilename + " to " + server);
                return "";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Deletes filename when newFilename is null or empty; otherwise it moves it, overwriting
        /// on FTP. Both names are checked with a leading slash added, but the FTP branch passes
        /// them on as given.
        /// </summary>
        private async Task<string> MoveAsync(string server, int port, bool passive, string username, string password,
            string filename, string newFilename, bool useSftp)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                return "FTP server is not configured.";
            }

            if (port <= 0 || port > 65535)
            {
                return "FTP port is invalid.";
            }

            if (string.IsNullOrWhiteSpace(filename))
            {
                return "FTP source filename is missing.";
            }

            // A missing newFilename is allowed, since it picks deletion; only a given value is
            // checked.
            if (!IsSafeRemotePath(filename.StartsWith("/") ? filename : "/" + filename) ||
                (!string.IsNullOrEmpty(newFilename) && !IsSafeRemotePath(newFilename.StartsWith("/") ? newFilename : "/" + newFilename)))
            {
                return "FTP move path is invalid.";
            }

            if (!TryBuildServerUri(server, port, useSftp, out Uri serverUri, out TransferProtocol protocol, out string serverError))
            {
                return serverError;
            }

            string hostName = serverUri.Host;
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return "FTP server host is missing.";
            }

            if (protocol == TransferProtocol.Sftp)
            {
                return await SFTPMoveAsync(hostName, port, username, password, filename, newFilename);
            }

            try
            {
                string currentConnSig = $"{(protocol == TransferProtocol.Ftps ? "FTPS" : "FTP")},{hostName},{port},{username},{password}";
                // Unlike FTPAsync, a disconnected client is replaced here, and no timeouts are
                // set, so the library defaults apply.
                if (currentConnSig != _connSig || _ftpClient == null || !_ftpClient.IsConnected)
                {
                    _connSig = currentConnSig;
                    _ftpClient?.Dispose();

                    _ftpClient = new AsyncFtpClient(hostName, username, password, port);
                    _ftpClient.Config.DataConnectionType = passive ? FtpDataConnectionType.PASVEX : FtpDataConnectionType.AutoActive;
                    _ftpClient.Config.EncryptionMode = protocol == TransferProtocol.Ftps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
                    await _ftpClient.Connect();
                }

                if (string.IsNullOrEmpty(newFilename))
                {
                    // delete the file
                    await _ftpClient.DeleteFile(filename);
                    Logger.LogMessage("Deleted " + filename + " on " + hostName);
                }
                else
                {
                    // move the file
                    await _ftpClient.MoveFile(filename, newFilename, FtpRemoteExists.Overwrite);
                    Logger.LogMessage($"Moved {filename} to {newFilename} on {hostName}");
                }
                return "";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Paths are made absolute with a leading slash, so deletes and renames do not depend on
        /// the working directory; the finally block still resets it to root.
        /// </summary>
        private async Task<string> SFTPMoveAsync(string server, int port, string username, string password,
            string oldFullPath, string newFullPath)
        {
            try
            {
                string currentConnSig = $"SFTP,{server},{port},{username},{password}";
                if (currentConnSig != _connSig || _sftpClient == null || !_sftpClient.IsConnected)
                {
                    _connSig = currentConnSig;
                    _sftpClient?.Disconnect();

                    List<AuthenticationMethod> authenticationMethods = new List<AuthenticationMethod>
                    {
                        new PasswordAuthenticationMethod(username, password)
                    };
                    // No timeout is set on this connection, so the SSH.NET default applies instead
                    // of the upload path's 30000 ms.
                    ConnectionInfo connectionInfo = new ConnectionInfo(server, port, username, authenticationMethods.ToArray());
                    _sftpClient = new SftpClient(connectionInfo);
                    await Task.Run(() => _sftpClient.Connect());
                }

                await Task.Run(() => _sftpClient.ChangeDirectory("/"));

                if (string.IsNullOrEmpty(newFullPath))
                {
                    string deletePath = oldFullPath.StartsWith("/") ? oldFullPath : "/" + oldFullPath;
                    await Task.Run(() => _sftpClient.DeleteFile(deletePath));
                    Logger.LogMessage("Deleted " + deletePath + " on " + server);
                }
                else
                {
                    string fromPath = oldFullPath.StartsWith("/") ? oldFullPath : "/" + oldFullPath;
                    string toPath = newFullPath.StartsWith("/") ? newFullPath : "/" + newFullPath;
                    await Task.Run(() => _sftpClient.RenameFile(fromPath, toPath));
                    Logger.LogMessage($"Moved {fromPath} to {toPath} on {server}");
                }
                return "";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return ex.Message;
            }
            finally
            {
                // always reset directory for subsequent uploads
                if (_sftpClient != null && _sftpClient.IsConnected)
                {
                    // Errors are swallowed so that a failed reset cannot replace the result
                    // already returned from the try or catch.
                    try { await Task.Run(() => _sftpClient.ChangeDirectory("/")); } catch { }
                }
            }
        }

    }
}
