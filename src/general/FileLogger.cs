using System;
using System.IO;
using System.Reflection;

namespace general
{
	public class FileLogger
	{
		public string filepath;
        public string source;
        public string logFileName;
        private bool overwrite;

		public FileLogger (string Filepath, string Source, string LogFileName) 
		{
			this.filepath = Filepath;
            this.source = Source;
            this.logFileName = LogFileName;
		}

		public FileLogger (string Filepath, string Source, string LogFileName, bool Overwrite)
		{
			this.filepath = Filepath;
            this.source = Source;
            this.logFileName = LogFileName;
            this.overwrite = Overwrite;
		}

        public string getVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
		
        public void WriteLog(string message)
		{
			// Level 0 is not negative, so these messages never reach error.txt.
			this.WriteLog(message, 0);
		}
		
        public void WriteLog(string message, int ErrorLevel)
        {
            StreamWriter sw = null;

            try
            {
                string logdate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                string logtext = logdate + " " + source + "! [" + ErrorLevel + "] " + message;

                // filepath is joined without a separator, so it must end with a backslash;
                // "C:\app\" gives "C:\app\log".
                if (!Directory.Exists(filepath + "log"))
                {
                    Directory.CreateDirectory(filepath + "log");
                }
                // The file is reopened in append mode on each call, but with Overwrite the first
                // call starts it afresh.
                sw = new StreamWriter(File.Open(filepath + "log\\" + this.logFileName, overwrite ? FileMode.Create : FileMode.Append));
                overwrite = false;
                sw.WriteLine(logtext);
                Console.WriteLine(logtext);
                sw.Close();

                // Negative levels also go to error.txt, so such lines appear in both files.
                if (ErrorLevel < 0)
                {

                    sw = new StreamWriter(File.Open(filepath + "log\\error.txt", FileMode.Append));
                    sw.WriteLine(logtext);
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                // This file sits directly in filepath, outside the log folder, so it can still be
                // written when that folder cannot be created.
                sw = new StreamWriter(File.Open(filepath + this.logFileName, FileMode.Append));
                sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " Error writing to logfile " + e.Message);
                Console.WriteLine("Error writing to logfile " + e.Message);
                sw.Close();
            }
        }
		
		/// <summary>
        /// Determins the currently executing file path. Located here because the assembly must be the class library
        /// that's being used.
        /// </summary>
        /// <returns>path of the executable</returns>
		public static string getExecutablePath()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            // "C:\app\tool.exe" yields "C:\app", with no trailing backslash.
            int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
            return path.Substring(0, pos);
        }
	}
}
