namespace RalraVel;

/// <summary>
/// Runs one backup of a single virtual machine into a destination folder, in the way of
/// IncremetalBackup, with the inputs it is given. It records the run under the section named by the
/// backup count.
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
    /// Runs as IncremetalBackup does with these inputs (every disk, no snapshot, no copy moved
    /// aside) and returns its reply; the log records the run as a "D" backup.
    /// </summary>
    public string MakeBackup(string destinationPath)
    {
        IncremetalBackup backup = new IncremetalBackup(_backupCount, _apiClient, _ticket, _sshClient, _Node, _Vmid, null, _BackupConfigFile, _DestinationRootPath, _disasterCopyPath, false);
        string responseJSON = backup.MakeBackup(destinationPath);
        GlobalFuntions.WriteStatusInfo("BackupType", "D");
        return responseJSON;
    }
}
