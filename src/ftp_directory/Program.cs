/*
 * Connects to an FTP server through ftp_put.FtpClient, changes to the requested directory and
 * fetches its listing. Each Unix-style listing line becomes a CSV row holding the quoted file
 * name, a yyyy/MM/dd date, a time and the size. A general.FileLogger records the version, the
 * command line, usage text when options are missing, and the outcome. Its log folder comes from
 * -path or, without it, from the executable's location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using general;
using ftp_put;


namespace ftp_directory
{
    internal class Program
    {
        /// <summary>
        /// Reads -name=value arguments, logs the masked command line, then writes one CSV row per
        /// listing entry to the -f file, or else ftp-directory.csv.
        /// </summary>
        private static void Main(string[] args)
        {
            String server = null;
            String userName = null;
            String passWord = null;
            String outputFile = null;
            String ftpDirectory = null;
            string satinPath = null;

            for (int i = 0; i < args.Length; i++)
            {
                String arg = args[i];
                // All the text after the first '=' is kept as the value.
                String[] split = arg.Split(new[] { '=' }, 2);
                if (split.Length > 1)
                {
                    // The key is the second character of the lowercased name, so "-Dir=/pub" and
                    // "-d=/pub" both give "d". A later argument with the same key overrides an
                    // earlier one.
                    var key = split[0].ToLower().Substring(1, 1);
                    switch (key)
                    {
                        case "d":
                            ftpDirectory = split[1].Trim();
                            break;
                        case "s":
                            server = split[1].Trim();
                            break;
                        case "u":
                            userName = split[1].Trim();
                            break;
                        // -i and -u both set the user name.
                        case "i":
                            userName = split[1].Trim();
                            break;
                        case "p":
                            // -path and -password share the key "p". Only the exact name -path
                            // sets the folder, and any other p-name sets the password.
                            if (split[0].ToLower() == "-path") satinPath = split[1].Trim();
                            else passWord = split[1].Trim();
                            break;
                        case "f":
                            outputFile = split[1].Trim();
                            break;
                        // -l and -f both set the output file.
                        case "l":
                            outputFile = split[1].Trim();
                            break;
                    }
                }
            }

            var nArgs = Environment.CommandLine;

            if (satinPath == null) satinPath = general.FileLogger.getExecutablePath();
            if (!satinPath.EndsWith("\\"))
                satinPath = satinPath + "\\";

            // Without -d the listing is taken from the root "/".
            if (ftpDirectory == null) ftpDirectory = "/";

            var logger = new general.FileLogger(satinPath, "ftp-directory", "ftp-directory.txt");
            logger.WriteLog(" ");
            logger.WriteLog("v" + logger.getVersion() + " ftp-directory.exe");

            // Every occurrence of the password text in the command line is masked, including
            // inside other arguments.
            if (!String.IsNullOrEmpty(passWord)) nArgs = nArgs.Replace(passWord, "****");
            logger.WriteLog(nArgs);

            // satinPath and ftpDirectory are never null here, so only server, user name and
            // password decide whether usage is logged.
            if ((server == null) || (userName == null) || (passWord == null) || (satinPath == null) || (ftpDirectory == null))
            {
                logger.WriteLog(
                    "usage: ftp-directory.exe  -s[erver]=server -i[d]=username -p[assword]=password -d[ir]=ftp-folder -path=satin-path");
                return;
            }

            StreamWriter sw = null;
            try
            {
                var ftpClient = new ftp_put.FtpClient(server, userName, passWord, "directory", satinPath);
                ftpClient.VerboseDebugging = true;
                if (ftpDirectory != null) ftpClient.ChangeDir(ftpDirectory);

                // Maps lowercased three-letter month names from the listing to month numbers for
                // the date column.
                var months = new Dictionary<String, int>
                {
                    {"jan", 1},
                    {"feb", 2},
                    {"mar", 3},
                    {"apr", 4},
                    {"may", 5},
                    {"jun", 6},
                    {"jul", 7},
                    {"aug", 8},
                    {"sep", 9},
                    {"oct", 10},
                    {"nov", 11},
                    {"dec", 12}
                };
                var buffer = ftpClient.GetFileList();
                // Matches an ls -l style line, e.g. "-rw-r--r-- 1 own grp 1234 Mar 5 14:30
                // report.txt" gives size 1234, month Mar, day 5, timeyear 14:30, filename
                // report.txt.
                string r =
                    @"^(?<dir>[\-ld])(?<permission>[\-rwx]{9})\s+(?<filecode>\d+)\s+(?<owner>\w+)\s+(?<group>\w+)\s+(?<size>\d+)\s+(?<month>\w{3})\s+(?<day>\d{1,2})\s+(?<timeyear>[\d:]{4,5})\s+(?<filename>(.*))$";
                if (buffer.Length > 0)
                {
                    // Without -f, created in the working directory, not under satinPath.
                    sw = new StreamWriter(File.Create(outputFile ?? "ftp-directory.csv"));
                    foreach (var line in buffer)
                    {
                        if (line.Length>0)
                        {
                              Regex regex = new Regex(r);
                            // A line that does not match leaves every group empty, so the month
                            // lookup below throws and the catch block ends the run.
                            Match m = regex.Match(line);


                            string size = m.Groups["size"].ToString();
                            string month = m.Groups["month"].ToString();
                            string timeyear = m.Groups["timeyear"].ToString();
                            string day = m.Groups["day"].ToString();
                            string filename = m.Groups["filename"].ToString();
                            // A time in place of a year means the listing left the year out, so
                            // the current year is used: "Mar 5 14:30" becomes
                            // current-year/03/05,14:30,1234.
                            if (timeyear.Contains(":"))
                            {
                                sw.WriteLine("\"" + filename + "\"," + DateTime.Now.Year + "/" + months[month.ToLower()].ToString("00") + "/" + int.Parse(day).ToString("00")+","+timeyear+","+size);

                            }
                            else
                            {
                                // Here timeyear is a year: "Mar 5 2019" becomes 2019/03/05,00:00
                                // with the size.
                                sw.WriteLine("\"" + filename + "\"," + timeyear + "/" + months[month.ToLower()].ToString("00") + "/" + int.Parse(day).ToString("00") + ",00:00,"+size);
                            }
                        }
                      
                    }
                    // The CSV file is only created and closed when the listing returned at least
                    // one line.
                    sw.Close();
                }
                ftpClient.Close();
            }
            catch (Exception e)
            {
                // Any failure in connecting, listing, parsing or writing lands here. Closing the
                // writer keeps the rows written so far.
                logger.WriteLog("Error receiving file " + e.Message);
                if (sw != null) sw.Close();
                return;
            }

            // Logged after every run that reaches this point, including one with an empty listing.
            logger.WriteLog("File uploaded successfully");
        }
    }
}
