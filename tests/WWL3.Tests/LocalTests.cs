/*
 * Tests the parts that touch only local files, each in a fresh temp folder from InFolder:
 * LocalConf reading conf.ini, Log appending dated entries to log.log in call order, and
 * Program.Clear removing an update's leftovers.
 */
using System;
using System.IO;
using Xunit;

namespace WWL3.Tests
{
    public class LocalTests : InFolder
    {
        [Fact]
        public void LocalConfReadsConfIni()
        {
            Assert.Equal("127.0.0.1", new LocalConf("wwl_ip").value);
        }

        [Fact]
        public void LogAppendsDatedEntries()
        {
            new Log("первая");
            new Log("вторая");
            String log = File.ReadAllText("log.log");
            // The folder starts without log.log, so the file must begin with the first entry's
            // short date in the current culture.
            Assert.StartsWith(DateTime.Now.ToShortDateString(), log);
            Assert.True(log.IndexOf("первая") < log.IndexOf("вторая"));
        }

        [Fact]
        public void ClearRemovesWhatAnUpdateLeft()
        {
            Directory.CreateDirectory("upd");
            File.WriteAllText(Path.Combine("upd", "File.ini"), "WWL3.exe%%");
            File.WriteAllText("restart.bat", "");
            File.WriteAllText("NULL", "");
            Program.Clear();
            Assert.False(Directory.Exists("upd") || File.Exists("restart.bat") || File.Exists("NULL"));
        }
    }
}
