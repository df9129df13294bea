using System;

namespace RalraVel
{
    /// <summary>
    /// Single-letter codes identifying the backup kind.
    /// </summary>
    class BackupTypes
    {
        public static readonly string Full = "F";
        public static readonly string Incremental = "I";
        public static readonly string Differential = "D";
    }
    /// <summary>
    /// codici di errore
    /// </summary>
    public class ErrorCodes
    {
        /// <summary>
        /// These values go out as "errorcode" through PrepareErrorToSend, so the client reads the
        /// number itself. Keep each value unique and unchanged, or the client will report the wrong
        /// failure.
        /// </summary>
        internal const int NOOP = 1;// Operazionenon impostata
        internal const int NOTLOGINED = 2; //non loggato
        internal const int LOGINERR = 3; //si è verificato un errore durante il login
        internal const int UNKNOWOPERATION = 4; //Operazione richiesta non riconosciuta
        internal const int OPFAILED = 5; //Operazione fallita
        internal const int NOLOGINPAR = 6; //parametri per il login non trovati
        internal const int PARAMNOTCORRECT = 7; //parametri errati
        internal const int DESTPATHNOTEXIST = 8; //path di destinazione non esistente al momento del backup
        internal const int CREATEPATHFILE = 9; //Impossibile creare il path destinazione del backup file
        internal const int DOWNVMCONF = 10; //errore download configurazione macchina virtuale
        internal const int CREATEVMSNAPSHOT = 11; //errore creazione snapshot
        internal const int SAVECONFIGURATIONDISK = 12; //errore nel save della configurazione dischi
        internal const int DOWNLOADDISK = 13; //errore nel scarico del disco
        internal const int NODISKTODOWNLOAD = 14; //non ci sono dischi da scaricare
        internal const int ADDINGDISK = 15; //errore nel aggiungere il disco alla macchina virtuale
        internal const int UPLOADDISK = 16; //errore nel upload del disco
        internal const int CREATEVM = 17; //Errore nella creazione della macchina virtuale nel restore
        internal const int NODISKS = 18; //non ci sono dischi
        internal const int NODISKFILE = 19; //Disco non trovato
        internal const int SOURCEPATH = 20; //Errore nel path
        internal const int NETWORKAUTH = 21; //Errore nel collegamento all'url
        internal const int WRITEDESTPAHT = 22; //Errore nella scrittura alla destionazione
        public ErrorCodes()
        {
        }
    }
    /// <summary>
    /// costanti globali
    /// </summary>
    class GlobalConstants
    {
        /// <summary>
        /// Handed to IPWorks as RuntimeLicense by every JSONManager factory method.
        /// </summary>
        public static readonly string LicenseRuntime = "YOUR_IPWORKS_RUNTIME_LICENSE";
        public static readonly string PipeLicenseRuntime = "YOUR_IPWORKSIPC_RUNTIME_LICENSE";
        public static readonly string BackuopInfoFileName = "backupinfo.ibi";
        public static readonly string VirtaulMachineConfigFileName = "VirtualMachineConfig.ibc";
        public static readonly string VirtaulMachineDisksFileName = "VirtualMachineDisks.ibc";
        /// <summary>
        /// Written to the [Status] section of every new log as AppVersion.
        /// </summary>
        public static readonly string ApplicationVersion = "1.0.0";
        /// <summary>
        /// Read once, when the type is first used, and written to each log as OSVersion.
        /// </summary>
        public static readonly string OSVersion = Environment.OSVersion.VersionString;
    }
    /// <summary>
    /// codici status
    /// </summary>
    public class InfoStatusCodes
    {
		/// <summary>
		/// Sent as "status" in INFOSTATUS and PROGOP messages. The numbering skips 2, so no status
		/// carries that value.
		/// </summary>
		internal const int TRYLOGIN = 0; //Tentativo di connessione in corso
		internal const int LOGINOK = 1; //Connessione riuscita

		internal const int TRYGETVERSION = 3; //sto provando a leggere la versione proxmox
		internal const int TRYGETHOSTNODES = 4; //provo a leggere i nodi dell'host
		internal const int TRYGETNODEVMS = 5; //provo a leggar e i contenuti del nodo
		internal const int TRYBACKUPVM = 6; //provo a fare il backup
		internal const int CHECKDESTPATH = 7; //verifico il path di destinazione
		internal const int MAKEDESTPATH = 8; //creo il path di destinazione
		internal const int STARTFULLBACKUP = 9; //inizio il full backup
		internal const int LOADVMCONF = 10; //carico la configurazione della macchina

		internal const int CHECKVMDISKS = 11; //Verifico i dischi
		internal const int DOWNLOADVMCONF = 12; //sto scaricando la configurazione
		internal const int CREATEVMSNAPSHOT = 13; //sto creando la snapshot di backup
		internal const int STARTDOWNLOADDISK = 14; //inizio il download del disco
		internal const int SAVECONFIGURATIONDISK = 15; //scrivo la configurazione dei dischi

		internal const int REMOVESNAPSHOT = 16; //Cancello la snapshot di backup
		internal const int ENDBACKUPVM = 17; //eseguito il backup della macchina

		internal const int CHECKVMFILE = 18; //verifico la configurazione della macchina da importare
		internal const int CREATEVM = 19; //Creo la macchina virtuale
		internal const int STARTUPDISK = 20; //inizio il upload di un disco

