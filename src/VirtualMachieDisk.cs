/*
 * Describes one disk of a virtual machine and fills it from two JSON sources. The first is a
 * response string whose fields sit under $.data. The second is element idx of the disks array in a
 * backup info document that is already parsed. Both readers overwrite a field only when its path
 * exists, so absent keys keep the constructor defaults or earlier values.
 */
using System;

namespace RalraVel
{
	/// <summary>
	/// Class that describe a Virtual Machine Disk
	/// </summary>
    public class VirtualMachieDisk
    {
		public string info { get; set; }
		public string volume { get; set; }
		public string name { get; set; }
		public string format { get; set; }
		public string path { get; set; }
		public long size { get; set; }
		public long used { get; set; }
		public bool _protected { get; set; }
		public string notes { get; set; }
		public string DType { get; set; }
		public string config { get; set; }
		public string StorageToRestore { get; set; }
		public string PathToRestore { get; set; }
		public string NewDiskName { get; set; }
		public string NewDiskSize { get; set; }

        /// <summary>
        /// Strings start empty rather than null, numbers at zero and _protected at true.
        /// </summary>
        public VirtualMachieDisk()
        {
			info = string.Empty;
			volume =  string.Empty;
			name =  string.Empty;
			format =  string.Empty;
			path = string.Empty;
			used = 0;
			size = 0;
			_protected =  true;
			notes =  string.Empty;
			DType = string.Empty;
			config = string.Empty;
			StorageToRestore = string.Empty;
			PathToRestore = string.Empty;
			NewDiskName = string.Empty;
			NewDiskSize = string.Empty;
		}
		/// <summary>
		/// Create the object fron the JSON string in input
		/// </summary>
		/// <param name="sjson"></param>
		public void FromJson(string sjson)
		{
			// ParseJSONFromString returns null on a parse error, which leaves every field as it
			// was. When $.data is missing, nothing is read either.
			nsoftware.IPWorks.JSON json = JSONManager.ParseJSONFromString(sjson);
			if (json != null)
			{
				if (json.TryXPath("$.data"))
				{
					// Each successful TryXPath also moves the current position, and the XText read
					// on the next line depends on it.
					if (json.TryXPath("$.data.format"))
					{
						format = json.XText;
					}
					if (json.TryXPath("$.data.path"))
					{
						path = json.XText;
					}
					if (json.TryXPath("$.data.used"))
					{
						long istm = 0;
						// Used is parsed as 64-bit, as size is; text that is not a number gives 0.
						Int64.TryParse(json.XText, out istm);
						used = istm;
					}
                    // Example: the text 34359738368 fits in a long and is stored as is. Text that
                    // is not a number stores 0, replacing any earlier value.
                    if (json.TryXPath("$.data.size"))
                    {
                        long istm = 0;
                        Int64.TryParse(json.XText, out istm);
                        size = istm;
                    }

					if (json.TryXPath("$.data.notes"))
					{
						notes = json.XText;
					}
				}
			}

		}
		/// <summary>
		/// load information from backup info file
		/// </summary>
		/// <param name="json"></param>
		/// <param name="idx"></param>
		public void FromBackupToRestore(nsoftware.IPWorks.JSON json, int idx)
		{
			// An index past the end of disks fails the first TryXPath, so nothing changes. A null
			// document is also ignored.
			if (json != null)
			{
				if (json.TryXPath("$.disks[" + idx + "]"))
				{
					if (json.TryXPath("$.disks[" + idx + "].info"))
					{
						info = json.XText;
					}

					if (json.TryXPath("$.disks[" + idx + "].format"))
					{
						format = json.XText;
					}

					if (json.TryXPath("$.disks[" + idx + "].name"))
					{
						name = json.XText;
					}
					if (json.TryXPath("$.disks[" + idx + "].disktype"))
					{
						DType = json.XText;
					}
					if (json.TryXPath("$.disks[" + idx + "].StorageToRestore"))
					{
						StorageToRestore = json.XText;
					}
					if (json.TryXPath("$.disks[" + idx + "].PathToRestore"))
					{
						PathToRestore = json.XText;
					}
					// NewDiskName and NewDiskSize are never filled by this reader.
					if (json.TryXPath("$.disks[" + idx + "].path"))
					{
                        path = json.XText;
					}
				}
			}
		}
	}
}
