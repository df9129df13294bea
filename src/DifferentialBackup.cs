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
    private string[] _lsdisks;

    public DifferentialBackup(int BackupCount, APIClient ApiClient, ApiTicket Ticket, SSHClient SshClient, string nodeId, string VmID, string[] lsdisks, string BackupConfigFile, string DestinationPath, string DisasterCopyPath)
    {
        this._DestinationRootPath = DestinationPath;
        this._apiClient = ApiClient;
        this._sshClient = SshClient;
        this._ticket = Ticket;
        this._Vmid = VmID;
        this._Node = nodeId;
        this._backupCount = BackupCount;
        this._disasterCopyPath = DisasterCopyPath;
        this._BackupConfigFile = BackupConfigFile;
        this._lsdisks = lsdisks;
    }

    /// <summary>
    /// Runs as IncremetalBackup does with these inputs (the disk filter and the copy moved aside,
    /// no snapshot) and returns its reply; the log records the run as a "D" backup.
    /// </summary>
    public string MakeBackup(string destinationPath)
    {
        IncremetalBackup backup = new IncremetalBackup(_backupCount, _apiClient, _ticket, _sshClient, _Node, _Vmid, _lsdisks, _BackupConfigFile, _DestinationRootPath, _disasterCopyPath, false);
        string responseJSON = backup.MakeBackup(destinationPath);
        GlobalFuntions.WriteStatusInfo("BackupType", "D");
        return responseJSON;
    }
}