		internal const int FREEZE = 21; //freeze della virtual machine
		internal const int THAW = 22;
		internal const int DOWNLOADINGDISK = 23;
		internal const int UPLOADINGDISK = 24;
		internal const int INITSNAPSHOT = 25;
		internal const int UPLOADINGRAW = 26;
		public InfoStatusCodes()
        {
        }
    }
    /// <summary>
    /// valori per le operazioni
    /// </summary>
    class Operation
    {
        public Operation()
        {
        }
        /// <summary>
        /// The string value, not the field name, is what goes out as "op". Some differ from their
        /// field name, for example STDWDS sends "DWDS" and GetLSVMDisk sends "GVLSMDisk".
        /// </summary>
        public const string DoLogin = "DoLogin";
        public const string DoClose = "DoClose";
        public const string Abort = "Abort";

        public static string GETHostTree = "GHostTree"; //Restituisce i nodi del Proxmox
        public const string GETVerHost = "GVerHost"; //Restituisce la versione di Proxmox
        public const string GETLSNode = "GLSNode"; //Restituisce il contenuto del nodo
        public const string GETLSVM = "GLSVM"; //Restituisce la lista delle macchine virtuali
        public const string GETLSVMDET = "GLSVMDET"; //Restituisce il dettaglio delle macchine virtuali
        public const string GetVMConf = "GVMConf"; //Restituisce la configurazione della macchina virtuale
        public const string GetVMDiskInfo = "GVMDiskInfo"; //Restituisce le informazioni di uno specifico disco
        public static string GetLSVMDisk = "GVLSMDisk"; //Restituisce i dati del disco della macchina virtuale
        public static string GetLSVMSnsh = "GLSVMSnsh"; //Restituisce la lista delle snapshot della macchina virtuale


        /// <summary>
        /// Codes for backup and restore steps; each is matched as exact text, so renaming a value
        /// changes the protocol.
        /// </summary>
        public const string BKVM = "BKVM"; //inizio del backup
        public static string CRSNAP = "CRSNAP"; //Creo la snapshot
        public static string RESNAP = "RESNAP";//Ripristino la snapshot
        public const string REVM = "REVM"; //Ripristino la macchina virtuale

        public static string CREATESNAP = "CREATESNAP"; //Creo una snapshot della macchina virtuale
        public static string REMOVESNAP = "REMOVESNAP"; //Elimino una snapshot della macchina virtuale
        public static string ADDDISKTOVM = "ADDDISKTOVM"; //Aggiungo un disco a una specifica macchina virtuale
        public static string CREATEVM = "CREATEVM"; // Creo la macchina virtuale

        public static string STDWCF = "STDWCF"; //inizio il download della configurazione della macchina
        public static string STDESS = "STDESS"; //inizio download dello snapshot del disco
        public static string STCRVM = "STCRVM"; //inizio la ricostruzione della macchina virtuale
        public static string STCRSS = "STCRSS"; //inizio la ricostruzione dello snapshot del disco

        public static string STDWDS = "DWDS"; //inizio il download del disco in vmdk
        public static string STREDS = "REDS"; //inizio il ripristino dei dischi

        /// <summary>
        /// Used as the "command" value of progress, download-complete, upload-complete and status
        /// messages.
        /// </summary>
        public static string PROGOP = "PROGOP";  //Comando progresso Operazione
        public static string DOWNOK = "DOWNOK";  //comando per anunciare che il download è completo
        public static string UPLOADOK = "UPLOADOK"; //comando per annunciare che il upload è completo
        public static string INFOSTATUS = "INFOSTATUS";
        public const string GetLSNOST = "GLSNOST";
        public const string GetVM = "GVM"; //Restituisce la configurazione della virtual machine
    }
    public class OSType
    {
        public OSType()
        {
        }
        /// <summary>
        /// Lowercase short codes identify a single guest OS, while the uppercase GRP values name
        /// families of them.
        /// </summary>
        public static readonly string Other = "other"; //Other
        public static readonly string Winxp = "wxp"; //Windows XP
        public static readonly string Win2k = "w2k"; //Windows 2000
        public static readonly string Win2k3 = "w2k3"; //Windows 2003
        public static readonly string Win2k8 = "w2k8"; //Windows 2008
        public static readonly string WinVista = "wvista"; //Windows Vista
        public static readonly string Win7 = "win7"; //Windows 7
        public static readonly string Win8 = "win8"; //Windows 8
        public static readonly string Win10 = "win10"; //Windows 10/2016/2019
        public static readonly string Win11 = "win11"; //Windows 11/2022
        public static readonly string Linux24 = "l24"; //Linux 2.4 Kernel
        public static readonly string Linux26 = "l26"; //Linux 3.x - 6.x Kernel
        public static readonly string Solaris = "solaris"; //Solaris/OpenSolaris/OpenIndiania
        public static readonly string GRPWindows = "WINDOWS"; //Gruppo windows
        public static readonly string GRPLinux = "LINUX"; //Gruppo linux
        public static readonly string GRPSolaris = "SOLARIS"; //Gruppo solaris
        public static readonly string GRPOther = "OTHER"; // Gruppo other
    }

	/// <summary>
	/// codici di warning
	/// </summary>
	public class WarningCodes
	{
		/// <summary>
		/// Emitted by PrepareDataToSend as {"code": n} entries inside "warnings".
		/// </summary>
		internal const int SNAPSHOTNOTREMOVED = 1;
		internal const int NOVMAGENT = 2;
		internal const int NOVMFREEZE = 3;
		internal const int NOVMUNFREEZE = 4;
		public WarningCodes()
		{
		}
	}
}
