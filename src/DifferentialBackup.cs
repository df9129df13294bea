namespace RalraVel;

/// <summary>
/// Runs one backup of a single virtual machine into a destination folder, in the way of
/// IncremetalBackup, with the inputs it is given: every disk, no snapshot. It records the run under
/// the section named by the backup count.
/// </summary>
public class DifferentialBackup
{
    private string _DestinationRootPath;
    private int _backupCount;
    private string _disasterCopyPath;
    private APIClient _apiClient;
    private ApiTicket _ticket;
    private SSHClient _sshClient;
    private string _Vmid;
    private string _Node;
    private string _BackupConfigFile;

    public DifferentialBackup(int BackupCount, APIClient ApiClient, ApiTicket Ticket, SSHClient SshClient, string nodeId, string VmID, string BackupConfigFile, string DestinationPath)
    {
        this._DestinationRootPath = DestinationPath;
        this._apiClient = ApiClient;
        this._ticket = Ticket;
        this._sshClient = SshClient;
        this._ticket = Ticket;
        this._Vmid = VmID;
        this._Node = nodeId;
        this._backupCount = BackupCount;
        this._disasterCopyPath = "";
        this._BackupConfigFile = BackupConfigFile;
    }

    /// <summary>
    /// Returns the JSON to send back: an error, an abort result, or the data result. It returns null
    /// when the configuration cannot be loaded.
    /// </summary>
    public string MakeBackup(string destinationPath)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        string responseJSON = null;
        string vmName = _Vmid;
        PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.LOADVMCONF);
        GlobalFuntions.WriteLog("Loading virtual machine configuration ");
        string vmconfigfile = VirtualMacineOperations.GetVirtualMachineConfig(_Node, _Vmid, _apiClient, _ticket);
        if (vmconfigfile != null)
        {
            PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.CHECKVMDISKS);
            GlobalFuntions.WriteLog("Checking virtual machine disks ");
            List<VirtualMachieDisk> disks = OperationManager.GetVMDisks(_Node, _Vmid, _apiClient, _ticket);
            bool AgentInstall = false;
            VirtualMacineOperations.GetVirtualMachineTypeOS(vmconfigfile, ref vmName, ref AgentInstall);
            GlobalFuntions.WriteStatusInfo("BackupType", "D");
            GlobalFuntions.WriteStatusInfo("VMName", vmName);
            GlobalFuntions.WriteStatusInfo("VMID", _Vmid);
            long totalBytesDownloaded = 0;
            int numDownloadedDisk = 0;
            GlobalFuntions.WriteLog("Downloading virtual machine configuration file ");
            PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, null, InfoStatusCodes.DOWNLOADVMCONF);
            bool DownloadOKDisk = false;
            responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
            if (responseJSON == null)
            {
                if (VirtualMacineOperations.SaveVirtualMachineConfig(_Node, _Vmid, _apiClient, _ticket, destinationPath) == null)
                {
                    responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNVMCONF);
                    GlobalFuntions.WriteError(ErrorCodes.DOWNVMCONF.ToString(), "Error during the download virtual machine configuration file");
                }
                else
                {
                    foreach (VirtualMachieDisk disk in disks)
                    {
                        long bytesdownloaded = 0;
                        double milliseconds = 0;
                        GlobalFuntions.WriteLog("Starting downloading disk");
                        PipeManager.SendOperationStatus(Operation.BKVM, _Node, _Vmid, disk.path, InfoStatusCodes.STARTDOWNLOADDISK);
                        DownloadOKDisk = _sshClient.DownloadFile(_Node, _Vmid, disk, Path.Combine(destinationPath, disk.name), ref bytesdownloaded, ref milliseconds);
                        responseJSON = GlobalFuntions.ControlIfAbortedByUser(Operation.BKVM);
                        if (responseJSON != null || !DownloadOKDisk)
                        {
                            DownloadOKDisk = false;
                            break;
                        }
                        totalBytesDownloaded += bytesdownloaded;
                        numDownloadedDisk++;
                    }

                    if (DownloadOKDisk && !JSONManager.SaveDiskConfiguration(Path.Combine(destinationPath, GlobalConstants.VirtaulMachineDisksFileName), disks))
                    {
                        responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.SAVECONFIGURATIONDISK);
                        GlobalFuntions.WriteError(ErrorCodes.SAVECONFIGURATIONDISK.ToString(), "Error during save disk configuration file");
                        DownloadOKDisk = false;
                    }

                    if (DownloadOKDisk)
                    {
                        GlobalFuntions.WriteLog("Backup completed successfully");
                        IniFile m_ConfigFile = new IniFile(_BackupConfigFile, true);
                        m_ConfigFile.IniWriteValue("CONFIG", "Last", _backupCount.ToString("000"));
                        m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "Date", DateTime.Now.ToString("yyyyMMddHHmm"));
                        m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "DiscCopied", numDownloadedDisk.ToString());
                        m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "TotalByteSaved", totalBytesDownloaded.ToString());
                        m_ConfigFile.IniWriteValue(_backupCount.ToString("000"), "Milliseconds", stopwatch.ElapsedMilliseconds.ToString());
                        responseJSON = JSONManager.PrepareDataToSend(Operation.BKVM, _Node, _Vmid, null, null, null, new int[0]);
                    }
                    else if (responseJSON == null)
                    {
                        responseJSON = JSONManager.PrepareErrorToSend(Operation.BKVM, ErrorCodes.DOWNLOADDISK);
                        GlobalFuntions.WriteError(ErrorCodes.DOWNLOADDISK.ToString(), "Error during the download of the disk");
                    }
                }
            }
        }
        return responseJSON;
    }
}
