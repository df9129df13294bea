/*
 * Runs one incremental backup of a virtual machine into a slot folder at destinationPath. The
 * constructor only stores the API client, ticket, SSH client, paths and options; all the work
 * happens in MakeBackup. MakeBackup loads the VM configuration and disk list, saves the
 * configuration, optionally takes a snapshot, downloads the selected disks over SSH, writes the
 * disk list and removes the snapshot. On success it records the slot in the INI file and deletes
 * the disaster copy. Warnings collect in a list that is returned with the success result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalraVel
{
    /// <summary>
    /// Each instance carries the settings for one backup slot, and MakeBackup reads all of them.
    /// </summary>
    public class IncremetalBackup
    {
        string _DestinationRootPath;
        /// <summary>
        /// Slot number of this backup, written as a three-digit INI section name, so 7 becomes
        /// "007".
        /// </summary>
        int _backupCount;
        /// <summary>
        /// Folder holding the previous contents of the slot. It is moved back over the destination
        /// on failure and deleted on success. Empty disables both actions.
        /// </summary>
        string _disasterCopyPath;
        APIClient _apiClient = null;
        ApiTicket _ticket = null;
        SSHClient _sshClient = null;
        string _Vmid;
        string _Node;
        /// <summary>
        /// Path of the INI file where the slot record is written after a successful backup.
        /// </summary>
        string _BackupConfigFile;
        /// <summary>
        /// Started when MakeBackup begins; its elapsed time is stored as the slot's Milliseconds
        /// value.
        /// </summary>
        System.Diagnostics.Stopwatch _stopwatch;
        /// <summary>
        /// When true, a snapshot failure aborts the backup before any disk is downloaded.
        /// </summary>
        bool _makesnapshot;
        /// <summary>
        /// Optional filter of disk config values; null means every disk returned by the API is
        /// downloaded.
        /// </summary>
        string[] _lsdisk;
        /// <summary>
        /// Warning codes gathered during the run, such as freeze failures or a snapshot left
        /// behind. They are sent with the success JSON only.
        /// </summary>
        List<int> _warnings;

        private void AddWarning(int code)
        {
            _warnings.Add(code);
        }

        /// <summary>
        /// Stores the arguments without checking them; a null client or path only fails later
        /// inside MakeBackup.
        /// </summary>
        public IncremetalBackup(int BackupCount, APIClient ApiClient, 
            ApiTicket Ticket, SSHClient SshClient, string nodeId, string VmID, string[] lsdisk, string BackupConfigFile, string DestinationPath, string DisasterCopyPath, bool makesnapshot)
        {
            _DestinationRootPath = DestinationPath;
            _apiClient = ApiClient;
            _ticket = Ticket;
            _sshClient = SshClient;
            _Vmid = VmID;
            _Node = nodeId;
            _backupCount = BackupCount;
            _BackupConfigFile = BackupConfigFile;
            _stopwatch = new System.Diagnostics.Stopwatch();
            _disasterCopyPath = DisasterCopyPath;
            _makesnapshot = makesnapshot;
            _lsdisk = lsdisk;
            _warnings = new List<int>();
        }

        /// <summary>
        /// Returns the JSON to send back: an error, an abort result, or the data result with
        /// warnings. On any failure the slot folder is rolled back.
        /// </summary>
        public string MakeBackup(string destinationPath)
        {
            _stopwatch.Start();
            string RetJson = null;
            // This flag drives both the success branch and the rollback at the end. It stays false
            // on every early error, so each of those paths triggers the rollback.
            bool DownloadOKDisk = false;
            // Starts as the VM id and is replaced by the configured name when the configuration
            // has one.
            string vmName = _Vmid;
            PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.LOADVMCONF, null, null, null);
            GlobalFuntions.WriteLog("Loading virtual machine configuration ");
            string vmconfigfile = VirtualMacineOperations.GetVirtualMachineConfig(_Node, _Vmid, _apiClient, _ticket);
            if (vmconfigfile != null)
            {
                PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.CHECKVMDISKS, null, null, null);
                GlobalFuntions.WriteLog("Checking virtual machine disks ");
                List<VirtualMachieDisk> disks = OperationManager.GetVMDisks(_Node, _Vmid, _apiClient, _ticket);
                if (disks != null)
                {
                    bool AgentInstall = false;
                    // The OS group and agent flag found here are passed to MakeSnapShot, which
                    // uses them to choose between a guest freeze and a suspend.
                    string OSType = VirtualMacineOperations.GetVirtualMachineTypeOS(vmconfigfile, ref vmName, ref AgentInstall);
                    GlobalFuntions.WriteStatusInfo("BackupType", "I");
                    GlobalFuntions.WriteStatusInfo("VMName", vmName);
                    GlobalFuntions.WriteStatusInfo("VMID", _Vmid);
                    long totalBytesDownloaded = 0;
                    int numDownloadedDisk = 0;
                    string SnapShotName = null;
                    GlobalFuntions.WriteLog("Downloading virtual machine configuration file ");
                    PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.DOWNLOADVMCONF, null, null, null);
                    // Returns non-null abort JSON when the user cancelled. That JSON becomes the
                    // result, and the rest of the work is skipped.
                    RetJson = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                    if (RetJson == null)
                    {
                        // Writes the configuration into destinationPath. Null means either the
                        // fetch or the file write failed.
                        if (VirtualMacineOperations.SaveVirtualMachineConfig(_Node, _Vmid, _apiClient, _ticket, destinationPath) == null)
                        {
                            RetJson = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNVMCONF);
                            GlobalFuntions.WriteError(ErrorCodes.DOWNVMCONF.ToString(), "Error during the download virtual machine configuration file");
                        }
                        else
                        {
                            if (_makesnapshot)
                            {
                                GlobalFuntions.WriteLog("Creating virtual machine snapshot ");
                                PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.CREATEVMSNAPSHOT, null, null, null);
                                // -1 marks "no warning"; MakeSnapShot overwrites it only when
                                // quiescing or thawing fails.
                                int warningcode = -1;
                                SnapShotName = VirtualMacineOperations.MakeSnapShot(_Node, _Vmid, OSType, AgentInstall, _apiClient, _sshClient, _ticket, ref warningcode);
                                if (warningcode > -1)
                                {
                                    AddWarning(warningcode);
                                }
                            }
                            // SnapShotName is also null when no snapshot was requested, so the
                            // _makesnapshot test keeps that case on the download path.
                            if (SnapShotName == null && _makesnapshot == true)
                            {
                                RetJson = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.CREATEVMSNAPSHOT);
                                GlobalFuntions.WriteError(ErrorCodes.CREATEVMSNAPSHOT.ToString(), "Error during the creation of snapshot");
                            }
                            else
                            {
                                // Disks are downloaded in API order, and the loop stops at the
                                // first failure or abort, so later disks are never attempted.
                                foreach (VirtualMachieDisk disk in disks)
                                {
                                    // Matches on disk.config. With _lsdisk = {"a"}, only disks
                                    // whose config equals "a" are downloaded and the rest are
                                    // skipped silently.
                                    if (_lsdisk == null || _lsdisk.Contains(disk.config))
                                    {
                                        long bytesdownloaded = 0;
                                        double downloadMilliseconds = 0;
                                        GlobalFuntions.WriteLog("Starting downloading disk");
                                        PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, disk.path, InfoStatusCodes.STARTDOWNLOADDISK, null, null, null);
                                        DownloadOKDisk = _sshClient.DownloadFile(_Node, _Vmid, disk, Path.Combine(destinationPath, disk.name), ref bytesdownloaded, ref downloadMilliseconds);
                                        // Abort is checked after each disk. Its JSON is kept in
                                        // RetJson, and the disk is treated as failed so the loop
                                        // exits.
                                        RetJson = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                                        if (RetJson != null)
                                        {
                                            DownloadOKDisk = false;
                                        }
                                        if (!DownloadOKDisk)
                                        {
                                            break;
                                        }
                                        // Only disks that downloaded successfully add to the
                                        // totals written to the INI file.
                                        totalBytesDownloaded += bytesdownloaded;
                                        numDownloadedDisk++;
                                    }
                                }

                                // If the filter matches no disk, DownloadOKDisk is still false
                                // here, and the run ends with the DOWNLOADDISK error below.
                                if (DownloadOKDisk)
                                {
                                    if (RetJson == null)
                                    {
                                        // The whole disk list is saved, including disks skipped by
                                        // the filter.
                                        if (!JSONManager.SaveDiskConfiguration(Path.Combine(destinationPath, GlobalConstants.VirtaulMachineDisksFileName), disks))
                                        {
                                            RetJson = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.SAVECONFIGURATIONDISK);
                                            GlobalFuntions.WriteError(ErrorCodes.SAVECONFIGURATIONDISK.ToString(), "Error during save disk configuration file");
                                            DownloadOKDisk = false;
                                        }
                                    }
                                }
                                // The snapshot is removed on both success and failure. A failed
                                // removal only adds a warning and does not change the result.
                                if (SnapShotName != null)
                                {
                                    GlobalFuntions.WriteLog("Removing snapshot");
                                    PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.REMOVESNAPSHOT, null, null, null);
                                    if (!VirtualMacineOperations.RemoveSnapShot(_Node, _Vmid, SnapShotName, _apiClient, _ticket))
                                    {
                                        AddWarning(WarningCodes.SNAPSHOTNOTREMOVED);
                                        GlobalFuntions.WriteWarning("Error during the removal of the snapshot. Backup not compromised");
                                    }
                                }

                                if (DownloadOKDisk == true)
                                {
                                    GlobalFuntions.WriteLog("Backup completed successfully");
                                    // The CONFIG section's Last key points to this slot, and the
                                    // slot's own section holds its date, disk count, bytes and
                                    // duration.
                                    IniFile m_ConfigFile = new IniFile(_BackupConfigFile, true);
                                    m_ConfigFile.IniWriteValue("CONFIG", "Last", _backupCount.ToString("000"));
                                    m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "Date", DateTime.Now.ToString("yyyyMMddHHmm"));
                                    m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "DiscCopied", numDownloadedDisk.ToString());
                                    m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "TotalByteSaved", totalBytesDownloaded.ToString());
                                    // Read before the stopwatch stops, so the time covers the run
                                    // up to this point.
                                    m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "Milliseconds", _stopwatch.ElapsedMilliseconds.ToString());
                                    RetJson = JSONManager.PrepareDataToSend(Operation.BKVM, _Node, _Vmid, null, null, null, _warnings.ToArray());
                                    // Deleted only after the slot is fully recorded, because until
                                    // then it is the rollback source.
                                    if (!string.IsNullOrEmpty(_disasterCopyPath))
                                    {
                                        DirectoryInfo dir = new DirectoryInfo(_disasterCopyPath);
                                        if (dir.Exists)
                                        {
                                            dir.Delete(true);
                                        }
                                    }
                                }
                                else
                                {
                                    // Keeps an abort or save-configuration result already in
                                    // RetJson, so the generic download error is used only when
                                    // nothing more specific was set.
                                    if (RetJson == null)
                                    {
                                        RetJson = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNLOADDISK);
                                        GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), "Error during the download of the disk");
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    RetJson = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.NODISKTODOWNLOAD);
                    GlobalFuntions.WriteError(ErrorCodes.NODISKTODOWNLOAD.ToString(), "No disk to download");
                }
            }
            else
            {
                RetJson = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNVMCONF);
                GlobalFuntions.WriteError(ErrorCodes.DOWNVMCONF.ToString(), "Error during the load of virtual machine configuration");
            }
            _stopwatch.Stop();
            // On any failure (configuration, snapshot, disk or abort), the partial destination is
            // deleted and the disaster copy is moved into its place. A null path passes this
            // check, and only the inner test keeps it from the move.
            if (!DownloadOKDisk && _disasterCopyPath != "")
            {
                DirectoryInfo dir = new DirectoryInfo(destinationPath);
                if (dir.Exists)
                {
                    // The destination is removed first because DirectoryInfo.MoveTo throws when
                    // the target directory already exists.
                    dir.Delete(true);
                }
                {
                    if (_disasterCopyPath != null)
                    {
                        DirectoryInfo dir2 = new DirectoryInfo(_disasterCopyPath);
                        if (dir2.Exists)
                        {
                            dir2.MoveTo(destinationPath);
                        }
                    }
                }
            }
            return RetJson;
        }

    }
}
