using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WWL3.Tests
{
    public class ServerTests : InFolder
    {
        [Fact]
        public void PingTellsWhetherTheServerListens()
        {
            // Port 0 lets the system pick a free port; stopping at once leaves a port that nothing
            // is likely to listen on, for the negative case.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.True(new Client().Ping("127.0.0.1", 8066));
            Assert.False(new Client().Ping("127.0.0.1", port));
        }

        [Fact]
        public void ServerQueriesAnswer()
        {
            Client client = new Client();
            // Only the start is compared, so anything Client returns after the ver value 3.11
            // still passes.
            Assert.StartsWith("3.11", client.Update());
            // conf.ini holds only wwl_ip, so Азерот can come only from cfg/realm in the served
            // settings.xml.
            Assert.Equal("Азерот", new Conf("realm").value);
            // The server formats uptime as d.hh:mm:ss, e.g. 0.00:00:05 five seconds after it
            // started.
            Assert.Matches(@"^\d+\.\d\d:\d\d:\d\d$", client.UpTime().TrimEnd('\0'));
            Assert.Equal("Неделю выиграла Орда", client.Win().TrimEnd('\0'));
        }

        [Fact]
        public void UpdateAnswersErrorWhileTheServerIsGone()
        {
            File.WriteAllText("conf.ini", "<conf><wwl_ip>127.0.0.2</wwl_ip></conf>");
            Task<String> ver = Task.Run(() => new Client().Update());
            Assert.True(ver.Wait(10000));
            Assert.Equal("ERROR", ver.Result);
        }

        [Fact]
        public void GetFileBringsALargeBinaryFileIntact()
        {
            // the header and the first bytes come in one read; not every byte is a character of Encoding.Default
            Byte[] bytes = Enumerable.Range(0, 3000).Select(i => (Byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(data, "Online.xml"), bytes);
            // Run as a task so a client left waiting for bytes fails the test after 20 s instead
            // of blocking it.
            Assert.True(Task.Run(() => new Client().GetFile("Online.xml")).Wait(20000));
            Assert.Equal(bytes, File.ReadAllBytes("Online.xml"));
        }

        [Fact]
        public void UpToDateProgramDownloadsTheListsAndOpensWWL()
        {
            foreach (String list in new[] { "Online.xml", "HonorAlli.xml", "HonorHorde.xml" })
                File.WriteAllText(Path.Combine(data, list), "<List><Player><Name>Тралл</Name></Player></List>");
            using (System.Diagnostics.Process program = Run())
            {
                // Waits up to 100 × 200 ms = 20 s for the last list, then 1 s more so an exit
                // right after the download shows in HasExited.
                for (int i = 0; i < 100 && !File.Exists("HonorHorde.xml"); i++)
                    System.Threading.Thread.Sleep(200);
                System.Threading.Thread.Sleep(1000);
                Assert.False(program.HasExited);
                // The program stays open on its form, so it is killed before InFolder deletes the
                // folder.
                program.Kill();
            }
            Assert.Equal(File.ReadAllText(Path.Combine(data, "HonorHorde.xml")), File.ReadAllText("HonorHorde.xml"));
        }

        [Fact]
        public void OtherVersionUpdatesAndWritesRestartBat()
        {
            // With ver 3.12 the program is expected to update and exit within 30 s.
            Settings("3.12");
            // Entries are split on %%; the middle one points outside the folder and must be left
            // out of restart.bat and logged, while the other two are copied.
            File.WriteAllText(Path.Combine(data, "upd", "File.ini"), "WWL3.exe%%../evil.exe%%conf.ini%%");
            File.WriteAllText(Path.Combine(data, "upd", "WWL3.exe"), "новый");
            File.WriteAllText(Path.Combine(data, "upd", "conf.ini"), "<conf/>");
            using (System.Diagnostics.Process program = Run())
                Assert.True(program.WaitForExit(30000));
            String bat = File.ReadAllText("restart.bat");
            Assert.Contains("COPY /Y /B \"upd\\WWL3.exe\" /B \"WWL3.exe\"", bat);
            Assert.Contains("COPY /Y /B \"upd\\conf.ini\" /B \"conf.ini\"", bat);
            Assert.DoesNotContain("evil", bat);
            // After the COPY lines, restart.bat ends by starting the program again.
            Assert.EndsWith("START WWL3.exe", bat);
            Assert.Equal("новый", File.ReadAllText("upd\\WWL3.exe"));
            Assert.Contains("Skipped update entry: ../evil.exe", File.ReadAllText("log.log"));
        }

        [Fact]
        public void WWLShowsTheListsAndServerStatus()
        {
            File.WriteAllText("Online.xml", "<Online><Player><Name>Артас</Name></Player><Player><Name>Тралл</Name></Player></Online>");
            File.WriteAllText("HonorAlli.xml", "<HonorAlli><Player><Name>Артас</Name><Honor>120</Honor></Player></HonorAlli>");
            File.WriteAllText("HonorHorde.xml", "<HonorHorde><Player><Name>Тралл</Name><Honor>90</Honor></Player></HonorHorde>");
            // In-process, so WWL_Load reads the three lists written above from the test folder and
            // asks the server for status.
            using (WWL form = new WWL())
            {
                form.Show();
                // DoEvents processes pending messages so the grids have built their rows before
                // they are counted.
                Application.DoEvents();
                // Two Player elements give two rows; AllowUserToAddRows is off, so no extra
                // new-row line is counted.
                Assert.Equal(2, ((DataGridView)form.Controls.Find("gridOnline", true)[0]).Rows.Count);
                DataGridView horde = (DataGridView)form.Controls.Find("gridHorde", true)[0];
                // ReadXml without a schema infers Honor as a string column, so the cell holds
                // "90", not 90.
                Assert.Equal("90", horde.Rows[0].Cells["Honor"].Value);
                // Items are found by the Name the designer set on each label.
                ToolStripItemCollection status = form.Controls.OfType<StatusStrip>().Single().Items;
                Assert.Matches(@"^\d+\.\d\d:\d\d:\d\d$", status["statusUpTime"].Text);
                Assert.Equal("Неделю выиграла Орда", status["statusWin"].Text);
            }
        }
    }
}
