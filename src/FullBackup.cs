/*
 * Copies one virtual machine's configuration and chosen disks into a slot folder, optionally under
 * a snapshot, and records the run in the per-VM INI file. MakeBackup loads the configuration,
 * status and disk list through the API and saves the configuration into the folder. It then takes
 * a snapshot if one was requested and the VM is running, and downloads each selected disk over
 * SSH, updating progress counters and the disk-list file as it goes. When the disk loop ends, any
 * snapshot taken is removed whether or not the copy succeeded. On success it writes the slot's
 * section and deletes the "_dc" copy; on failure it deletes the slot folder and moves the "_dc"
 * copy back.
 */
using nsoftware.IPWorks;
using System.Diagnostics;

namespace RalraVel;

internal class FullBackup
{
    private string _DestinationRootPath;
    /// <summary>
    /// Slot number, written back into the INI file in "000" form as Last and as the section name.
    /// </summary>
    private int _backupCount;
    /// <summary>
    /// Path of the moved-aside previous copy. It is null when there was none, and "" stops the
    /// rollback below from running.
    /// </summary>
    private string _disasterCopyPath;
    private APIClient _apiClient;
    private ApiTicket _ticket;
    private SSHClient _sshClient;
    private string _Vmid;
    private string _Node;
    /// <summary>
    /// Started in MakeBackup. Its elapsed milliseconds are stored in the slot's section.
    /// </summary>
    private Stopwatch _stopwatch;
    /// <summary>
    /// This is the request. MakeBackup clears it when the VM is not running.
    /// </summary>
    private bool _makesnapshot;
    private string _BackupConfigFile;
    /// <summary>
    /// Disk filter. With null every disk is copied; otherwise only disks whose config value is in
    /// the array.
    /// </summary>
    private string[] _lsdisk;
    /// <summary>
    /// Warning codes from snapshot handling, returned in the success reply.
    /// </summary>
    private List<int> _warnings;

    private void AddWarning(int code)
    {
        _warnings.Add(code);
    }

    public FullBackup(int BackupCount, APIClient ApiClient, ApiTicket Ticket, SSHClient SshClient, string nodeId, string VmID, string[] lsdisk, string BackupConfigFile, string DestinationPath, string DisasterCopyPath,bool makesnapshot)
    {
        this._DestinationRootPath = DestinationPath;
        this._apiClient = ApiClient;
        this._sshClient = SshClient;
        this._ticket = Ticket;
        this._Vmid = VmID;
        this._Node = nodeId;
        this._backupCount = BackupCount;
        this._disasterCopyPath = DisasterCopyPath;
        _stopwatch = new Stopwatch();
        _makesnapshot= makesnapshot;
        this._BackupConfigFile = BackupConfigFile;
        _lsdisk = lsdisk;
        _warnings = new List<int>();
    }

