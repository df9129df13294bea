/*
 * Turns a byte count into text with two decimals and a 1024-based unit up to TB; 1536 is divided
 * once, giving 1.50 KB.
 */
namespace RalraVel
{
    public class ByteConverter
    {

        public static string FormatBytes(long? bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double? dblBytes = bytes;
            int i = 0;

            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                i++;
                dblBytes /= 1024;
            }

            return $"{dblBytes:F2} {suffix[i]}";
        }
    }
}
