/*
 * Runs ftp-directory.exe under mono against a real local FTP server and checks the CSV it writes
 * and its log. The FtpServer fixture is shared by all tests in the class. It fills a temp folder
 * with two files of known size and a subfolder, starts pyftpdlib on that folder and waits until
 * the port accepts connections. Dispose kills the server.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ftp_directory_tests
{
    /// <summary>
    /// One pyftpdlib server on 127.0.0.1:21 for all tests, user alice with password pa=ss.
    /// </summary>
    public class FtpServer : IDisposable
    {
        public String Folder = ProgramTests.NewFolder();
        private Process server;

        public FtpServer()
        {
            File.WriteAllText(Folder + "new.txt", "hello");
            File.WriteAllText(Folder + "old.txt", "0123456789");
            // A fixed past date makes the listing show this file with its year, which the test
            // expects as 2020/03/07,00:00.
            File.SetLastWriteTime(Folder + "old.txt", new DateTime(2020, 3, 7));
            Directory.CreateDirectory(Folder + "sub");
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -u alice -P pa=ss -d " + Folder) { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, which is about ten seconds, for the server to
            // start listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 21).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class ProgramTests : IClassFixture<FtpServer>
    {
        private static readonly String Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftp-directory.exe");
        private FtpServer ftp;

        public ProgramTests(FtpServer ftp)
        {
            this.ftp = ftp;
        }

        public static String NewFolder()
        {
            // A GUID in N format has no hyphens; the trailing slash lets callers append file names
            // by simple concatenation.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + "/";
        }

        private static int Run(String workDir, String args)
        {
            var info = new ProcessStartInfo("mono", Exe + " " + args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workDir };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe can't
                // stall the child.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void Lists_the_folder_into_csv_rows_and_logs_the_run()
        {
            var work = NewFolder();
            // The expected month, day and time of the recent file come from its UTC write time,
            // paired with the current year.
            var recent = File.GetLastWriteTimeUtc(ftp.Folder + "new.txt").ToString("MM/dd,HH:mm", CultureInfo.InvariantCulture);
            var year = DateTime.Now.Year;

            Run(work, "-s=127.0.0.1 -i=alice -p=pa=ss -d=/ -path=" + work);
            // The first run writes the default ftp-directory.csv into work, and the second names
            // its CSV with -f; both must hold the same three rows.
            Run(work, "-s=127.0.0.1 -i=alice -p=pa=ss -f=" + work + "other.csv -path=" + work);

            foreach (var csv in new[] { "ftp-directory.csv", "other.csv" })
            {
                // The rows are sorted, so the check doesn't depend on listing order.
                var rows = File.ReadAllLines(work + csv).OrderBy(r => r).ToArray();
                Assert.Equal(3, rows.Length);
                Assert.Equal("\"new.txt\"," + year + "/" + recent + ",5", rows[0]);
                Assert.Equal("\"old.txt\",2020/03/07,00:00,10", rows[1]);
                Assert.StartsWith("\"sub\"," + year + "/", rows[2]);
            }
            var log = File.ReadAllText(work + "log/ftp-directory.txt");
            Assert.Contains("v" + typeof(general.FileLogger).Assembly.GetName().Version + " ftp-directory.exe", log);
            // The password must appear masked in the logged arguments and in the PASS command, and
            // never in plain text.
            Assert.Contains("-p=**** ", log);
            Assert.DoesNotContain("pa=ss", log);
            Assert.Contains("PASS ****", log);
            Assert.Contains("230 ", log);
            Assert.Contains("File uploaded successfully", log);
        }

        [Fact]
        public void Missing_password_logs_usage_beside_the_exe()
        {
            var work = NewFolder();
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", "ftp-directory.txt");
            // Without -path the log sits beside the exe, so it is deleted first to make sure the
            // last line comes from this run.
            File.Delete(log);

            Run(work, "-s=127.0.0.1 -i=alice");

            Assert.Contains("usage: ftp-directory.exe", File.ReadAllLines(log).Last());
            Assert.False(File.Exists(work + "ftp-directory.csv"));
        }

        [Theory]
        [InlineData("-p=wrong -d=/")]
        [InlineData("-p=pa=ss -d=/missing")]
        [InlineData("-p=")]
        public void A_failure_logs_the_error_and_no_success(String args)
        {
            var work = NewFolder();

            // A wrong password, a missing folder and an empty password all still exit with code 0.
            Assert.Equal(0, Run(work, "-s=127.0.0.1 -i=alice -path=" + work + " " + args));

            var log = File.ReadAllText(work + "log/ftp-directory.txt");
            Assert.Contains("Error receiving file 5", log);
            Assert.DoesNotContain("File uploaded successfully", log);
        }
    }
}
