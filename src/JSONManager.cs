/*
 * Builds and reads the JSON text sent to the client and written to disk, all through the IPWorks
 * JSON component. Most builders start from InitializeJSON, which sets the runtime license and
 * parser options. They then write a fresh object with StartObject, PutProperty and EndObject, and
 * call Flush before reading OutputData. PrepareDataToSend can instead parse a received payload and
 * insert the reply fields into its DOM before Save. Reply messages share the fields command and
 * op: result is "1" in PrepareDataToSend and "0" in the error and abort replies. The two parse
 * helpers return null instead of throwing when their input cannot be read.
 */
using nsoftware.IPWorks;
using System;
using System.Collections.Generic;

namespace RalraVel
{
    /// <summary>
    /// Manage JSON file
    /// per la creazione del file
    /// </summary>
    internal class JSONManager
    {
        /// <summary>
        /// permette di inizializzare il json con la chiave di runtime e le configurazioni dell'oggetto
        /// </summary>
        /// <param name="PrettyPrint">inserisce i \r \n nel json</param>
        /// <returns></returns>
        public static JSON InitializeJSON(bool PrettyPrint = false)
        {
            JSON oJSON = new JSON();

            // BuildDOM keeps the document in memory, so XPath navigation and XText reads work on
            // parsed input.
            oJSON.BuildDOM = true;
            oJSON.RuntimeLicense = GlobalConstants.LicenseRuntime;

            // All three factories here set these two options the same way, so text that is written
            // and text that is parsed are handled alike.
            oJSON.Config(@"StringProcessingOptions=3");
            oJSON.Config(@"EscapeForwardSlashes=false"); //slash non convertiti

            if (PrettyPrint)
                oJSON.Config(@"PrettyPrint=true");
            return oJSON;
        }
        /// <summary>
        /// legge il file json fornito ndl url ed crea la copia del json in oggetto 
        /// </summary>
        /// <param name="text"></param>
        /// <param name="PrettyPrint"></param>
        /// <returns></returns>
        public static JSON ParseJSONFromString(string text, bool PrettyPrint = false)
        {
            // A null text returns a configured but empty component rather than null. Only an
            // exception during setup or Parse turns the result into null, so callers must test for
            // null before use.
            JSON oJSON = new JSON();
            try
            {
                oJSON.RuntimeLicense = GlobalConstants.LicenseRuntime;
                oJSON.Config(@"StringProcessingOptions=3");
                oJSON.Config(@"EscapeForwardSlashes=false"); //slash non convertiti
                if (PrettyPrint)
                    oJSON.Config(@"PrettyPrint=true");
                oJSON.BuildDOM = true;
                if (text != null)
                {
                    oJSON.InputData = text;
                    oJSON.Parse();
                }

            }
            catch
            {
                oJSON = null;
            }
            return oJSON;
        }
        /// <summary>
        /// Returns null in three cases: Path is null, no file exists at Path, or configuring or
        /// parsing throws. Otherwise the component holds the parsed file. Unlike
        /// ParseJSONFromString, there is no PrettyPrint option.
        /// </summary>
        public static JSON ParseJSONFromFile(string Path)
        {
            JSON oJSON = new JSON();
            if (Path != null)
            {
                if (System.IO.File.Exists(Path))
                {
                    try
                    {
                        oJSON.RuntimeLicense = GlobalConstants.LicenseRuntime;
                        oJSON.Config(@"StringProcessingOptions=3");
                        oJSON.Config(@"EscapeForwardSlashes=false"); //slash non convertiti

                        oJSON.BuildDOM = true;
                        if (Path != null)
                        {
                            oJSON.InputFile = Path;
                            oJSON.Parse();
                        }
                    }
                    catch
                    {
                        oJSON = null;
                    }
                }
                else
                {
                    oJSON = null;
                }
            }
            else
            {
                oJSON = null;
            }
            return oJSON;
        }
        /// <summary>
        /// permette di preparare il dato da inviare al client solitamente quando l'operazione è andata a buon fine
        /// </summary>
        /// <param name="operation">operazione che ha chiamato il metodo</param>
        /// <param name="node">velre del node (se esiste)</param>
        /// <returns></returns>
        public static string PrepareDataToSend(string operation, string node, string vm, string storage, string volume, string data, int[] warning = null)
        {
            // If data is given but cannot be parsed, oJSON stays null, so the method returns an
            // empty string rather than null.
            string json = "";
            JSON oJSON = null;
            // There are two paths. With data, the client payload is parsed and the reply fields
            // are inserted into it. With null data, a new object is written that holds only the
            // reply fields and, if given, the warnings.
            if (data != null)
            {
                oJSON = ParseJSONFromString(data);
                if (oJSON != null)
                {
                    oJSON.Overwrite = true;
                    // The element type found at $.data picks the branch. For an object, XPath
                    // moves up with "..", so the reply fields are inserted relative to the parent
                    // of data rather than inside it.
                    oJSON.XPath = "$.data";
                    if (oJSON.XElementType == JSONXElementTypes.jxeObject)
                    {
                        oJSON.XPath = "..";
                        oJSON.InsertProperty("command", "response", (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        oJSON.InsertProperty("op", operation, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        oJSON.InsertProperty("result", "1", (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        // Each optional field is added only when its argument is not null. An
                        // empty string still produces the field, and this holds in every builder
                        // in this class.
                        if (node != null)
                        {
                            oJSON.InsertProperty("node", node, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        }
                        if (vm != null)
                        {
                            oJSON.InsertProperty("vm", vm, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        }
                        if (storage != null)
                        {
                            oJSON.InsertProperty("storage", storage, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        }
                        if (volume != null)
                        {
                            oJSON.InsertProperty("volume", volume, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtNone);
                        }

                    }
                    else //Errore nella struttura
                    {
                        // XPath is left where the previous step put it. These inserts match the
                        // object branch except for the last argument passed to InsertProperty.
                        oJSON.InsertProperty("command", "response", (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault);
                        oJSON.InsertProperty("op", operation, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault); ;
                        oJSON.InsertProperty("result", "1", (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault);

                        if (node != null)
                        {
                            oJSON.InsertProperty("node", node, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault);
                        }
                        if (vm != null)
                        {
                            oJSON.InsertProperty("vm", vm, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault);
                        }
                        if (storage != null)
                        {
                            oJSON.InsertProperty("storage", storage, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault);
                        }
                        if (volume != null)
                        {
                            oJSON.InsertProperty("volume", volume, (int)JSONQuoteTypes.jqtNone, (int)JSONQuoteTypes.jqtDefault);
                        }
                    }
                    // Save serialises the modified DOM, so OutputData holds the payload with the
                    // inserted fields.
                    oJSON.Save();
                }
            }
            else //Non ho valori aggiuntivi
            {
                // No PrettyPrint here, so the reply is compact text.
                oJSON = InitializeJSON(false);
                oJSON.StartObject();
                oJSON.PutProperty("command", "response", (int)JSONQuoteTypes.jqtNone);
                oJSON.PutProperty("op", operation, (int)JSONQuoteTypes.jqtNone);
                oJSON.PutProperty("result", "1", (int)JSONQuoteTypes.jqtNone);
                if (node != null)
                {
                    oJSON.PutProperty("node", node, (int)JSONQuoteTypes.jqtNone);
                }
                if (vm != null)
                {
                    oJSON.PutProperty("vm", vm, (int)JSONQuoteTypes.jqtNone);
                }
                if (storage != null)
                {
                    oJSON.PutProperty("storage", storage, (int)JSONQuoteTypes.jqtNone);
                }
                if (volume != null)
                {
                    oJSON.PutProperty("volume", volume, (int)JSONQuoteTypes.jqtNone);
                }

                // Warnings are written only in this branch. Each code becomes its own object with
                // a code property inside the warnings array, and an empty array still writes the
                // warnings name with no entries.
                if (warning != null)
                {
                    oJSON.PutName("warnings");
                    oJSON.StartArray();
                    for (int i = 0; i < warning.Length; i++)
                    {
                        oJSON.StartObject();
                        oJSON.PutProperty("code", warning[i].ToString(), (int)JSONQuoteTypes.jqtNone);
                        oJSON.EndObject();
                    }
                    oJSON.EndArray();
                }

                oJSON.EndObject();
                // Flush completes the written text so that OutputData, read below, returns the
                // whole object.
                oJSON.Flush();
            }
            if (oJSON != null)
                json = oJSON.OutputData;
            return json;

        }
        /// <summary>
        /// invia il messggio di errore al client
        /// </summary>
        /// <param name="operation">Operazione</param>
        /// <param name="errorCode">codice di errore</param>
        /// <param name="errorMessage">messaggio di errore</param>
        /// <returns></returns>
        public static string PrepareErrorToSend(string operation, int errorCode, string errorMessage = null)
        {
            // errorcode is always written, as the decimal text of errorCode, while error appears
            // only when a message is passed. result is "0" here, against "1" in PrepareDataToSend.
            JSON oJSON = InitializeJSON();
            oJSON.StartObject();
            oJSON.PutProperty("command", "response", (int)JSONQuoteTypes.jqtNone);
            oJSON.PutProperty("op", operation, (int)JSONQuoteTypes.jqtNone);
            oJSON.PutProperty("result", "0", (int)JSONQuoteTypes.jqtNone);
            
            if (errorMessage != null)
                oJSON.PutProperty("error", errorMessage, (int)JSONQuoteTypes.jqtNone);
            oJSON.PutProperty("errorcode", errorCode.ToString(), (int)JSONQuoteTypes.jqtNone);

            oJSON.EndObject();
            oJSON.Flush();
            return oJSON.OutputData;
        }

		/// <summary>
		/// Same failure shape as PrepareErrorToSend, but with aborted set to "1" and no errorcode
		/// or error. A client can therefore tell a user abort from an error by the aborted field.
		/// </summary>
		public static string PrepareAbortedByUser(string operation)
		{
			JSON oJSON = InitializeJSON();
			oJSON.StartObject();
			oJSON.PutProperty("command", "response", (int)JSONQuoteTypes.jqtNone);
			oJSON.PutProperty("op", operation, (int)JSONQuoteTypes.jqtNone);
			oJSON.PutProperty("result", "0", (int)JSONQuoteTypes.jqtNone);
			oJSON.PutProperty("aborted", "1", (int)JSONQuoteTypes.jqtNone);
			oJSON.EndObject();
			oJSON.Flush();
			return oJSON.OutputData;
		}

		/// <summary>
		/// Permette di creare il json con lo status di esecuzione dell'operazione
		/// </summary>
		/// <param name="status">In base allo status verranno scritti determinati dati</param>
		/// <param name="node">Indica il nodo su cui si è eseguito l'operazione</param>
		/// <param name="virtualmachine">Indica la macchina virtuale su cui si è eseguito l'operazione</param>
		/// <param name="diskpath">Indica se si è eseguita una operazione su un disco la sua posizione nel computer</param>
		/// <returns></returns>
		public static string PrepareToSendStatus(string operation, string node, string virtualmachine, string diskpath, int status)
        {
            // Returns null, not an empty string, when operation is null. Otherwise command carries
            // the INFOSTATUS value and status the decimal text of the status argument.
            string json = null;
            if (operation != null)
            {
                JSON oJSON = InitializeJSON();
                oJSON.StartObject();
                oJSON.PutProperty("command", Operation.INFOSTATUS, (int)JSONQuoteTypes.jqtNone);
                if (operation != null)
                {
					oJSON.PutProperty("op", operation, (int)JSONQuoteTypes.jqtNone);
				}
                

				oJSON.PutProperty("status", status.ToString(), (int)JSONQuoteTypes.jqtNone);

				if (node != null)
                {
					oJSON.PutProperty("node", node, (int)JSONQuoteTypes.jqtNone);
				}
                if(virtualmachine != null)
                {
					oJSON.PutProperty("vm", virtualmachine, (int)JSONQuoteTypes.jqtNone);
				}

				if (diskpath != null)
				{
					oJSON.PutProperty("diskpath", diskpath, (int)JSONQuoteTypes.jqtNone);
				}

				oJSON.EndObject();
                oJSON.Flush();
                json = oJSON.OutputData;
            }
            return json;
        }
		/// <summary>
		/// Same layout as PrepareToSendStatus, but command is the PROGOP value and there are three
		/// optional counters. It also returns null when operation is null.
		/// </summary>
		public static string PrepareToSendProgress(string operation, string node, string virtualmachine, string diskpath,int status, double? progress = null,long? ByteSended = null, long? ByteToSend = null)
		{
			string json = null;
			if (operation != null)
			{
				JSON oJSON = InitializeJSON();
				oJSON.StartObject();
				oJSON.PutProperty("command", Operation.PROGOP, (int)JSONQuoteTypes.jqtNone);
				oJSON.PutProperty("op", operation, (int)JSONQuoteTypes.jqtNone);
				oJSON.PutProperty("status", status.ToString(), (int)JSONQuoteTypes.jqtNone);
				if (node != null)
				{
					oJSON.PutProperty("node", node, (int)JSONQuoteTypes.jqtNone);
				}
				if (virtualmachine != null)
				{
					oJSON.PutProperty("vm", virtualmachine, (int)JSONQuoteTypes.jqtNone);
				}

				if (diskpath != null)
				{
					oJSON.PutProperty("diskpath", diskpath, (int)JSONQuoteTypes.jqtNone);
				}

				if(progress != null)
				{
					// progress is cast to float and formatted with no decimals, which rounds it to
					// a whole number: 42.6 gives "43" and 99.4 gives "99".
					oJSON.PutProperty("progress", ((float)progress.Value).ToString("0"), (int)JSONQuoteTypes.jqtNone);
				}
				if(ByteSended != null)
				{
					// The keys are spelled bytesended and bytetosend, and a receiver must match
					// these exact names. A nullable long prints as its plain value, for example
					// 1048576.
					oJSON.PutProperty("bytesended", ByteSended.ToString(), (int)JSONQuoteTypes.jqtNone);
				}
				if(ByteToSend != null)
				{
					oJSON.PutProperty("bytetosend", ByteToSend.ToString(), (int)JSONQuoteTypes.jqtNone);
				}

				oJSON.EndObject();
				oJSON.Flush();
				json = oJSON.OutputData;
			}
			return json;
		}

		/// <summary>
		/// Carries the DOWNOK command with both file names and the size as decimal text. The upload
		/// message below has the same three fields.
		/// </summary>
		public static string PrepareToSendDownloadedComplete(string destFileName, string sourceFileName, long fileSize)
        {
            JSON oJSON = InitializeJSON();
            oJSON.StartObject();
            oJSON.PutProperty("command", Operation.DOWNOK, (int)JSONQuoteTypes.jqtNone);
            oJSON.PutProperty("destFileName", destFileName, (int)JSONQuoteTypes.jqtNone);
            oJSON.PutProperty("sourceFileName", sourceFileName, (int)JSONQuoteTypes.jqtNone);
            oJSON.PutProperty("fileSize", fileSize.ToString(), (int)JSONQuoteTypes.jqtNone);
            oJSON.EndObject();
            oJSON.Flush();
            return oJSON.OutputData;
        }

		/// <summary>
		/// Mirror of PrepareToSendDownloadedComplete, with the UPLOADOK command.
		/// </summary>
		public static string PrepareToSendUploadCompleted(string destFileName, string sourceFileName, long fileSize)
		{
			JSON oJSON = InitializeJSON();
			oJSON.StartObject();
			oJSON.PutProperty("command", Operation.UPLOADOK, (int)JSONQuoteTypes.jqtNone);
			oJSON.PutProperty("destFileName", destFileName, (int)JSONQuoteTypes.jqtNone);
			oJSON.PutProperty("sourceFileName", sourceFileName, (int)JSONQuoteTypes.jqtNone);
			oJSON.PutProperty("fileSize", fileSize.ToString(), (int)JSONQuoteTypes.jqtNone);
			oJSON.EndObject();
			oJSON.Flush();
			return oJSON.OutputData;
		}

		/// <summary>
		/// Writes straight to FilePath instead of returning text. Overwrite allows an existing file
		/// to be replaced, and the output is a Disks array with one object per list entry, in list
		/// order. There is no catch, so a null Disks list or an exception from the component
		/// reaches the caller rather than returning false.
		/// </summary>
		public static bool SaveDiskConfiguration(string FilePath, List<VirtualMachieDisk> Disks)
		{
			bool result = false;

			JSON oJSON = InitializeJSON();
			if (oJSON != null)
			{
				oJSON.Overwrite = true;

				oJSON.OutputFile = FilePath;
				oJSON.StartObject();
				oJSON.PutName("Disks");
				oJSON.StartArray();
				foreach (VirtualMachieDisk disk in Disks)
				{
					oJSON.StartObject();
					// Keys are capitalised except name. Type is taken from DType and Config from
					// config, and Size and Used are the decimal text of the long values.
					oJSON.PutProperty("name", disk.name, (int)JSONQuoteTypes.jqtNone);
					oJSON.PutProperty("Type", disk.DType, (int)JSONQuoteTypes.jqtNone);
					oJSON.PutProperty("Format", disk.format, (int)JSONQuoteTypes.jqtNone);
					oJSON.PutProperty("Config", disk.config, (int)JSONQuoteTypes.jqtNone);
					oJSON.PutProperty("Path", disk.path, (int)JSONQuoteTypes.jqtNone);
					oJSON.PutProperty("Size", disk.size.ToString(), (int)JSONQuoteTypes.jqtNone);
					oJSON.PutProperty("Used", disk.used.ToString(), (int)JSONQuoteTypes.jqtNone);
					oJSON.EndObject();
				}
				oJSON.EndArray();
				oJSON.EndObject();
				oJSON.Flush();
				result = true;
			}
			return result;
		}
	}
}
