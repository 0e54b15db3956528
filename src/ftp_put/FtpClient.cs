/*
 * Connects to an FTP server on port 21 only when the first command is sent, then logs in with USER
 * and PASS. Every command goes through SendCommand, which shares one reader and writer on the
 * control stream. A reply code of 400 or more becomes an exception. GetFileList adds a passive
 * data connection to read the LIST output. When VerboseDebugging is on, each command and reply
 * line is written to a log named after source, with the password masked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using general;

namespace ftp_put
{
    public class FtpClient
    {
        private String server;
        private String userName;
        private String passWord;
        private FileLogger logger;
        private TcpClient control;
        private StreamReader reader;
        private StreamWriter writer;

        public bool VerboseDebugging;

        public FtpClient(String server, String userName, String passWord, String source, String satinPath)
        {
            this.server = server;
            this.userName = userName;
            this.passWord = passWord;
            this.logger = new FileLogger(satinPath, "ftp-" + source, "ftp-" + source + ".txt");
        }

        public void ChangeDir(String dir)
        {
            SendCommand("CWD " + dir);
        }

        /// <summary>
        /// Lines of a passive-mode LIST of the current folder, without their line ends.
        /// </summary>
        public String[] GetFileList()
        {
            var reply = SendCommand("PASV");
            // Takes the six numbers between the parentheses of the PASV reply; for example
            // "(127,0,0,1,195,80)" gives six fields.
            var numbers = reply.Substring(reply.IndexOf('(') + 1).Split(')')[0].Split(',');
            var host = String.Join(".", numbers, 0, 4);
            // The port is the high byte times 256 plus the low byte: 195*256+80 = 50000.
            var port = int.Parse(numbers[4]) * 256 + int.Parse(numbers[5]);
            var lines = new List<String>();
            // The data connection is opened before LIST is sent, and the loop stops reading when
            // the server closes it.
            using (var data = new TcpClient(host, port))
            {
                SendCommand("LIST");
                var dataReader = new StreamReader(data.GetStream(), new UTF8Encoding(false));
                String line;
                while ((line = dataReader.ReadLine()) != null) lines.Add(line);
            }
            // Reads the reply that ends the transfer; without this, that reply would be taken as
            // the answer to the next command.
            ReadReply();
            return lines.ToArray();
        }

        public void Close()
        {
            // With no connection there is nothing to quit; setting control back to null lets a
            // later command connect again.
            if (control == null) return;
            SendCommand("QUIT");
            control.Close();
            control = null;
        }

        private String SendCommand(String command)
        {
            if (control == null)
            {
                control = new TcpClient(server, 21);
                reader = new StreamReader(control.GetStream(), new UTF8Encoding(false));
                writer = new StreamWriter(control.GetStream(), new UTF8Encoding(false));
                writer.NewLine = "\r\n";
                ReadReply();
                // The nested calls find control already set, so they don't reconnect; PASS is sent
                // only when USER answers 331.
                if (SendCommand("USER " + userName).StartsWith("331")) SendCommand("PASS " + passWord);
            }
            if (VerboseDebugging) logger.WriteLog(command.StartsWith("PASS ") ? "PASS ****" : command);
            writer.WriteLine(command);
            writer.Flush();
            return ReadReply();
        }

        /// <summary>
        /// Reads one reply, multi-line ones to their last line, and throws when its code is 400 or over.
        /// </summary>
        private String ReadReply()
        {
            var reply = ReadLine();
            var code = reply.Substring(0, 3);
            // A hyphen after the code marks a multi-line reply, which ends at the line with the
            // same code followed by a space.
            if (reply.StartsWith(code + "-"))
            {
                while (!reply.StartsWith(code + " ")) reply = ReadLine();
            }
            if (int.Parse(code) >= 400) throw new Exception(reply);
            return reply;
        }

        private String ReadLine()
        {
            var line = reader.ReadLine();
            if (VerboseDebugging) logger.WriteLog(line);
            return line;
        }
    }
}
