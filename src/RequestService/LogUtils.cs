/*
 * Appends timestamped lines to daily text files in a qrLog folder under the application base
 * directory, creating the folder on first use. Per-code logs go to "<code>_<yyyyMMdd>MQ.txt", with
 * characters that are invalid in the code replaced. The public WriteLog writes to a plain or
 * "global-"-prefixed daily file. Every I/O error is swallowed, so logging never throws to callers.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace RequestService
{
    public class LogUtils
    {
        /// <summary>
        /// Each call reopens the file in append mode and writes one line of the form
        /// "HH:mm:ss.fff----text".
        /// </summary>
        private static void WriteLog(string authcode, string str)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "qrLog" + Path.DirectorySeparatorChar;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string filepath = ToFileNamePart(authcode)+"_"+System.DateTime.Now.ToString("yyyyMMdd")+"MQ.txt";
                using FileStream myFs = new FileStream(path + filepath, FileMode.Append);
                using StreamWriter myStreamWriter = new StreamWriter(myFs, Encoding.UTF8);
                myStreamWriter.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "----" + str);
                myStreamWriter.Close();
                myFs.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// isglobal selects "global-&lt;yyyyMMdd&gt;MQ.txt" instead of "&lt;yyyyMMdd&gt;MQ.txt".
        /// </summary>
        public static void WriteLog(string str, bool isglobal)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "qrLog" + Path.DirectorySeparatorChar;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string filepath = System.DateTime.Now.ToString("yyyyMMdd") + "MQ.txt";
                if (isglobal)
                {
                    filepath = "global-" + filepath;
                }
                using FileStream myFs = new FileStream(path + filepath, FileMode.Append);
                using StreamWriter myStreamWriter = new StreamWriter(myFs, Encoding.UTF8);
                myStreamWriter.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "----" + str);
                myStreamWriter.Close();
                myFs.Close();
            }
            catch
            {

            }

        }

        public static void Log(string authcode, string str)
        {
            WriteLog(authcode, str);
        }

        /// <summary>
        /// Replaces each character the OS forbids in file names with '_', so "a/b" becomes "a_b".
        /// Null or empty input is returned unchanged and concatenates as nothing, giving a file
        /// name that starts with "_".
        /// </summary>
        private static string ToFileNamePart(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }
    }
}
