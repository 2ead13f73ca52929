/*
 * Runs a tray-icon launcher that checks a server on port 8066 before opening the main window. Main
 * pings the address from conf.ini, asks for the server version, and compares it to "3.11". On a
 * mismatch it downloads the listed files into "upd", writes restart.bat to copy them over the
 * program, and exits. On a match it fetches three XML files and runs the WWL form. Client opens
 * one TCP connection per request and mostly retries failures forever, logging each exception
 * through Log; LocalConf, Conf and ComputerID supply settings and machine identifiers.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

using System.Xml;

namespace WWL3
{
    /// <summary>
    /// Startup sequence: clean leftovers from a previous update, wait for the server, then either
    /// self-update and restart or launch the main form.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The tray icon is the only status display while waiting; its icon and text change
            // with each server state below.
            NotifyIcon ni = new NotifyIcon();
            ni.Icon = Properties.Resources.upd;
            ni.Text = "Проверка обновлений...";
            ni.Visible = true;

            // The splash form runs its own message loop on a second thread so the blocking network
            // loop below does not freeze it.
            Thread logos = new Thread(Logos);
            logos.Start();

            // Removes the "upd" folder, restart.bat and the NULL file left by a previous update
            // run.
            Clear();
            
            Client client = new Client();
            while (true)
            {
                // A bare TCP connect to the configured address decides whether the server is up;
                // the address is re-read from conf.ini on every pass.
                if (client.Ping(new LocalConf("wwl_ip").value, 8066))
                {
                    ni.Icon = Properties.Resources.upd;
                    ni.Text = "Проверка обновлений...";
                    String ver = client.Update();
                    // Client.Update returns "ERROR" only when the request threw, so this retries
                    // every 5 seconds with the offline icon shown.
                    while (ver == "ERROR")
                    {
                        ni.Icon = Properties.Resources.wowoff;
                        Thread.Sleep(5000);
                        ver = client.Update();
                    }
                    ni.Icon = Properties.Resources.upd;
                    // The reply comes from a 1024-byte buffer padded with '\0', so only the first
                    // four characters are compared. For example, "3.11" plus padding becomes
                    // "3.11".
                    ver = ver.Substring(0, 4);
                    if (ver != "3.11")
                    {
                        ni.Text = "Выполняется обновление...";
                        ni.ShowBalloonTip(3000,"Пожалуйста, подождите...","Выполняется обновление!",ToolTipIcon.None);
                        // Downloads the update files and writes restart.bat; it must finish before
                        // the batch file is started.
                        Update();
                        logos.Abort();
                        Process.Start("restart.bat");
                        ni.Visible = false;
                        // Aborting the main thread ends Main. restart.bat first waits on its ping
                        // delay, giving this process time to exit before its files are
                        // overwritten.
                        Thread.CurrentThread.Abort();
                    }
                    else
                    {
                        // Each GetFile call blocks until its file arrives with a matching hash, so
                        // the form below starts only after all three are present.
                        client.GetFile("Online.xml");
                        client.GetFile("HonorAlli.xml");
                        client.GetFile("HonorHorde.xml");
                        ni.Visible = false;
                        logos.Abort();
                        Application.Run(new WWL());
                        break;
                    }
                }
                else
                {
                    // Server unreachable: the tray shows the offline state and the check repeats
                    // every 2 seconds.
                    ni.Icon = Properties.Resources.wwloff;
                    ni.Text = "Сервер WWL выключен...";
                    Thread.Sleep(2000);
                }
            }
        }
        
        private static void Logos()
        {
            Application.Run(new Logo());
        }
        
        /// <summary>
        /// Builds restart.bat from the server's file list. Each entry is downloaded into "upd", and
        /// for each one a COPY line is added that writes the file over the program folder. The
        /// batch ends by starting WWL3.exe.
        /// </summary>
        public static void Update()
        {
            // Retries folder creation until it succeeds, logging each failure.
            while (true)
            {
                try
                {
                    Directory.CreateDirectory("upd");
                }
                catch (Exception ex)
                {
                    new Log(ex.ToString());
                    continue;
                }
                break;
            }
            Client client = new Client();
            client.GetFile("upd\\File.ini");
            // The ping to localhost is a delay of about two seconds. Its output goes to a file
            // named NULL, which Clear deletes on the next start.
            String update = "ECHO Updating...\r\nping -n 3 127.0.0.1 > NULL\r\n";
            String list = File.ReadAllText("upd\\File.ini");
            // File.ini is a list of entries, each followed by "%%", including the last one. The
            // loop consumes one entry per pass until the remaining text is empty.
            do
            {
                String entry = list.Substring(0, list.IndexOf("%%"));
                list = list.Substring(list.IndexOf("%%") + 2);
                // The local target is the entry minus everything up to and including its first
                // backslash; with no backslash, IndexOf returns -1 and the whole entry is kept.
                String local = entry.Substring(entry.IndexOf("\\") + 1);
                // Each entry must stay inside "upd", both as given and as trimmed, and the trimmed
                // path must also stay inside the current folder; otherwise it is logged and
                // skipped.
                if (!IsInside("upd", entry) || !IsInside("upd", local) || !IsInside(Directory.GetCurrentDirectory(), local))
                {
                    new Log("Skipped update entry: " + entry);
                    // In a do-while, continue jumps to the condition, so a skipped entry still
                    // ends the loop when it was the last one.
                    continue;
                }
                client.GetFile("upd\\" + entry);
                // COPY /Y overwrites without prompting, and /B copies the file as binary.
                update += String.Format("ECHO OFF\r\nCOPY /Y /B \"upd\\{0}\" /B \"{0}\"\r\n", local);
            }
            while (list != "");
            update += "START WWL3.exe";
            File.WriteAllText("restart.bat", update);
        }

        private static bool IsInside(String baseDir, String relative)
        {
            try
            {
                String root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                String full = Path.GetFullPath(Path.Combine(root, relative));
                // The comparison ignores case, matching how Windows treats paths.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes what Update and restart.bat leave behind; Main calls it before any new download
        /// starts.
        /// </summary>
        public static void Clear()
        {
            if (Directory.Exists("upd"))
                Directory.Delete("upd", true);
            if (File.Exists("restart.bat"))
                File.Delete("restart.bat");
            // NULL is the file created by the ping redirection in restart.bat.
            if (File.Exists("NULL"))
                File.Delete("NULL");
        }
    }

    /// <summary>
    /// Each method opens a new TCP connection to the wwl_ip address on port 8066, sends one UTF-16
    /// command, and reads the reply. What each does on failure differs per method.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Sends "VER" and decodes the reply as UTF-8. Unlike the other requests, a failure returns
        /// "ERROR" after logging instead of retrying.
        /// </summary>
        public String Update()
        {
            String stringData = null;
            while (true)
            {
                Byte[] receiveBytes = new Byte[1024];
                try
                {
                    IPAddress ipAddr = IPAddress.Parse(new LocalConf("wwl_ip").value);
                    IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, 8066);
                    using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        sender.Connect(ipEndPoint);

                        string cmd = "VER";
                        byte[] msg = Encoding.Unicode.GetBytes(cmd);
                        sender.Send(msg);

                        sender.Receive(receiveBytes);
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                    }

                    // The whole 1024-byte buffer is decoded, so the result carries trailing '\0'
                    // characters after the reply.
                    stringData = Encoding.UTF8.GetString(receiveBytes);
                    
                }
                catch (Exception ex)
                {
                    stringData = "ERROR";
                    new Log(ex.ToString());
                }
                break;
            }

            return stringData;
        }

        /// <summary>
        /// Sends "CFG:&lt;name&gt;~~D" and retries forever on any exception, so it returns only
        /// after a reply has been received.
        /// </summary>
        public String Conf(String name)
        {
            String stringData = null;
            while (true)
            {
                Byte[] receiveBytes = new Byte[1024];
                try
                {
                    IPAddress ipAddr = IPAddress.Parse(new LocalConf("wwl_ip").value);
                    IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, 8066);
                    using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        sender.Connect(ipEndPoint);

                        string cmd = "CFG:"+name+"~~D";
                        byte[] msg = Encoding.Unicode.GetBytes(cmd);
                        sender.Send(msg);

                        sender.Receive(receiveBytes);
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                    }

                    stringData = Encoding.UTF8.GetString(receiveBytes);
                    
                }
                catch (Exception ex)
                {
                    stringData = "ERROR";
                    new Log(ex.ToString());
                    continue;
                }
                break;
            }

            return stringData;
        }
                
        /// <summary>
        /// Downloads a file and retries every 2 seconds until its MD5 matches the server's. The
        /// reply header is "&lt;length&gt;&lt;HASH&gt;&lt;hex md5&gt;&lt;START&gt;", followed by
        /// the file bytes; "0:0" means the file is not available and leads to another retry. The
        /// data goes to "&lt;name&gt;.tmp", which then replaces the file at name.
        /// </summary>
        public void GetFile(String name)
        {
            while(true)
            {
                String hash = null;
                Byte[] recvBuffer = new Byte[1024];
                try
                {
                    IPAddress ipAddr = IPAddress.Parse(new LocalConf("wwl_ip").value);
                    IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, 8066);

                    using (Socket sender = new Socket(AddressFamily.InterNetwork,SocketType.Stream, ProtocolType.Tcp))
                    {
                        sender.Connect(ipEndPoint);
                    
                        string cmd = "FAL:"+name;
                        byte[] msg = Encoding.Unicode.GetBytes(cmd);
                        sender.Send(msg);
                                        
                        int received = sender.Receive(recvBuffer);
                        Thread.Sleep(100);
                        // The header is decoded from the first chunk, and the string positions
                        // found below are used as byte offsets into the same buffer. This matches
                        // only while every character before "<START>" decodes from a single byte.
                        String data = Encoding.Default.GetString(recvBuffer, 0, received);

                        if (data != "0:0")
                        {
                            // Example: "2048<HASH>ABCD…<START>" gives length 2048, and the hash is
                            // the text between the two markers.
                            int length = Convert.ToInt32(data.Substring(0, data.IndexOf("<HASH>")));
                            hash = data.Substring(data.IndexOf("<HASH>") + 6);
                            hash = hash.Substring(0, hash.IndexOf("<START>"));
                            String tmp = String.Format("{0}.tmp", name);
                            using (FileStream FS = new FileStream(tmp, FileMode.Create))
                            {
                                // The bytes after "<START>" in the first chunk are the start of
                                // the file.
                                FS.Write(recvBuffer, data.IndexOf("<START>") + 7, received - data.IndexOf("<START>") - 7);
                        
                                while (FS.Length < length)
                                {
                                    received = sender.Receive(recvBuffer);
                                    // If the peer closes early, the loop stops with a short file.
                                    // SetLength then pads it with zeros, the hash check fails, and
                                    // the download is retried.
                                    if (received == 0)
                                        break;
                                    Thread.Sleep(100);
                                    FS.Write(recvBuffer, 0, received);
                                }

                                // Trims any bytes received beyond the declared length.
                                FS.SetLength(length);
                                FS.Flush();
                                FS.Close();
                            }
                              
                            sender.Shutdown(SocketShutdown.Both);
                            sender.Close();

                            // File.Move fails if the target exists, so the old copy is removed
                            // first.
                            if (File.Exists(name))
                                File.Delete(name);
                            File.Move(tmp, name);
                            MD5 md5 = MD5.Create();
                            byte[] hashed = md5.ComputeHash(File.ReadAllBytes(name));
                            StringBuilder hex = new StringBuilder();
                            foreach (byte b in hashed)
                            {
                                hex.Append(b.ToString("X2"));
                            }

                            // The server's hash must be uppercase hex to match, since "X2" yields
                            // digits like "0A". On a mismatch the loop downloads again.
                            if (hex.ToString() == hash)
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    new Log(ex.ToString());
                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Reports only whether a TCP connection to ip:port can be opened; no data is exchanged,
        /// and any exception, including an unparsable address, gives false.
        /// </summary>
        public Boolean Ping(String ip, Int32 port)
        {
            try
            {
                IPAddress ipAddr = IPAddress.Parse(ip);
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, port);

                using (Socket sender = new Socket(AddressFamily.InterNetwork,SocketType.Stream, ProtocolType.Tcp))
                {
                    sender.Connect(ipEndPoint);
                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();
                }
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends "UPT" and decodes the reply as UTF-16. On failure it logs, waits 5 seconds and
        /// retries, so it never returns an error value.
        /// </summary>
        public String UpTime()
        {
            String stringData = null;
            while (true)
            {
                Byte[] receiveBytes = new Byte[1024];
                try
                {
                    IPAddress ipAddr = IPAddress.Parse(new LocalConf("wwl_ip").value);
                    IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, 8066);
                    using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        sender.Connect(ipEndPoint);

                        string cmd = "UPT";
                        byte[] msg = Encoding.Unicode.GetBytes(cmd);
                        sender.Send(msg);

                        sender.Receive(receiveBytes);
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                    }

                    // The full buffer is decoded, so callers receive the reply followed by '\0'
                    // padding.
                    stringData = Encoding.Unicode.GetString(receiveBytes);
                    
                }
                catch (Exception ex)
                {
                    new Log(ex.ToString());
                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }

            return stringData;
        }

        /// <summary>
        /// Same exchange as UpTime, with the "WIN" command.
        /// </summary>
        public String Win()
        {
            String stringData = null;
            while (true)
            {
                Byte[] receiveBytes = new Byte[1024];
                try
                {
                    IPAddress ipAddr = IPAddress.Parse(new LocalConf("wwl_ip").value);
                    IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, 8066);
                    using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        sender.Connect(ipEndPoint);

                        string cmd = "WIN";
                        byte[] msg = Encoding.Unicode.GetBytes(cmd);
                        sender.Send(msg);

                        sender.Receive(receiveBytes);
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                    }

                    stringData = Encoding.Unicode.GetString(receiveBytes);
                    
                }
                catch (Exception ex)
                {
                    new Log(ex.ToString());
                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }

            return stringData;
        }
    }

    /// <summary>
    /// Constructing a Log appends a timestamped entry to log.log; the instance itself holds
    /// nothing.
    /// </summary>
    class Log
    {
        public Log(String lg)
        {
            // Each entry is the current time, the text, and a blank line as a separator.
            String log = DateTime.Now + "\r\n" + lg + "\r\n\r\n";
            while (true)
            {
                try
                {
                    File.AppendAllText("log.log", log);
                }
                catch
                {
                    // A failed append, for example while the file is locked, is retried every 500
                    // ms until it succeeds, blocking the caller.
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Reads a setting from the server via Client.Conf and keeps the text between the first ':' and
    /// "~~D".
    /// </summary>
    class Conf
    {
        public String value;
        
        public Conf(String name)
        {
            value = new Client().Conf(name);
            // Example: a reply "CFG:abc~~D" followed by padding yields "abc". A reply without
            // "~~D" makes Substring throw.
            value = value.Substring(value.IndexOf(":") + 1);
            value = value.Substring(0, value.IndexOf("~~D"));
        }
    }

    /// <summary>
    /// Reads a value from conf.ini, parsed as XML at the path /conf/&lt;name&gt;. It blocks,
    /// retrying every 500 ms, until the file loads and the node exists.
    /// </summary>
    class LocalConf
    {
        public String value;
        
        public LocalConf(String name)
        {
            while (true)
            {
                try
                {
                    String file = "conf.ini";
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.Load(file);

                    String url = "/conf/" + name;
                    // A missing node returns null, so the InnerText access throws and the loop
                    // retries like any load error.
                    XmlNode node = xdoc.SelectSingleNode(url);
                    value = node.InnerText;
                }
                catch
                {
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Derives machine identifiers from hardware data and from the network adapter a socket uses.
    /// </summary>
    static class ComputerID
    {
        /// <summary>
        /// Concatenates BIOS, baseboard and processor fields with the first video controller
        /// caption, and returns the MD5 of that text as 32 uppercase hex digits. If no query
        /// returns a row, hash stays null and GetBytes throws.
        /// </summary>
        public static String Hash()
        {
            String hash = null;

            //BIOS
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "Select Name, Version from Win32_BIOS");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                hash = hash + "Win32_BIOS: " + queryObj.GetPropertyValue("Name") + " " +
                              queryObj.GetPropertyValue("Version") + " ";
            }

            //материнская плата
            searcher = new ManagementObjectSearcher(
                "Select Manufacturer, Product, SerialNumber from Win32_BaseBoard");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                hash = hash + "Win32_BaseBoard: " + queryObj.GetPropertyValue("Manufacturer") + " " +
                              queryObj.GetPropertyValue("Product") + " " +
                              queryObj.GetPropertyValue("SerialNumber") + " ";
            }

            //процессор
            searcher = new ManagementObjectSearcher(
                "Select Manufacturer, Name, ProcessorId from Win32_Processor");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                hash = hash + "Win32_Processor: " + queryObj.GetPropertyValue("Manufacturer") + " " +
                              queryObj.GetPropertyValue("Name") + " " +
                              queryObj.GetPropertyValue("ProcessorId") + " ";
            }

            //видеокарта
            searcher = new ManagementObjectSearcher(
                "Select Caption from Win32_VideoController");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                hash = hash + "Win32_VideoController: " + queryObj.GetPropertyValue("Caption") + " ";
                // Only the first video controller counts, so machines with several adapters still
                // give a stable string.
                break;
            }            

            Byte[] plainText = Encoding.UTF8.GetBytes(hash);
            MD5 md5 = MD5.Create();
            byte[] hashed = md5.ComputeHash(plainText);
            StringBuilder hex = new StringBuilder();
            foreach (byte b in hashed)
            {
                hex.Append(b.ToString("X2"));
            }
            
            return hex.ToString();
        }

        /// <summary>
        /// Finds the adapter that owns the socket's local IP address and returns its MAC as bare
        /// hex digits, or null if no adapter matches.
        /// </summary>
        public static String Mac(Socket sender)
        {
            String MAC = null;
            // The socket must already be bound or connected; otherwise LocalEndPoint has no
            // address to match.
            IPAddress ip = ((IPEndPoint)sender.LocalEndPoint).Address;
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties ipProperties = adapter.GetIPProperties();
                foreach (var address in ipProperties.UnicastAddresses)
                {
                    String newMAC = adapter.GetPhysicalAddress().ToString();
                    // Adapters with an empty physical address, such as loopback, are ignored.
                    if (address.Address.Equals(ip) && newMAC.Trim() != "")
                    {
                        MAC = newMAC;
                    }
                }
            }
            // When several adapters share the address, the last one enumerated wins.
            return MAC;
        }
    }
}
