/*
 * Moves virtual machine disk images between this machine and one remote host, and runs qm commands
 * there to suspend, resume, freeze or thaw a guest and to import a disk. Each operation builds its
 * own SCP, SFTP or SSH client from the host, port and credentials set in the constructor, and
 * disposes of it before returning. Downloads read an LVM volume with dd or copy a file with SCP.
 * Uploads pipe into a remote dd or use SCP, and WriteRAWToLVM can then copy a remote temp file
 * onto a volume. Transfers send throttled JSON progress through PipeManager and poll
 * GlobalFuntions for a user abort.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Diagnostics;

namespace RalraVel
{
    public class SSHClient
    {
        private string host;
        private string username;
        /// <summary>
        /// Used for password authentication by every SCP, SFTP and SSH client created below.
        /// </summary>
        private string password;
        private int port;

        /// <summary>
        /// The port arrives as text. "2222" gives 2222, while null, "abc", "0" or "-5" leave the
        /// default 22, because TryParse must succeed and the value must be above zero.
        /// </summary>
        public SSHClient(string host, string username, string password, string? port = null)
        {
            this.host = host;
            this.username = username;
            this.password = password;
            this.port = 22;
            if (port != null)
            {
                int porta = 22;
                if (int.TryParse(port, out porta) && porta > 0)
                {
                    this.port = porta;
                }
            }
        }

        /// <summary>
        /// Wraps a value in single quotes for a POSIX shell, so spaces and metacharacters in paths
        /// and ids reach the remote command as one literal word. Null becomes the empty word ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            if (value == null)
            {
                return "''";
            }
            // Each embedded quote closes the quoted run, adds an escaped quote and reopens it, so
            // it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Chooses the transfer by the disk's config text. A config containing "lvm"
        /// (case-sensitive) is read as a block device with dd over SSH, and any other config is
        /// copied as a file with SCP. Both paths write DestinationPath, report bytes and elapsed
        /// milliseconds through the ref parameters, and return whether the copy succeeded.
        /// </summary>
        public bool DownloadFile(string node, string vm, VirtualMachieDisk disk, string DestinationPath, ref long ByteDownloaded, ref double millisecondsTodo)
        {
            if (disk.config.Contains("lvm"))
            {
                return DownloadDiskFromLVM(node, vm, disk, DestinationPath, ref ByteDownloaded, ref millisecondsTodo);
            }
            return DownloadFileSSH(node, vm, disk, DestinationPath, ref ByteDownloaded, ref millisecondsTodo);
        }

        /// <summary>
        /// Copies disk.path with SCP into a local file, sending backup progress and polling for an
        /// abort on every progress callback. Returns true when scp.Download completes without
        /// throwing. The elapsed time covers connect, size lookup and transfer, and it is assigned
        /// after the try block, so it is set whether the copy succeeded or failed.
        /// </summary>
        private bool DownloadFileSSH(string node, string vmid, VirtualMachieDisk disk, string localPath, ref long BytesDownloaded, ref double millisecondstodo)
        {
            bool DownloadOk = false;
            string aborted = null;
            // The outputs start at zero so a failed attempt reports no bytes instead of a value
            // left over from the caller.
            BytesDownloaded = 0;
            millisecondstodo = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            GlobalFuntions.WriteLog($"Start to download<SCP> disk {disk.path} to {localPath}");
            try
            {
                using (var scp = new ScpClient(host, port, username, password))
                {
                    scp.Connect();
                    // When Connect returns without connecting, the method logs this and returns
                    // false without creating the local file.
                    if (!scp.IsConnected)
                    {
                        GlobalFuntions.WriteLog("<SCP> Connection failed ");
                    }
                    else
                    {
                        // FileMode.Create truncates any existing file at localPath, so each
                        // attempt starts from an empty file.
                        using (var output = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                        {
                            long totalBytes = 0;
                            long BytesWritten = 0;
                            var TimeToSendProgress = new Stopwatch();
                            TimeToSendProgress.Start();
                            // Bounds how long each SCP operation may wait on the server; a timeout
                            // surfaces as an exception that the catch below turns into false.
                            scp.OperationTimeout = TimeSpan.FromMinutes(5);
                            // A separate SFTP session reads the remote file's size so
                            // ProgressStream has the total before the copy starts. It logs in with
                            // the same credentials and is closed before scp.Download runs.
                            using (var sftp = new SftpClient(host, port, username, password))
                            {
                                sftp.Connect();
                                var attributes = sftp.GetAttributes(disk.path);
                                totalBytes = attributes.Size;
                                sftp.Disconnect();
                            }
                            // Data written by SCP passes through ProgressStream into output. The
                            // first callback keeps the latest byte count in BytesWritten; the
                            // second receives a percent and drives reporting and the abort check.
                            scp.Download(disk.path, new ProgressStream(output, totalBytes,
                                        bytes =>
                                        {
                                            BytesWritten = bytes;
                                        },
                                       percent =>
                                       {
                                           // Progress is sent when more than a second has passed
                                           // since the last send, or when percent is exactly
                                           // 100.00 so the final state is reported. The timer
                                           // restarts only after a send.
                                           if (TimeToSendProgress.ElapsedMilliseconds > 1000 || percent == 100.00)
                                           {
                                               string jsonResponse = JSONManager.PrepareToSendProgress(Operation.BKVM, node, vmid, disk.path, InfoStatusCodes.DOWNLOADINGDISK, percent, BytesWritten, totalBytes);
                                               // A null from PrepareToSendProgress means nothing is
                                               // sent for this tick; the timer still restarts.
                                               if (jsonResponse != null)
                                               {
                                                   PipeManager.SendLineToClient(jsonResponse);
                                               }
                                               TimeToSendProgress.Restart();
                                           }
                                           // The abort flag is polled on every callback, not only
                                           // on reporting ticks, so a cancel is noticed within one
                                           // chunk. aborted stays non-null for the catch block to
                                           // read.
                                           aborted = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                                           if (aborted != null)
                                           {
                                               output.Close();
                                               DownloadOk = false;
                                           }
                                       }));
                            DownloadOk = true;
                            // Takes the last count reported by ProgressStream, not the remote size
                            // read through SFTP.
                            BytesDownloaded = BytesWritten;
                        }
                        scp.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // An abort closes the output stream, so the download throws; only other failures are errors.
                if (aborted == null)
                {
                    GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"Error during the downwloading disk {disk.info} (SCP) EX {ex.Message}");
                }
                DownloadOk = false;
            }

            stopwatch.Stop();
            millisecondstodo = stopwatch.ElapsedMilliseconds;
            return DownloadOk;
        }

        private bool DownloadWithSCP(string node, string vmid, VirtualMachieDisk disk, string localPath, ref long ByteDownloaded, ref double millisecondstodo)
        {
            long downloadedBytes;
            long totalBytes;
            DateTime timeSendProgress;
            ByteDownloaded = 0;
            bool isDownloaded = false;
            string aborted = null;
            GlobalFuntions.WriteLog($"Try to download<SCP> disk {disk.path} to {localPath}");
            try
            {
                using (ScpClient scp = new ScpClient(host, port, username, password))
                {
                    scp.Connect();
                    try
                    {
                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();
                        using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                        {
                            totalBytes = 0;
                            downloadedBytes = 0;
                            timeSendProgress = DateTime.Now;
                            scp.Downloading += (sender, e) =>
                            {
                                downloadedBytes = e.Downloaded;
                                totalBytes = e.Size;
                                if (totalBytes > 0)
                                {
                                    double percent = (double)downloadedBytes / totalBytes * 100;
                                    if ((DateTime.Now - timeSendProgress).TotalMilliseconds > 1000)
                                    {
                                        timeSendProgress = DateTime.Now;
                                        string jsonResponse = JSONManager.PrepareToSendProgress(Operation.BKVM, node, vmid, disk.path, InfoStatusCodes.DOWNLOADINGDISK, percent, downloadedBytes, totalBytes);
                                        if (jsonResponse != null)
                                        {
                                            PipeManager.SendLineToClient(jsonResponse);
                                        }
                                    }
                                }
                                aborted = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                                if (aborted != null)
                                {
                                    fileStream.Close();
                                    isDownloaded = false;
                                }
                            };
                            scp.Download(disk.path, fileStream);
                            ByteDownloaded = downloadedBytes;
                        }
                        stopwatch.Stop();
                        millisecondstodo = stopwatch.ElapsedMilliseconds;
                        isDownloaded = true;
                    }
                    catch (Exception ex)
                    {
                        if (aborted == null)
                        {
                            GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"Error during the downwloading disk {disk.info} (SCP) EX {ex.Message}");
                        }
                        isDownloaded = false;
                    }
                    scp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"Error during the downwloading disk {disk.info} (SCP) EX {ex.Message}");
                isDownloaded = false;
            }
            return isDownloaded;
        }

        /// <summary>
        /// Reads a logical volume as a raw block device. blockdev gives its size, dd streams it to
        /// stdout, and this method copies that stream into localFilePath in 4 MiB chunks while
        /// sending progress and polling for an abort. dd's exit status after the stream ends
        /// decides success. ByteDownloaded is incremented from the value passed in, and
        /// millisecondstodo is assigned only once the read loop finishes.
        /// </summary>
        private bool DownloadDiskFromLVM(string node, string vmid, VirtualMachieDisk disk, string localFilePath, ref long ByteDownloaded, ref double millisecondstodo, bool compression = false)
        {
            bool DownloadOk = false;
            string aborted = null;
            string lvPath = disk.path;
            GlobalFuntions.WriteLog($"Try to download disk {disk.path} to {localFilePath}");
            // One SSH connection carries both the size query and the dd command.
            using (var ssh = new SshClient(new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password))))
            {
                try
                {
                    ssh.Connect();
                    // FileShare.None keeps other processes from opening the local file while the
                    // image is being written.
                    using (FileStream fs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        try
                        {
                            // blockdev --getsize64 prints the device size in bytes. long.Parse
                            // throws on any other output, including an empty result, and the inner
                            // catch logs that as a download error.
                            var sizeCommand = ssh.CreateCommand($"blockdev --getsize64 {ShellQuote(lvPath)}");
                            sizeCommand.Execute();
                            long totalBytes = long.Parse(sizeCommand.Result.Trim());
                            // status=progress sends dd's progress report to stderr, so stdout
                            // carries only volume data. The 4M block size matches the local
                            // buffer.
                            var cmd = ssh.CreateCommand($"dd if={ShellQuote(lvPath)} bs=4M status=progress");
                            cmd.CommandTimeout = TimeSpan.FromHours(1);
                            // BeginExecute returns at once, and the loop below drains OutputStream
                            // while dd is still producing data.
                            var asyncResult = cmd.BeginExecute();

                            var stream = cmd.OutputStream;
                            var errorStream = cmd.ExtendedOutputStream;

                            var stopwatch = Stopwatch.StartNew();
                            var timerSendProgress = Stopwatch.StartNew();

                            // 4 * 1024 * 1024 = 4,194,304 bytes, so a single read takes at most
                            // one dd block.
                            byte[] buffer = new byte[4 * 1024 * 1024];
                            int bytesRead;

                            // Read returns 0 once dd closes its stdout, which ends the loop.
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fs.Write(buffer, 0, bytesRead);
                                ByteDownloaded += bytesRead;
                                if (timerSendProgress.ElapsedMilliseconds > 1000)
                                {
                                    // Example: 1,073,741,824 bytes read of a 4,294,967,296-byte
                                    // volume gives 25.0 percent.
                                    double percent = ((double)ByteDownloaded * 100) / totalBytes;
                                    string jsonResponse = JSONManager.PrepareToSendProgress(Operation.BKVM, node, vmid, disk.path, InfoStatusCodes.DOWNLOADINGDISK, percent, ByteDownloaded, totalBytes);
                                    if (jsonResponse != null)
                                    {
                                        PipeManager.SendLineToClient(jsonResponse);
                                    }
                                    timerSendProgress.Restart();
                                }
                                // Checked after every chunk. Closing fs makes the next fs.Write
                                // throw, and the inner catch then skips logging because aborted is
                                // set.
                                aborted = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                                if (aborted != null)
                                {
                                    DownloadOk = false;
                                    fs.Close();
                                }
                            }

                            // EndExecute waits for dd to exit; its exit status tells whether the
                            // whole volume was read.
                            cmd.EndExecute(asyncResult);

                            stopwatch.Stop();
                            millisecondstodo = stopwatch.ElapsedMilliseconds;
                            // An exit status of 0 from dd marks success. A nonzero status is
                            // logged with dd's stderr text from cmd.Error.
                            DownloadOk = cmd.ExitStatus == 0;
                            if (!DownloadOk)
                            {
                                GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"(download disk) dd failed on {disk.path}: {cmd.Error}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception that follows a user abort is expected and is not
                            // logged. DownloadOk keeps the false it had before the exception.
                            if (aborted == null)
                            {
                                GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"(download disk) Error during the downwloading disk {disk.info} EX {ex.Message}");
                            }
                        }
                        ssh.Disconnect();
                    }
                }
                catch (Exception ex)
                {

                    if (aborted == null)
                    {
                        GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"(download disk) Error during the SSH connection EX {ex.Message}");
                    }
                }
            }
            return DownloadOk;
        }

        private bool DowloadWithSFTP(string node, string vm, VirtualMachieDisk disk, string destinationPath, ref long ByteDownloaded, ref double millisecondstodo)
        {
            bool DownloadOk = false;
            ByteDownloaded = 0;
            long totalBytesDownloaded = 0;
            try
            {
                using (var sftp = new SftpClient(host, port, username, password))
                {
                    sftp.Connect();
                    using (SftpFileStream srcFile = sftp.OpenRead(disk.path))
                    using (FileStream destFile = File.OpenWrite(destinationPath))
                    {
                        byte[] buffer = new byte[8 * 1024];
                        int bytesRead;
                        int currentSecond;
                        DateTime time = DateTime.Now;
                        currentSecond = time.Second;
                        while ((bytesRead = srcFile.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destFile.Write(buffer, 0, bytesRead);
                            totalBytesDownloaded += bytesRead;
                            double percentToSend = (((double)totalBytesDownloaded / disk.size)) * 100;
                            if (currentSecond != DateTime.Now.Second)
                            {
                                time = DateTime.Now;
                                currentSecond = time.Second;
                                PipeManager.SendOperationStatus(Operation.BKVM, node, vm, disk.path, InfoStatusCodes.DOWNLOADINGDISK, percentToSend, totalBytesDownloaded, disk.size);
                            }
                        }
                        ByteDownloaded = totalBytesDownloaded;
                        DownloadOk = true;
                    }
                    sftp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), $"Error during the downwloading disk {disk.info} (SCP) EX {ex.Message}");
                DownloadOk = false;
            }
            return DownloadOk;
        }

        /// <summary>
        /// Copies a local file to remotePath with SCP for the restore operation, after optionally
        /// creating PathToCreate with mkdir over a separate SSH session. Progress and abort polling
        /// run in the Uploading event. The result is true when the last reported uploaded count
        /// equals the local file length. A failed directory creation is logged and returns false
        /// without connecting SCP.
        /// </summary>
        public bool UploadFile(string node, int vmid, string localPath, string remotePath, string PathToCreate, ref long ByteUploaded, ref double millisecondsTodo)
        {
            bool dirMade = false;
            bool uploadOk = false;
            string ControlAbort = null;
            long totalBytesToUpload = 0;
            long totalBytes = 0;
            long uploadedBytes = 0;
            GlobalFuntions.WriteLog($"Try to upload file {localPath} to {remotePath}");
            try
            {
                using (ScpClient scp = new ScpClient(host, port, username, password))
                {
                    // A null PathToCreate skips directory creation and counts as success.
                    if (PathToCreate != null)
                    {
                        dirMade = MakeDir(PathToCreate);
                    }
                    else { dirMade = true; }
                    if (dirMade)
                    {
                        Stopwatch stopwatch = new Stopwatch();
                        Stopwatch timerProgress = new Stopwatch();
                        stopwatch.Start();
                        // The stopwatch starts before Connect, so millisecondsTodo includes
                        // connection time.
                        scp.Connect();
                        try
                        {
                            GlobalFuntions.WriteLog($"Uploading file {localPath} to {remotePath}");
                            using (var fileStream = new FileStream(localPath, FileMode.Open))
                            {
                                // The local file length is the figure the final success check
                                // compares against.
                                totalBytesToUpload = fileStream.Length;
                                totalBytes = 0;
                                timerProgress.Start();

                                scp.Uploading += (sender, e) =>
                                {
                                    uploadedBytes = e.Uploaded;
                                    // totalBytes follows the size SCP reports in each event. A
                                    // zero size skips reporting but not the abort check.
                                    totalBytes = e.Size;
                                    if (totalBytes > 0)
                                    {
                                        double percent = (double)uploadedBytes / totalBytes * 100;

                                        // Throttled like the downloads: at most one send per
                                        // second, plus one at exactly 100 percent. Reset followed
                                        // by Start has the same effect as Restart.
                                        if (timerProgress.ElapsedMilliseconds > 1000 || percent == 100.00)
                                        {
                                            timerProgress.Reset();
                                            string jsonResponse = JSONManager.PrepareToSendProgress(Operation.REVM, node, vmid.ToString(), remotePath, InfoStatusCodes.UPLOADINGDISK, percent, uploadedBytes, totalBytes);
                                            if (jsonResponse != null)
                                            {
                                                PipeManager.SendLineToClient(jsonResponse);
                                            }
                                            timerProgress.Start();
                                        }
                                    }
                                    // An abort of the restore stops this upload.
                                    ControlAbort = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM);
                                    if (ControlAbort != null)
                                    {
                                        // Closing the source stream makes scp.Upload fail on its
                                        // next read, which ends the transfer through the catch
                                        // below.
                                        fileStream.Close();
                                    }
                                };
                                scp.Upload(fileStream, remotePath);
                            }
                        }
                        catch (Exception ex)
                        {

                            // A set ControlAbort means the exception came from the stream closed
                            // on abort, so it is not reported as an error.
                            if (ControlAbort == null)
                            {
                                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Upload file {localPath} to {remotePath} EX : {ex.Message}");
                            }
                            uploadOk = false;
                        }
                        timerProgress.Stop();
                        scp.Disconnect();
                        ByteUploaded = uploadedBytes;
                        millisecondsTodo = stopwatch.ElapsedMilliseconds;
                        stopwatch.Stop();
                        // Success is judged by byte count. For a 10,485,760-byte file, the last
                        // Uploading event must report 10,485,760; an abort or error usually leaves
                        // uploadedBytes short and gives false.
                        uploadOk = uploadedBytes == totalBytesToUpload;
                    }
                    else
                    {
                        GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Upload file : error creating directory {PathToCreate} )");
                        uploadOk = false;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Upload file {localPath} to {remotePath} EX : {ex.Message}");
                uploadOk = false;
            }
            return uploadOk;
        }

        /// <summary>
        /// Uploads a local file for the restore operation by one of two routes. With isLVM it pipes
        /// the file into a remote dd that writes remotePath; otherwise it copies with SCP as
        /// UploadFile does. The LVM route succeeds when no abort was seen and dd exits with 0. The
        /// SCP route succeeds when the reported byte count matches the local file length.
        /// </summary>
        public bool UploadFile2(string node, int vmid, string localPath, string remotePath, string PathToCreate, ref long ByteUploaded, ref double millisecondsTodo, bool isLVM)
        {
            bool dirMade = false;
            bool uploadOk = false;
            string ControlAbort = null;
            long totalBytesToUpload = 0;
            long uploadedBytes = 0;
            GlobalFuntions.WriteLog($"UploadFile {localPath} to {remotePath}");
            // This length is read before the try block, so a missing local file throws to the
            // caller instead of returning false. The LVM branch computes its percent against it.
            totalBytesToUpload = new FileInfo(localPath).Length;

            try
            {
                if (isLVM)
                {
                    try
                    {
                        using (var ssh = new SshClient(new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password))))
                        {
                            ssh.Connect();
                            // 2 MiB dd blocks match the local buffer below (2 * 1024 * 1024 =
                            // 2,097,152 bytes). conv=fsync makes dd flush the target before
                            // exiting, so its exit status covers the data reaching the device.
                            int blockSizeMB = 2;
                            using (var command = ssh.CreateCommand($"dd of={ShellQuote(remotePath)} bs={blockSizeMB}M conv=fsync"))
                            {
                                using (var localFileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
                                {
                                    var stopwatch = Stopwatch.StartNew();
                                    var timerSendProgress = Stopwatch.StartNew();

                                    // dd must be running before anything is written to its stdin;
                                    // EndExecute later collects its exit.
                                    var asyncResult = command.BeginExecute();

                                    // The input stream is dd's stdin; bytes written to it go to
                                    // the remote command's input.
                                    var stdin = command.CreateInputStream();
                                    var stderr = command.ExtendedOutputStream;

                                    byte[] buffer = new byte[blockSizeMB * 1024 * 1024];
                                    int bytesRead;

                                    while ((bytesRead = localFileStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        if (bytesRead <= buffer.Length)
                                        {
                                            stdin.Write(buffer, 0, bytesRead);
                                            // Flushing after each chunk pushes it to the remote
                                            // side at once instead of holding it in the client
                                            // buffer.
                                            stdin.Flush();
                                            uploadedBytes += bytesRead;
                                            if (timerSendProgress.ElapsedMilliseconds > 1000)
                                            {
                                                // Example: 524,288,000 bytes sent of a
                                                // 1,048,576,000-byte file gives 50.0 percent.
                                                double percent = ((double)uploadedBytes * 100) / totalBytesToUpload;
                                                string jsonResponse = JSONManager.PrepareToSendProgress(Operation.REVM, node, vmid.ToString(), remotePath, InfoStatusCodes.UPLOADINGDISK, percent, uploadedBytes, totalBytesToUpload);
                                                if (jsonResponse != null)
                                                {
                                                    PipeManager.SendLineToClient(jsonResponse);
                                                }
                                                timerSendProgress.Restart();
                                            }
                                        }
                                        else
                                        {
                                            GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Upload to LVM error read byte oversize");
                                            break;
                                        }
                                        // The abort check runs after each chunk and leaves the
                                        // loop with break. Closing stdin below then lets dd finish
                                        // with the data it already has.
                                        ControlAbort = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM);
                                        if (ControlAbort != null)
                                        {
                                            uploadOk = false;
                                            break;
                                        }
                                    }
                                    uploadOk = uploadedBytes == totalBytesToUpload;
                                    // Closing stdin signals end of input, and dd exits only after
                                    // it sees that. This must come before EndExecute, or that wait
                                    // would not end.
                                    stdin.Close();
                                    localFileStream.Close();
                                    // Waits for dd to exit so that ExitStatus is available below.
                                    command.EndExecute(asyncResult);



                                    stopwatch.Stop();
                                    millisecondsTodo = stopwatch.ElapsedMilliseconds;
                                    ByteUploaded = uploadedBytes;
                                    // This assignment decides the result: true only when no abort
                                    // was seen and dd exited with 0.
                                    uploadOk = ControlAbort == null && command.ExitStatus == 0;
                                }
                            }
                            ssh.Disconnect();
                        }
                    }
                    catch (Exception ex)
                    {
                        GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), "Upload to LVM error: " + ex.Message);
                        uploadOk = false;
                    }
                }
                else
                {
                    using (ScpClient scp = new ScpClient(host, port, username, password))
                    {
                        if (PathToCreate != null)
                        {
                            dirMade = MakeDir(PathToCreate);
                        }
                        else { dirMade = true; }
                        if (dirMade)
                        {
                            Stopwatch stopwatch = Stopwatch.StartNew();
                            Stopwatch timerProgress = Stopwatch.StartNew();
                            scp.Connect();
                            using (var fileStream = new FileStream(localPath, FileMode.Open))
                            {
                                totalBytesToUpload = fileStream.Length;

                                scp.Uploading += (sender, e) =>
                                {
                                    uploadedBytes = e.Uploaded;
                                    // Unlike UploadFile, the percent here is computed against the
                                    // local file length, not the size carried in the event.
                                    if (totalBytesToUpload > 0)
                                    {
                                        double percent = (double)uploadedBytes / totalBytesToUpload * 100;

                                        if (timerProgress.ElapsedMilliseconds > 1000 || percent == 100.00)
                                        {
                                            string jsonResponse = JSONManager.PrepareToSendProgress(Operation.REVM, node, vmid.ToString(), remotePath, InfoStatusCodes.UPLOADINGDISK, percent, uploadedBytes, totalBytesToUpload);
                                            if (jsonResponse != null)
                                            {
                                                PipeManager.SendLineToClient(jsonResponse);
                                            }
                                            timerProgress.Restart();
                                        }
                                    }
                                    ControlAbort = GlobalFuntions.ControlIfAbortedByUser(Operation.REVM);
                                    if (ControlAbort != null)
                                    {
                                        fileStream.Close();
                                    }
                                };

                                // Exceptions from this branch, including the one caused by closing
                                // fileStream on abort, go to the outer catch. That catch logs
                                // them, leaves uploadOk false and skips the ByteUploaded
                                // assignment below.
                                scp.Upload(fileStream, remotePath);
                            }
                            scp.Disconnect();

                            timerProgress.Stop();
                            stopwatch.Stop();
                            millisecondsTodo = stopwatch.ElapsedMilliseconds;
                            uploadOk = uploadedBytes == totalBytesToUpload;
                        }
                    }
                }
                ByteUploaded = uploadedBytes;
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Upload error from {localPath} to {remotePath}: {ex.Message}");
            }
            return uploadOk;
        }

        /// <summary>
        /// Copies a temp raw file onto /dev/volumeGroup/lvName and then deletes the temp file.
        /// Returns true only when dd exits with status 0; an exception is logged and gives false.
        /// </summary>
        public bool WriteRAWToLVM(string remoteTempPath, string lvName, string volumeGroup = "pve")
        {
            bool result = false;
            // The of= path is built from volumeGroup and lvName and quoted as one word; lvName
            // "data1" with the default group gives /dev/pve/data1.
            string commandWriteFile = $"dd if={ShellQuote(remoteTempPath)} of={ShellQuote($"/dev/{volumeGroup}/{lvName}")} bs=4M conv=fsync";
            try
            {
                using (var sshClient = new SshClient(host, port, username, password))
                {
                    sshClient.Connect();
                    // RunCommand blocks until dd ends, so the copy has finished or failed before
                    // the temp file is removed.
                    var ddCommand = sshClient.RunCommand(commandWriteFile);
                    // The removal runs whatever dd's exit status is, and its own result is not
                    // read.
                    sshClient.RunCommand($"rm -f {ShellQuote(remoteTempPath)}");
                    sshClient.Disconnect();
                    result = ddCommand.ExitStatus == 0;
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Error during write RAW EX: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Runs the same dd copy as the other overload, but through an interactive shell so dd's
        /// progress lines can be read and forwarded as UPLOADINGRAW progress against
        /// rawFileSizeBytes. The result comes from the exit status the shell echoes after dd. The
        /// temp file is removed once reading stops, whether dd succeeded or not, unless an
        /// exception skips that step.
        /// </summary>
        public bool WriteRAWToLVM(string node, int vmid, string remoteTempPath, string lvName, long rawFileSizeBytes, string volumeGroup = "pve")
        {
            bool result = false;
            // status=progress makes dd print running lines that start with the copied byte count,
            // which the loop parses. conv=fsync flushes the volume before dd exits.
            string commandWriteFile = $"dd if={ShellQuote(remoteTempPath)} of={ShellQuote($"/dev/{volumeGroup}/{lvName}")} bs=1M status=progress conv=fsync";

            try
            {
                using (var sshClient = new SshClient(host, port, username, password))
                {
                    sshClient.Connect();

                    // The arguments are the terminal name, 80 columns, 24 rows, pixel width and
                    // height, and a 4096-byte stream buffer.
                    using (var shellStream = sshClient.CreateShellStream("dd-stream", 80, 24, 800, 600, 4096))
                    {
                        // The shell prints dd's exit status and then exits, which closes the
                        // stream and ends the loop below however long dd runs or stays silent.
                        shellStream.WriteLine(commandWriteFile + "; echo \"dd exit $?\"; exit");
                        string line;

                        var timerProgress = new Stopwatch();
                        timerProgress.Start();
                        while ((line = shellStream.ReadLine()) != null)
                        {
                            line = line.Trim();
                            // Anchored at both ends, so only the echoed status line matches, not
                            // the typed command that contains the same words in quotes. "dd exit
                            // 0" sets result true and "dd exit 1" sets it false.
                            var matchExit = System.Text.RegularExpressions.Regex.Match(line, @"^dd exit (\d+)$");
                            if (matchExit.Success)
                            {
                                result = matchExit.Groups[1].Value == "0";
                            }

                            // A dd progress line begins with the byte count, for example
                            // "536870912 bytes (537 MB, 512 MiB) copied"; only that leading number
                            // is used.
                            var matchBytes = System.Text.RegularExpressions.Regex.Match(line, @"^(\d+)\s+bytes");
                            if (matchBytes.Success && long.TryParse(matchBytes.Groups[1].Value, out long copiedBytes))
                            {
                                // Example: 536,870,912 copied of 1,073,741,824 gives 50.0 percent.
                                // The progress message is keyed to remoteTempPath.
                                double percent = (double)copiedBytes / rawFileSizeBytes * 100;
                                if (timerProgress.ElapsedMilliseconds > 1000 || percent == 100.00)
                                {
                                    string jsonResponse = JSONManager.PrepareToSendProgress(
                                        Operation.REVM, node, vmid.ToString(), remoteTempPath, InfoStatusCodes.UPLOADINGRAW, percent, copiedBytes, rawFileSizeBytes);
                                    if (jsonResponse != null)
                                    {
                                        PipeManager.SendLineToClient(jsonResponse);
                                    }
                                    timerProgress.Restart();
                                }
                            }
                            // A missing source or target stops reading; the temp file is still
                            // removed below and the method returns false.
                            if (line.Contains("dd:") && line.Contains("No such file"))
                            {
                                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Error during write RAW: {line}");
                                break;
                            }
                        }
                    }
                    // Runs after the shell has exited, on the same SSH connection, whether or not
                    // dd succeeded.
                    sshClient.RunCommand($"rm -f {ShellQuote(remoteTempPath)}");
                    sshClient.Disconnect();
                }
            }
            catch (Exception ex)
            {
                result = false;
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Error during write RAW EX: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Runs mkdir on the remote host for UploadFile and UploadFile2 and echoes the command's
        /// stdout to the console. Returns true once the output has been drained without an
        /// exception. mkdir's exit status is not read, so a directory that already exists also
        /// yields true.
        /// </summary>
        private bool MakeDir(string remotePath)
        {
            bool result = false;
            try
            {
                using (var sshClient = new SshClient(host, port, username, password))
                {
                    string command = "mkdir " + ShellQuote(remotePath);
                    sshClient.Connect();
                    using (var cmd = sshClient.CreateCommand(command))
                    {
                        var asyncResult = cmd.BeginExecute();
                        using (var reader = new StreamReader(cmd.OutputStream, System.Text.Encoding.UTF8))
                        {
                            // Loops until the command has finished and its output is exhausted,
                            // pausing 100 ms per pass. The later qm methods use the same drain
                            // loop.
                            while (!asyncResult.IsCompleted || !reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                Thread.Sleep(100);
                                if (line != null)
                                {
                                    Console.WriteLine(line);
                                }
                            }
                            result = true;
                        }
                        cmd.EndExecute(asyncResult);
                    }
                    sshClient.Disconnect();
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"Make dir {remotePath} EX {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Suspends the VM with qm suspend, or resumes it with qm resume when resume is true. True
        /// means the command ran to completion without an exception; qm's exit status is not
        /// checked.
        /// </summary>
        public bool SendSuspendResume(string vmId, bool resume = false)
        {
            bool result = false;
            try
            {
                using (var sshClient = new SshClient(host, port, username, password))
                {
                    // vmId is quoted, so 100 reaches the shell as the single word '100'.
                    string command = "qm suspend " + ShellQuote(vmId);
                    if (resume)
                    {
                        command = "qm resume " + ShellQuote(vmId);
                    }
                    sshClient.Connect();
                    using (var cmd = sshClient.CreateCommand(command))
                    {
                        var asyncResult = cmd.BeginExecute();
                        using (var reader = new StreamReader(cmd.OutputStream, System.Text.Encoding.UTF8))
                        {
                            while (!asyncResult.IsCompleted || !reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                Thread.Sleep(100);
                                if (line != null)
                                {
                                    Console.WriteLine(line);
                                }
                            }
                        }
                        cmd.EndExecute(asyncResult);
                    }
                    sshClient.Disconnect();
                    // Set only after Disconnect, so an exception while disconnecting also gives
                    // false.
                    result = true;
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"SendFreezeCMD EX: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Asks vmId's guest agent to freeze its filesystems with qm guest cmd fsfreeze-freeze, and
        /// SendFrezeThawCMD issues the matching thaw. As in SendSuspendResume, true means only that
        /// the command ran without an exception.
        /// </summary>
        public bool SendFreezeCMD(string vmId)
        {
            bool result = false;
            try
            {
                using (var sshClient = new SshClient(host, port, username, password))
                {
                    string command = "qm guest cmd " + ShellQuote(vmId) + " fsfreeze-freeze";
                    sshClient.Connect();
                    using (var cmd = sshClient.CreateCommand(command))
                    {
                        var asyncResult = cmd.BeginExecute();
                        using (var reader = new StreamReader(cmd.OutputStream, System.Text.Encoding.UTF8))
                        {
                            while (!asyncResult.IsCompleted || !reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                Thread.Sleep(100);
                                if (line != null)
                                {
                                    Console.WriteLine(line);
                                }
                            }
                        }
                        cmd.EndExecute(asyncResult);
                    }
                    sshClient.Disconnect();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"SendFreezeCMD EX: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Counterpart of SendFreezeCMD: sends fsfreeze-thaw to the same guest agent and returns
        /// true on completion in the same way.
        /// </summary>
        public bool SendFrezeThawCMD(string vmId)
        {
            bool result = false;
            try
            {
                using (var sshClient = new SshClient(host, port, username, password))
                {
                    string command = "qm guest cmd " + ShellQuote(vmId) + " fsfreeze-thaw";
                    sshClient.Connect();
                    using (var cmd = sshClient.CreateCommand(command))
                    {
                        var asyncResult = cmd.BeginExecute();
                        using (var reader = new StreamReader(cmd.OutputStream, System.Text.Encoding.UTF8))
                        {
                            while (!asyncResult.IsCompleted || !reader.EndOfStream)
                            {
                                var line = reader.ReadLine();
                                Thread.Sleep(100);
                                if (line != null)
                                {
                                    Console.WriteLine(line);
                                }
                            }
                        }
                        cmd.EndExecute(asyncResult);
                    }
                    sshClient.Disconnect();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                GlobalFuntions.WriteError(ErrorCodes.UPLOADDISK.ToString(), $"SendFrezeThawCMD EX: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Imports diskPath as a disk of vmId on storage volume with qm importdisk in the given
        /// format. There is no catch, so connection and command failures propagate to the caller.
        /// Otherwise it returns true without reading qm's exit status.
        /// </summary>
        public bool ImportDisk(string vmId, string diskPath, string volume, string format)
        {
            using (var sshClient = new SshClient(host, port, username, password))
            {
                // Each argument is quoted separately, for example qm importdisk '100'
                // '/tmp/disk.raw' 'local-lvm' --format 'raw'.
                string command = $"qm importdisk {ShellQuote(vmId)} {ShellQuote(diskPath)} {ShellQuote(volume)} --format {ShellQuote(format)}";
                sshClient.Connect();
                using (var cmd = sshClient.CreateCommand(command))
                {
                    var asyncResult = cmd.BeginExecute();
                    using (var reader = new StreamReader(cmd.OutputStream, System.Text.Encoding.UTF8))
                    {
                        while (!asyncResult.IsCompleted || !reader.EndOfStream)
                        {
                            var line = reader.ReadLine();
                            Thread.Sleep(100);
                            if (line != null)
                            {
                                Console.WriteLine(line);
                            }
                        }
                    }
                    cmd.EndExecute(asyncResult);
                }
                sshClient.Disconnect();
                return true;
            }
        }

        /// <summary>
        /// Deletes remotePath over SFTP. Returns true only when the file existed and DeleteFile
        /// returned; returns false when the file was absent or any step threw. The finally block
        /// disconnects on each of these return paths.
        /// </summary>
        public bool RemoveFile(string remotePath)
        {
            using (var sftp = new SftpClient(host, port, username, password))
            {
                try
                {
                    sftp.Connect();
                    // Checking Exists first lets a missing file return false directly instead of
                    // going through DeleteFile.
                    if (sftp.Exists(remotePath))
                    {
                        sftp.DeleteFile(remotePath);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    sftp.Disconnect();
                }
            }
        }
    }
}
