namespace RalraVel;

/// <summary>
/// The constructor stores the same inputs as the other backup types, but MakeBackup always returns
/// an empty string.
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

    public string MakeBackup(string destinationPath)
    {
        string responseJSON = string.Empty;

        return responseJSON;
    }
}
