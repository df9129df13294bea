using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RalraVel
{
	/// <summary>
	/// Create an object to manage ini file
	/// </summary>
	public class IniFile
	{
		/// <summary>
		/// Every read and write goes to this file through the Win32 profile functions.
		/// </summary>
		public string path;
		
		/// <summary>
		/// Import library to work with ini
		/// </summary>
		/// <param name="section"></param>
		/// <param name="key"></param>
		/// <param name="val"></param>
		/// <param name="filePath"></param>
		/// <returns></returns>
		[DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
		static extern long WritePrivateProfileStringW(string section, string key, string val, string filePath);
		/// <summary>
		/// Import library to work with ini
		/// </summary>
		/// <param name="section"></param>
		/// <param name="key"></param>
		/// <param name="def"></param>
		/// <param name="retVal"></param>
		/// <param name="size"></param>
		/// <param name="filePath"></param>
		/// <returns></returns>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		static extern int GetPrivateProfileStringW(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		/// <summary>
		/// Create a new ini instance
		/// </summary>
		/// <param name="INIPath">Is th path of ini</param>
		/// <param name="unicode">indicate if the ini have to be created in unicode</param>
		public IniFile(string INIPath, bool unicode)
		{
			
			// Creates the missing directory first, because the profile functions do not create
			// folders. With unicode set, the file is touched with a UTF-16 writer so later writes
			// go out as Unicode. An existing file is opened in append mode, so its contents are
			// kept.
			path = INIPath;
			string dir = System.IO.Path.GetDirectoryName(path);
			// GetDirectoryName returns null for a root path and "" for a plain file name; then no
			// folder is created.
			if (dir != null)
			{
				if (dir != "" && !System.IO.Directory.Exists(dir))
				{
					System.IO.Directory.CreateDirectory(dir);
				}
				if (unicode)
				{
					StreamWriter stm;
					if (System.IO.File.Exists(INIPath))
					{
						 stm = new StreamWriter(INIPath, true, Encoding.Unicode);
					}
					else
					{
						 stm = new StreamWriter(INIPath, false, Encoding.Unicode);
					}
					stm.Close();
				}
			}
			
		}
		/// <summary>
		/// permette di sostituire dei caratteri in scrittura per il rispetto del formato ini
		/// </summary>
		/// <param name="value">valore sul cui eseguire la copia</param>
		public string controlSpecialCharToWrite(string value)
		{
			string result = value;
			if (result != "")
			{
				result = result.Replace("[", "&#91;");
				result = result.Replace("]", "&#93;");
				result = result.Replace("=", "&#61;");
			}
			return result;
		}
		/// <summary>
		/// permette di sostituire dei caratteri in lettura per il rispetto del formato ini
		/// </summary>
		/// <param name="value">valore sul cui eseguire la copia</param>
		public string controlSpecialCharToRead(string value)
		{
			string result = value;
			if (result != "")
			{
				result = result.Replace("&#91;", "[");
				result = result.Replace("&#93;", "]");
				result = result.Replace("&#61;", "=");
			}
			return result;
		}

		/// <summary>
		/// permette di convertire nel formato utf8
		/// </summary>
		/// <param name="strFrom">stringa da convertire</param>
		/// <returns></returns>
		string UnicodeToUTF8(string strFrom)
		{
			byte[] bUnicode = Encoding.Default.GetBytes(strFrom);
			return Encoding.UTF8.GetString(bUnicode);
		}

		/// <summary>
		/// Permette di scrivere un valore nel file ini specificato nella sezione indicata specificando il nome della chiave
		/// </summary>
		/// <param name="Section"></param>
		/// <param name="Key"></param>
		/// <param name="Value"></param>
		public void IniWriteValue(string Section, string Key, string Value)
		{
			if (Value != null)
			{
				Value = controlSpecialCharToWrite(Value);
				// A value must fit on one line in an INI file, so every CR, LF or CRLF becomes a
				// space.
				Value = Regex.Replace(Value, @"\r\n?|\n", " ");
				Value = Regex.Replace(Value, "=", " ");

				Section = controlSpecialCharToWrite(Section);
				Section = Regex.Replace(Section, @"\r\n?|\n", " ");
				Section = Regex.Replace(Section, "=", " ");

				WritePrivateProfileStringW(Section, Key, Value, path);
			}
		}
		/// <summary>
		/// Permette di leggere un valore dal file ini specificando la sezione nel quale si trova e il nome della chiave
		/// </summary>
		/// <param name="Section">Sezione dove cercare la chiave da cercare</param>
		/// <param name="Key">Nome della chiave da cercare nella/e sezione/i</param>
		/// <returns>restituisce il valore di lettura</returns>
		public string IniReadValue(string Section, string Key,string defualt="")
		{
			// The section is looked up as IniWriteValue stored it, with its special characters
			// escaped.
			Section = controlSpecialCharToWrite(Section);

			int size = 255;
			StringBuilder temp = new StringBuilder(size);
			// A value that fills the buffer may have been cut short, so it is read again with a
			// larger one.
			while (GetPrivateProfileStringW(Section, Key, "", temp, size, path) >= size - 1)
			{
				size *= 2;
				temp = new StringBuilder(size);
			}
			string result = temp.ToString();
			if (result != "")
			{
				result = controlSpecialCharToRead(result);
			}
			else
			{
				result = defualt;
			}
			return result;
		}
	}
}
