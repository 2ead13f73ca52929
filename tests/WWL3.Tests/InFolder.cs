using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WWL3.Tests
{
    // The program works in its current folder: each test gets a folder of its own with conf.ini,
    // and the stand-in server (one for all tests, on 127.0.0.1:8066) serves the folder's "data".
    public abstract class InFolder : IDisposable
    {
        private static readonly WWLServer.Server server = Start();
        private readonly String home = Directory.GetCurrentDirectory();
        private readonly String folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected readonly String data;

        protected InFolder()
        {
            data = Path.Combine(folder, "data");
            Directory.CreateDirectory(Path.Combine(data, "upd"));
            Directory.SetCurrentDirectory(folder);
            File.WriteAllText("conf.ini", "<conf><wwl_ip>127.0.0.1</wwl_ip></conf>");
            Settings("3.11");
            server.data = data;
        }

        private static WWLServer.Server Start()
        {
            WWLServer.Server started = new WWLServer.Server(null);
            started.Start();
            return started;
        }

        protected void Settings(String ver)
        {
            File.WriteAllText(Path.Combine(data, "settings.xml"),
                "<settings><ver>" + ver + "</ver><win>Неделю выиграла Орда</win><cfg><realm>Азерот</realm></cfg></settings>");
        }

        // WWL3.exe started in this folder, as a user starts it
        protected Process Run()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WWL3.exe") + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            return Process.Start(info);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(home);
            Directory.Delete(folder, true);
        }
    }
}
