/*
 * Appends timestamped lines to one shared log file in a subfolder of the common application data
 * folder. GlobalInstance hands out a single lazily created writer. Its constructor fixes the
 * folder, culture and caller tag, ensures the folder and file exist, and deletes the file once it
 * holds 20000 lines or more. Every WriteLine opens the current target, appends one line and closes
 * it again, so nothing stays open between calls, and file errors are dropped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Diagnostics;

namespace norvaTro
{
    class LogWriter : TextWriter
    {
        private readonly string mFilename;
        private readonly string mFilename_Debug;
        private readonly string mPath;
        private readonly string mPath_Debug;
        private string mFullPath;
        private string mFullPath_Debug;
        private readonly string mCallerName;
        private readonly CultureInfo mFormatProvider;

        private static LogWriter _instance;
        /// <summary>
        /// Created on first access and reused afterwards, so every caller shares one target path
        /// and one caller tag.
        /// </summary>
        public static LogWriter GlobalInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LogWriter();
                }

                return _instance;
            }
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
        private string line = string.Empty;
        public bool bStopLogging = true;

        public LogWriter()
        {
            // en-us for Date format
            AssemblyName aName = Assembly.GetExecutingAssembly().GetName();
            // A fixed en-us culture keeps the timestamp format, including its slash separators,
            // independent of the machine's regional settings.
            mFormatProvider = new CultureInfo("en-us");
            string LogDay = DateTime.Now.ToString("yyyy/MM/dd", mFormatProvider);
            mFilename = "ELA.log";
            mPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EPSON DIRECT\logging\";
            mFullPath = Path.Combine(mPath, mFilename);
            mFullPath_Debug = Path.Combine(mPath, mFilename);
            mCallerName = aName.Name.Replace("MSI ", "");

            try
            {
                if (!Directory.Exists(mPath))
                {
                    Directory.CreateDirectory(mPath);
                }
            }
            catch (Exception e)
            {
                // Reports the failure through the log itself. If the folder could not be made,
                // this write fails silently too.
                WriteLine(e.Message);
            }

            CreateLogFileIfMissing();

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "norvaTro.exe"));
                mCallerName += info.FileVersion;
            }
            catch (Exception e)
            {
            }

            // Set Log File Size
            try
            {
                // The size check runs after the file is ensured, so a deleted file stays absent
                // until the next WriteLine recreates it through File.AppendText. The whole file is
                // read just to count its lines.
                if (File.Exists(mFullPath))
                {
                    if (File.ReadLines(mFullPath).Count() >= 20000)
                    {
                        File.Delete(mFullPath);
                    }
                }
            }
            catch { }
        }

        private void CreateLogFileIfMissing()
        {
            try
            {
                if (!File.Exists(mFullPath))
                {
                    File.CreateText(mFullPath).Dispose();
                }
            }
            catch (Exception ignore) { }
        }

        /// <summary>
        /// Changes the target for every later write of the shared instance, not only the next one.
        /// </summary>
        public void SetFullPath(string fullPath)
        {
            mFullPath = fullPath;
        }

        public void WriteLine(string logContent, string fullPath)
        {
            SetFullPath(fullPath);
            WriteLine(logContent);
        }

        /// <summary>
        /// Each entry has the form yyyy/MM/dd HH:mm:ss [caller] : text. The file is opened and
        /// closed per call and any exception is dropped, so logging never interrupts the caller.
        /// </summary>
        public override void WriteLine(string logContent)
        {
            try
            {
                using (StreamWriter writer = File.AppendText(mFullPath))
                {
                    string timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", mFormatProvider);

                    logContent = timestamp + " [" + mCallerName + "] : " + logContent;

                    writer.WriteLine(logContent ?? "");
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {

            }
        }

    }
}
