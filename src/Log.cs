using System;

namespace RalraVel
{
	/// <summary>
	/// Create an object to manage log file 
	/// </summary>
	public class Log
	{
		/// <summary>
		/// Define the values of status
		/// </summary>
		public class LogStatus
		{
			internal const string LOGIN = "LOGIN"; //sto eseguendo il login
			internal const string CREATE_SNAPSHOT = "CS"; //sto creando la snapshot
			internal const string DELETE_SNAPSHOT = "DS"; //sto eliminando la snapshot
			internal const string DOWNLOAD = "D"; //sto scaricando un disco
			internal const string UPLOAD = "U"; // Sto processando l'upload di file
			internal const string VM_START = "VMON"; //accenzione macchina virtuale'
			internal const string VM_STOP = "VMOFF"; //spegnimento macchina virtuale
			internal const string VM_CREATE = "CRMV"; //creazione macchina virtuale
			internal const string VM_REGISTER = "REMV"; //creazione macchina virtuale
			internal const string LIST = "L"; //sto creando la lista contenuto nodo
			internal const string DS_LISTF = "DSLF"; // Analizzo l'elenco dei dischi da inviare
			internal const string FINISH = "F"; //fine
			internal const string VM_CLONE = "CLVM"; // Clonazione della macchina
			internal const string VM_RECONFIG = "CFMV"; // Ricostruisco la configurazione della machina
			internal const string DS_COPFI = "CPDSF"; //Copia del file
			internal const string DS_MOVF = "MOVDSF"; //Spostamento del file
			internal const string DS_DELF = "DELDSF"; //Elimino il file
			internal const string DS_LISTFO = "DSLSFO"; //Analisi del path destinazione
			internal const string DS_SERFI = "DSSRFI"; //Cerco lo specifico file
		}

		public enum ProgramResult
		{
			Running = 0,
			Unknown = 1,
			Success = 2,
			Failure = 3,
			Aborted = 4,
			WithWarnings = 5
		}
		ProgramResult _Result;

		public ProgramResult GetResult
		{
			get { return _Result; }
		}

		string _fileName;
		public string GetFileName
		{
			get { return _fileName; }
		}

		int _NumError;
		int _NumLogLine;
		int _NumWarning;
		IniFile _logfile;
		private string _Operation
		{
			get;
			set;
		}
		public string Operation
		{
			get { return this._Operation; }
			set { this._Operation = value; }
		}


