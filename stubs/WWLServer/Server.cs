// Stand-in for the WWL server (port 8066), which can't be had here: answers the requests
// of the launcher's Client from a data folder (settings.xml and the files it serves).
// Usage: mono WWLServer.exe <data folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace WWLServer
{
    public class Server
    {
        public String data;
        private readonly DateTime started = DateTime.Now;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 8066);

        public Server(String data)
        {
            this.data = data;
        }

        static void Main(String[] args)
        {
            Server server = new Server(args[0]);
            server.listener.Start();
            Console.WriteLine("WWL stand-in on 127.0.0.1:8066, data: " + Path.GetFullPath(args[0]));
            server.Serve();
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    try
                    {
                        Answer(socket);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }
        }

        private void Answer(Socket socket)
        {
            Byte[] buffer = new Byte[1024];
            int received = socket.Receive(buffer);
            String cmd = Encoding.Unicode.GetString(buffer, 0, received);
            if (cmd == "VER")
                socket.Send(Encoding.UTF8.GetBytes(Setting("ver")));
            else if (cmd.StartsWith("CFG:") && cmd.EndsWith("~~D"))
            {
                String name = cmd.Substring(4, cmd.Length - 7);
                socket.Send(Encoding.UTF8.GetBytes(name + ":" + Setting("cfg/" + name) + "~~D"));
            }
            else if (cmd.StartsWith("FAL:"))
            {
                String file = Path.Combine(data, cmd.Substring(4).Replace('\\', Path.DirectorySeparatorChar));
                if (!File.Exists(file))
                {
                    socket.Send(Encoding.UTF8.GetBytes("0:0"));
                    return;
                }
                Byte[] bytes = File.ReadAllBytes(file);
                String hash = BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", "");
                Byte[] header = Encoding.UTF8.GetBytes(bytes.Length + "<HASH>" + hash + "<START>");
                Byte[] answer = new Byte[header.Length + bytes.Length];
                header.CopyTo(answer, 0);
                bytes.CopyTo(answer, header.Length);
                socket.Send(answer);
            }
            else if (cmd == "UPT")
                socket.Send(Encoding.Unicode.GetBytes((DateTime.Now - started).ToString(@"d\.hh\:mm\:ss")));
            else if (cmd == "WIN")
                socket.Send(Encoding.Unicode.GetBytes(Setting("win")));
        }

        private String Setting(String name)
        {
            XmlDocument settings = new XmlDocument();
            settings.Load(Path.Combine(data, "settings.xml"));
            XmlNode node = settings.SelectSingleNode("/settings/" + name);
            return node == null ? "" : node.InnerText;
        }
    }
}