    /// <summary>
    /// Returns the reply: the data result with warnings, an error, or the abort result. On any
    /// failure the slot folder is rolled back.
    /// </summary>
    public string MakeBackup(string destinationPath)
    {
        _stopwatch.Start();
        String responseJSON = null;
        // Becomes true only when a disk download succeeds. If the list is empty or no disk matches
        // the filter it stays false, and the run ends as a DOWNLOADDISK failure with rollback.
        bool lOperationTerminated = false;
        string vmName =this._Vmid;
        PipeManager.SendOperationStatus(Operation.BKVM, this._Node,  this._Vmid, status: InfoStatusCodes.LOADVMCONF);
        GlobalFuntions.WriteLog("Loading virtual machine configuration ");
        // The status is read here, before the snapshot decision that depends on it.
        string vmConfig = VirtualMacineOperations.GetVirtualMachineConfig(this._Node,this. _Vmid, this. _apiClient, this._ticket);
        string vmStatus = VirtualMacineOperations.GetVirtualMachineStatus(this._Node, this._Vmid, this._apiClient, this._ticket);
        // A null configuration skips everything and replies DOWNVMCONF. The rollback at the end
        // still runs.
        if (vmConfig != null)
        {
            PipeManager.SendOperationStatus(Operation.BKVM, this._Node, this._Vmid, status: InfoStatusCodes.CHECKVMDISKS);
            GlobalFuntions.WriteLog("Checking virtual machine disks ");
            List<VirtualMachieDisk> vmdisks = OperationManager.GetVMDisks(this._Node,  this._Vmid, this._apiClient,  this._ticket);

            // A null disk list replies NODISKTODOWNLOAD, which differs from an empty list: the
            // empty list reaches the disk loop.
            if (vmdisks != null)
            {
                bool agentInstalled = false;
                // The name that comes back is replaced by the id on the next line. Only the OS
                // type and the agent flag are used from this call.
                string OsType = VirtualMacineOperations.GetVirtualMachineTypeOS(vmConfig, ref vmName, ref agentInstalled);
                vmName = this._Vmid;
                GlobalFuntions.WriteStatusInfo("BackupType", "FULL");
                GlobalFuntions.WriteStatusInfo("VMName", vmName);
                GlobalFuntions.WriteStatusInfo("VMID", _Vmid);
                GlobalFuntions.WriteLog("Virtual Machine has " + OsType);
                long lBytes = 0;
                int lFileCopied = 0;
                string lSnaphostName = null;
                GlobalFuntions.WriteLog("Downloading virtual machine configuration file ");
                PipeManager.SendOperationStatus(Operation.BKVM, this._Node, this._Vmid, status: InfoStatusCodes.DOWNLOADVMCONF);

                // Abort check before anything is written into the slot folder.
                responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                if (responseJSON == null)
                {
                    if (VirtualMacineOperations.SaveVirtualMachineConfig(this._Node, this._Vmid, this._apiClient, this._ticket, destinationPath) == null)
                    {
                        responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNVMCONF);
                        GlobalFuntions.WriteError(ErrorCodes.DOWNVMCONF.ToString(), "Error during the download virtual machine configuration file");

                    }
                    else
                    {
                        bool bIsStarted = VirtualMacineOperations.IsStarted(vmStatus);
                        // A snapshot is taken only when it was requested and the VM is running. A
                        // stopped VM is copied without one.
                        if (_makesnapshot)
                        {
                            _makesnapshot = bIsStarted;
                        }
                        if (_makesnapshot)
                        {
                            GlobalFuntions.WriteLog("Creating virtual machine snapshot ");
                            PipeManager.SendOperationStatus(Operation.BKVM, this._Node, this._Vmid, status: InfoStatusCodes.CREATEVMSNAPSHOT);
                            // -1 means no warning. Any other value is collected for the reply.
                            int warning=-1;
                            lSnaphostName = VirtualMacineOperations.MakeSnapShot(this._Node, this._Vmid, OsType, agentInstalled, this._apiClient, this._sshClient, this._ticket,ref warning);
                            if (warning>-1)
                            {
                                AddWarning(warning);
                            }
                        }

                        // A requested snapshot that returns no name stops the run before any disk
                        // is copied.
                        if (lSnaphostName == null && _makesnapshot)
                        {
                            responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.CREATEVMSNAPSHOT);
                            GlobalFuntions.WriteError(ErrorCodes.CREATEVMSNAPSHOT.ToString(), "Error during the creation of snapshot");

                        }
                        else
                        {
                            foreach (VirtualMachieDisk d in vmdisks)
                            {
                                if (this._lsdisk == null || this._lsdisk.Contains(d.config))
                                {
                                    long lfileBytes = 0;
                                    double lDownLoadTime = 0;

                                    GlobalFuntions.WriteLog("Starting downloading disk");
                                    PipeManager.SendOperationStatus(Operation.BKVM, this._Node, this._Vmid, d.path, status: InfoStatusCodes.STARTDOWNLOADDISK);

                                    DateTime lTimeBegin = DateTime.Now;
                                    string destinationFile = Path.Combine(destinationPath, d.name);
                                    // Bytes copied and download time are returned by reference for
                                    // the progress counters below.
                                    lOperationTerminated = this._sshClient.DownloadFile(this._Node, this._Vmid, d, destinationFile, ref lfileBytes, ref lDownLoadTime);
                                    // Abort is checked after each disk. The abort reply is kept,
                                    // and the disk counts as failed.
                                    responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                                    if (responseJSON!=null)
                                    {
                                        lOperationTerminated = false;
                                    }


                                    // The first failed or aborted disk ends the loop, and its
                                    // bytes are not added to the totals.
                                    if (!lOperationTerminated)
                                    {
                                        break;
                                    }

                                    // The disk list file is rewritten after each copied disk and
                                    // once more after the loop.
                                    if (!JSONManager.SaveDiskConfiguration(Path.Combine(destinationPath, GlobalConstants.VirtaulMachineDisksFileName), vmdisks))
                                    {
                                        responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.SAVECONFIGURATIONDISK);
                                        GlobalFuntions.WriteError(ErrorCodes.SAVECONFIGURATIONDISK.ToString(), "Error during save disk configuration file");

                                        lOperationTerminated = false;
                                    }
                                    PipeManager.SendDonwloadCompleted(destinationFile, d.path, lfileBytes);

                                    // Running totals later stored in the slot's INI section.
                                    lBytes = lBytes + lfileBytes;
                                    lFileCopied = lFileCopied + 1;


                                    // Shared counter in the info store. If Total was 4, this disk
                                    // is stored as File5 and Total becomes 5.
                                    int lNumDownloadedFile = GlobalFuntions.ReadInfo("DownloadedFiles", "Total", 0);
                                    lNumDownloadedFile++;
                                    GlobalFuntions.WriteInfo("DownloadedFiles", "Total", lNumDownloadedFile.ToString());
                                    GlobalFuntions.WriteInfo("DownloadedFiles", "File" + lNumDownloadedFile.ToString(), destinationFile + "|" + lfileBytes + "|" + vmName);
                                    GlobalFuntions.WriteFileDownloadStat(lNumDownloadedFile, lDownLoadTime, lfileBytes, destinationFile);

                                }
                            }

                            if (lOperationTerminated)
                            {

                                if (!JSONManager.SaveDiskConfiguration(Path.Combine(destinationPath, GlobalConstants.VirtaulMachineDisksFileName), vmdisks))
                                {
                                    responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.SAVECONFIGURATIONDISK);
                                    GlobalFuntions.WriteError(ErrorCodes.SAVECONFIGURATIONDISK.ToString(), "Error during save disk configuration file");

                                    lOperationTerminated = false;
                                }
                            }
                            // Runs after the disk loop on success and failure alike. A failed
                            // removal only adds a warning.
                            if (lSnaphostName != null)
                            {
                                GlobalFuntions.WriteLog("Removing snapshot");
                                if (!VirtualMacineOperations.RemoveSnapShot(this._Node, this._Vmid, lSnaphostName, this._apiClient, this._ticket))
                                {
                                    AddWarning(WarningCodes.SNAPSHOTNOTREMOVED);
                                    GlobalFuntions.WriteWarning("Error during the removal of the snapshot. Backup not compromised");
                                }
                            }


                            if (lOperationTerminated)
                            {
                                GlobalFuntions.WriteLog("Backup completed successfully");
                                GlobalFuntions.WriteInfo("VM", vmName, "OK");
                                IniFile iniFile =new IniFile(this._BackupConfigFile, true);
                                // Last is written in "000" form, such as "003". BackupManager
                                // parses this back as 3 to choose the next slot.
                                iniFile.IniWriteValue("CONFIG", "Last", this._backupCount.ToString("000"));
                                // The slot's section holds the time of completion in yyyyMMddHHmm
                                // form along with the disk count, bytes and duration.
                                iniFile.IniWriteValue(this._backupCount.ToString("000"), "Date", DateTime.Now.ToString("yyyyMMddHHmm"));
                                iniFile.IniWriteValue(this._backupCount.ToString("000"), "DiscCopied", lFileCopied.ToString());
                                iniFile.IniWriteValue(this._backupCount.ToString("000"), "TotalByteSaved", lBytes.ToString());
                                iniFile.IniWriteValue(this._backupCount.ToString("000"), "Milliseconds", _stopwatch.ElapsedMilliseconds.ToString());

                                // The success reply carries all collected warnings.
                                responseJSON = JSONManager.PrepareDataToSend(Operation.BKVM, _Node, _Vmid, null, null, null, _warnings.ToArray());

                                // After a success the previous copy of this slot is no longer
                                // kept.
                                if (!string.IsNullOrEmpty(this._disasterCopyPath))
                                {
                                    DirectoryInfo discasterCopy = new DirectoryInfo(this._disasterCopyPath);
                                    if (discasterCopy.Exists)
                                    {
                                        discasterCopy.Delete(true);
                                    }
                                }

                            }
                            else
                            {
                                // An earlier reply (abort or disk-list save error) is kept. Only a
                                // failure with no reply yet becomes DOWNLOADDISK.
                                if (responseJSON == null)
                                {
                                    responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNLOADDISK);
                                    GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), "Error during the download of the disk");
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A null disk list from the API ends the run here.
                responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.NODISKTODOWNLOAD);
                GlobalFuntions.WriteError(ErrorCodes.NODISKTODOWNLOAD.ToString(), "No disk to download");

            }
        }
        else
        {
            responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNVMCONF);
            GlobalFuntions.WriteError(ErrorCodes.DOWNVMCONF.ToString(), "Error during the load of virtual machine configuration");
        }
        _stopwatch.Stop();
        // On any failure (configuration, snapshot, disk or abort) the partial folder is deleted
        // and the "_dc" copy is moved back under the slot name. With an empty rename path nothing
        // is rolled back and the partial files remain.
        if (!lOperationTerminated && this._disasterCopyPath != "")
        {
            DirectoryInfo partialBackup = new DirectoryInfo(destinationPath);
            if (partialBackup.Exists)
            {
                partialBackup.Delete(true);
            }
            // With a null rename path there was no previous copy, so the partial folder is only
            // deleted.
            if (this._disasterCopyPath != null)
            {
                DirectoryInfo bkDirectory = new DirectoryInfo(this._disasterCopyPath);
                if (bkDirectory.Exists)
                {
                    // Moves the old copy into the slot name that was just freed by the delete
                    // above.
                    bkDirectory.MoveTo(destinationPath);
                }
            }
        }
        return responseJSON;
    }
}