		/// <summary>
		/// Create a new log
		/// </summary>
		/// <param name="path">is the path of log</param>
		public Log(string path)
		{
			this._Operation = "";
			this._fileName = path;
			if (System.IO.File.Exists(_fileName))
			{
				System.IO.File.Delete(_fileName);
			}

			_logfile = new IniFile(_fileName, true);
			_NumError = 0;
			_NumLogLine = 0;
			_NumWarning = 0;
			_Result = ProgramResult.Running;
			WriteStatusInfo("AppVersion", GlobalConstants.ApplicationVersion);
			WriteStatusInfo("OSVersion", GlobalConstants.OSVersion);
			WriteStatusInfo("Start", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			WriteStatusInfo("Errors", _NumError.ToString());
			WriteStatusInfo("Warnings", _NumWarning.ToString());
			// Always recorded as "x32", whatever process is running.
			WriteStatusInfo("Architecture", @"x32");
			SetResult(_Result);
		}

		/// <summary>
		/// permette di inserire un nuovo dato all'interno del log
		/// </summary>
		/// <param name="msg">informazione da inserire</param>
		public void WriteLog(string msg)
		{
			// The line count is read back from the file each time, so separate Log objects on one
			// path keep numbering in order. A key looks like "3_BKVM_142501": line number,
			// operation, then local time as HHmmss.
			int istm = 0;
			int.TryParse(_logfile.IniReadValue("Log", "Righe", ""), out istm);
			_NumLogLine = istm;
			_NumLogLine++;
			_logfile.IniWriteValue("Log", "Righe", _NumLogLine.ToString());
			_logfile.IniWriteValue("Log", _NumLogLine.ToString() + "_"+_Operation+"_"+ DateTime.Now.ToString("HHmmss"), msg);
			SetLastWrite();
		}

		/// <summary>
		/// permette di scrivere un informazione di tipo errore nel log
		/// </summary>
		/// <param name="idErr">codice dell'errore</param>
		/// <param name="msgErr">messaggio di errore</param>
		public void WriteError(string idErr, string msgErr)
		{
			// Any error sets the result to Failure. The error count is also read back from the
			// file, and each error is stored as "id|message" under its number.
			this._Result = ProgramResult.Failure;
			SetResult(_Result);
			_NumError = 0;
			int.TryParse(_logfile.IniReadValue("Status", "Errors", ""), out _NumError);
			_NumError++;
			WriteStatusInfo("Errors", _NumError.ToString());
			_logfile.IniWriteValue("Errors", _NumError.ToString(), idErr + "|" + msgErr);
			SetLastWrite();
		}
		/// <summary>
		/// Permette di indicare che l'operazione è stata interottata dall'utente
		/// </summary>
		public void WriteAbortedByUser()
		{
			// Records the abort as an ordinary log line, then closes the log with an End time and
			// Status "F".
			_Result = ProgramResult.Aborted;
			WriteLog("Operation aborted by user");
			SetResult(_Result);
			SetLastWrite();
			SetEnd();
		}

		/// <summary>
		/// permette di scrivere un informazione di tipo errore nel log
		/// </summary>
		/// <param name="msgWarning">messaggio di warning</param>
		public void WriteWarning(string msgWarning)
		{
			// Unlike errors, the warning count is kept only in memory. WithWarnings never replaces
			// an earlier Failure, so a failure stays visible whatever follows it.
			if (this._Result != ProgramResult.Failure)
			{
				this._Result = ProgramResult.WithWarnings;
			}
			SetResult(_Result);
			_NumWarning++;
			WriteStatusInfo("Warnings", _NumWarning.ToString());
			_logfile.IniWriteValue("Warnings", _NumWarning.ToString(), msgWarning);
			SetLastWrite();
		}

		/// <summary>
		/// permette di scrivere una informazione in una sezione specifica del log
		/// </summary>
		/// <param name="section">sezione dove scrivere</param>
		/// <param name="Key">chiave</param>
		/// <param name="msg">informazione da scrivere</param>
		public void WriteInfo(string section, string Key, string msg)
		{
			_logfile.IniWriteValue(section, Key, msg);
		}

		/// <summary>
		/// Permette di leggere una inforamzione dal log
		/// </summary>
		/// <param name="section">Sezione dove cercare i dati</param>
		/// <param name="Key">Chiave da cercare</param>
		/// <param name="ValDefault">valore di default</param>
		/// <returns></returns>
		public string ReadInfo(string section, string Key, string ValDefault = "")
		{
			string result = _logfile.IniReadValue(section, Key, "");
			if (result == "")
			{
				result = ValDefault;
			}
			return result;
		}
		/// <summary>
		/// Permette di leggere una inforamzione dal log
		/// </summary>
		/// <param name="section">Sezione dove cercare i dati</param>
		/// <param name="Key">Chiave da cercare</param>
		/// <param name="ValDefault">valore di default</param>
		/// <returns></returns>
		public int ReadInfo(string section, string Key, int ValDefault = -1)
		{
			// A missing or non-numeric value returns ValDefault, which is -1 unless given.
			try
			{
				return Convert.ToInt32(this._logfile.IniReadValue(section, Key, ""));
			}
			catch
			{
				return ValDefault;
			}
		}

		/// <summary>
		/// Permette di scrivere un informazione nella sezione [Status] del log
		/// </summary>
		/// <param name="Key">Chiave</param>
		/// <param name="msg">Informazione da scrivere</param>
		public void WriteStatusInfo(string Key, string msg)
		{
			WriteInfo("Status", Key, msg);
			SetLastWrite();
		}
		/// <summary>
		/// Permette di indicare quando è stato l'ultimo aggiornamento del log
		/// </summary>
		public void SetLastWrite()
		{
			// LastWrite is in UTC with no separators, while Start and End are written in local
			// time.
			WriteInfo("Status", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
		}

		/// <summary>
		/// Permette di indicare qual'è lo status del progresso
		/// </summary>
		/// <param name="status">Ogni stato è un aenzione specifica(controlla LogStatus)</param>
		/// <param name="info">informazioni aggiuntive</param>
		public void SetStatus(string status, string info = "")
		{
			// Status and info are joined with '|'. Changing the status always resets Progress to
			// 0.
			string value = status;
			if (info != "")
			{
				value = value + "|" + info;
			}

			WriteInfo("Status", "Status", value);
			SetProgress(0, "");
			SetLastWrite();
		}

		/// <summary>
		/// Permette di indicare lo stato del processo
		/// </summary>
		/// <param name="result">stato</param>
		private void SetResult(ProgramResult result)
		{
			_Result = result;
			WriteInfo("Status", "Result", result.ToString());
			SetLastWrite();
		}

		/// <summary>
		/// Permette di indicare lo stato di avanzamento del progesso in corso
		/// </summary>
		/// <param name="progress">percentuale avanzamento del progesso</param>
		/// <param name="info">info aggiuntive</param>
		public void SetProgress(int progress, string info = "")
		{
			// Written as "percent|info", for example "40|disk1"; with empty info only the number
			// is stored.
			string value = progress.ToString();
			if (info != "")
			{
				value = value + "|" + info;
			}

			WriteInfo("Status", "Progress", value);
			SetLastWrite();
		}


		/// <summary>
		/// permette di indicare al processo che ha avuto successo 
		/// </summary>
		public void SetSuccess()
		{
			SetResult(ProgramResult.Success);
			SetLastWrite();
			SetEnd();
		}

		/// <summary>
		/// permette di indicare al processo che sta correndo
		/// </summary>
		public void SetRunnng()
		{
			SetResult(ProgramResult.Running);
			SetLastWrite();
		}

		/// <summary>
		/// permette di indicare al processo che è arrivato alla fine
		/// </summary>
		public void SetEnd()
		{
			WriteStatusInfo("End", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			WriteStatusInfo("Status", LogStatus.FINISH);
		}
	    /// <summary>
	    /// Permette di scrivere le parte delle statistiche di tempo
	    /// </summary>
	    /// <param name="numfile"></param>
	    /// <param name="TotMillisec"></param>
	    /// <param name="ByteTransfered"></param>
	    /// <param name="filename"></param>
	    public void WriteFileDownloadStat(int numfile, double TotMillisec, long ByteTransfered, string filename)
		{
			// Time is rounded to whole seconds, so a transfer under half a second writes nothing.
			// The units use strict greater-than, so exactly 1024 bytes is still reported in bytes.
			// Sizes are whole units and rates keep their fraction. For example, 3,221,225,472 bytes
			// over 100 s gives 3,145,728 KB, 3072 MB and 3 GB; this is written as "3.00 GB" at
			// "30.72 MB/s".
			int tf = Convert.ToInt32(TotMillisec / 1000);
			if (tf > 0)
			{
				try
				{
					long byteSended = ByteTransfered;
					long kbSended = 0;
					if (byteSended > 1024)
					{
						kbSended = byteSended / 1024;
					}

					long MbSended = 0;
					if (kbSended > 1024)
					{
						MbSended = kbSended / 1024;
					}

					double kb_sec = 0;
					double Mb_sec = 0;

					if (kbSended > 0)
						kb_sec = (double)kbSended / tf;

					if (MbSended > 0)
						Mb_sec = (double)MbSended / tf;

					//lettura in hh:mm:ss
					int sec = tf % 60;
					int min = (tf / 60) % 60;
					int hrs = (tf / 60) / 60;

					string tss = hrs + " h," + min + " m, " + sec + " s";
					long gbSended = 0;
					if (MbSended > 1024)
					{
						gbSended = MbSended / 1024;
					}
					WriteInfo("Statistics", "File" + numfile, filename);
					if (gbSended > 0)
					{
						WriteInfo("Statistics", "Size" + numfile, gbSended.ToString("0.00") + " GB");
						WriteInfo("Statistics", "Speed" + numfile, Mb_sec.ToString("0.00") + " MB/s");
					}
					else if (MbSended > 0)
					{
						WriteInfo("Statistics", "Size" + numfile, MbSended.ToString("0.00") + " MB");
						WriteInfo("Statistics", "Speed" + numfile, Mb_sec.ToString("0.00") + " MB/s");
					}
					else if (kbSended > 0)
					{
						WriteInfo("Statistics", "Size" + numfile, kbSended.ToString("0.00") + " KB");
						WriteInfo("Statistics", "Speed" + numfile, kb_sec.ToString("0.00") + " KB/s");
					}
					else
					{
                        WriteInfo("Statistics", "Size" + numfile, byteSended.ToString("0")+" Byte");
						WriteInfo("Statistics", "Speed" + numfile, kb_sec.ToString("0.00") + " KB/s");
					}
					WriteInfo("Statistics", "Time" + numfile, tss);
				}
				catch
				{

				}
			}
		}
	}
}
