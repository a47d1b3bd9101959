using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ChahoFW.Xml;
using Xunit;
using static CALRAZO.Tests.Files;

namespace CALRAZO.Tests
{
    /// <summary>
    /// The xUnit collection keeps these tests from running in parallel with each other, which the
    /// shared static IoC state needs.
    /// </summary>
    [Collection("Station")]
    public class StationTests
    {
        private readonly StationFixture _Station;

        public StationTests(StationFixture station)
        {
            _Station = station;
        }

        /// <summary>
        /// Sends one command to the data center on 127.0.0.1:8888 and reads its answer line,
        /// waiting for the listener to come up.
        /// </summary>
        private static string _Ask(string command)
        {
            // Refused connections are retried every 200 ms until ten seconds have passed. After
            // that the when filter is false and the SocketException reaches the test. A read
            // timeout surfaces as an IOException, which the filter does not catch.
            var until = DateTime.Now.AddSeconds(10);
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", 8888) { ReceiveTimeout = 5000 })
                    {
                        // The newline ends the command; one answer line is read back.
                        var bytes = Encoding.ASCII.GetBytes(command + "\n");
                        client.GetStream().Write(bytes, 0, bytes.Length);
                        return new StreamReader(client.GetStream()).ReadLine();
                    }
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void StartUpJoinsThePartsAndStopClosesThem()
        {
            Assert.IsType<E5071C>(IoC.VNA);
            Assert.Equal(_Station.Path("Units"), IoC.Calculator.ConnectString);
            Assert.Equal("PASSED", _Ask("RESULT?"));

            // After TermSystem the port must refuse connections. InitSystem sits in finally so the
            // system is back up even if that assertion fails.
            IoC.TermSystem();
            try
            {
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8888).Close());
            }
            finally
            {
                IoC.InitSystem();
            }
            Assert.Equal("PASSED", _Ask("RESULT?"));
        }

        [Fact]
        public void SettingsAreWrittenWhenMissingDefaultedWhenUnreadableAndSaved()
        {
            var path = _Station.Path("Config", "TeDef.xml");
            // With the Config folder gone, LoadTedef must write a default file, and the model is
            // checked by reading that file back from disk.
            Directory.Delete(_Station.Path("Config"), true);
            IoC.ConfigMgr.LoadTedef();
            Assert.Equal("E5071C", Helper.XmlDeserializeFromFile<TeDef>(path).VNA.Model);

            // Unreadable content makes LoadTedef fall back to defaults (SystemName STATION001) and
            // rewrite the file with them.
            File.WriteAllText(path, "not a setting file");
            IoC.ConfigMgr.LoadTedef();
            Assert.Equal("STATION001", IoC.ConfigMgr.TeDef.SystemName);
            Assert.Equal("STATION001", Helper.XmlDeserializeFromFile<TeDef>(path).SystemName);

            IoC.ConfigMgr.TeDef.SystemName = "STATION002";
            Assert.True(IoC.ConfigMgr.SaveTedef());
            IoC.ConfigMgr.LoadTedef();
            Assert.Equal("STATION002", IoC.ConfigMgr.TeDef.SystemName);
        }

        [Fact]
        public void UnitIndexNamesFoldersWithTheirWorkbookAndKeepsUnchangedEntries()
        {
            Assert.Equal(new[] { "A", "B" }, IoC.UnitManager.Indexes.Select(x => x.Name).OrderBy(x => x));
            var indexes = IoC.UnitManager.Indexes;
            IoC.UnitManager.UpdateIndex();
            // Assert.Same checks identity: when no folder changed, UpdateIndex keeps the same
            // Indexes object instead of rebuilding it.
            Assert.Same(indexes, IoC.UnitManager.Indexes);
        }

        [Fact]
        public void RemoteModeIndexesTheRemotePath()
        {
            var remote = NewFolder();
            StationFixture.UnitWorkbook(Path.Combine(remote, "D", "D.xlsx"), 1, true);
            var tedef = IoC.ConfigMgr.TeDef;
            tedef.UseRemote = true;
            tedef.RemotePath = remote;
            tedef.RemoteID = "station";
            try
            {
                IoC.UnitManager.UpdateIndex();
                Assert.Equal(new[] { "D" }, IoC.UnitManager.Indexes.Select(x => x.Name));
                Assert.True(IoC.UnitManager.UpdateConfig(IoC.UnitManager.Indexes[0]));
                // The private static field m_FolderAccessor is read by reflection; in remote mode
                // it is still null after indexing and configuring.
                Assert.Null(typeof(IoC).GetField("m_FolderAccessor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            }
            finally
            {
                // Leaving remote mode and re-indexing restores the local A and B entries for the
                // other tests.
                tedef.UseRemote = false;
                IoC.UnitManager.UpdateIndex();
            }
        }

        [Fact]
        public void UnitConfigurationFillsTheEntrySkipsAnUnchangedFileAndReplacesOnChange()
        {
            var a = IoC.UnitManager.Indexes.First(x => x.Name == "A");
            Assert.True(IoC.UnitManager.UpdateConfig(a));
            Assert.Equal(new[] { "S1", "S2", "S3" }, a.Screws.Select(x => x.ScrewID));
            Assert.Equal(new[] { "CH1", "CH2" }, a.Channels.Select(x => x.ChannelID));
            Assert.Equal(2, a.Channels[0].Screws.Count);
            Assert.Equal(-10, Assert.Single(a.Limits).StartY);
            Assert.Equal(1500e6, Assert.Single(a.Markers).X);

            // With the workbook file unchanged, UpdateConfig skips reloading and still returns
            // true, so the cleared list stays empty.
            a.Screws.Clear();
            Assert.True(IoC.UnitManager.UpdateConfig(a));
            Assert.Empty(a.Screws);

            var path = _Station.Path("Units", "A", "A.xlsx");
            // Rewriting the workbook changes the file, so the entry is replaced: one screw and one
            // limit instead of three screws.
            StationFixture.UnitWorkbook(path, 1, true);
            Assert.True(IoC.UnitManager.UpdateConfig(a));
            Assert.Equal("S1", Assert.Single(a.Screws).ScrewID);
            Assert.Single(a.Limits);

            var good = File.ReadAllBytes(path);
            // A workbook written with (3, false) makes UpdateConfig fail. Restoring the saved
            // bytes makes it succeed again with one marker.
            StationFixture.UnitWorkbook(path, 3, false);
            Assert.False(IoC.UnitManager.UpdateConfig(a));
            File.WriteAllBytes(path, good);
            Assert.True(IoC.UnitManager.UpdateConfig(a));
            Assert.Single(a.Markers);

            Assert.False(IoC.UnitManager.UpdateConfig(IoC.UnitManager.Indexes.First(x => x.Name == "B")));
        }

        [Fact]
        public void DataCenterAnswersValueScoreAndResultQueries()
        {
            foreach (var pair in new[] { ("FQ1", 1.5), ("CP1", -2.0), ("RJ1", 3.0) })
            {
                // Seeds values straight into the data center's store; RJ1 is not matched by the
                // FQ,CP score query.
                IoC.DataCenter.Data.AddOrUpdate(pair.Item1, pair.Item2, (k, v) => pair.Item2);
            }
            Assert.Equal("1.5", _Ask("FQ1?"));
            var score = _Ask("SCORE:FQ,CP").Split(',');
            // SCORE answers a flat name,value list in no fixed order, so pairs are rebuilt and
            // sorted. For example, "FQ1,1.5,CP1,-2" gives 4 fields, so 2 pairs, sorted to CP1,-2
            // then FQ1,1.5; -2.0 prints as "-2".
            Assert.Equal(new[] { "CP1,-2", "FQ1,1.5" }, Enumerable.Range(0, score.Length / 2).Select(i => score[2 * i] + "," + score[2 * i + 1]).OrderBy(x => x));
            Assert.Equal("PASSED", _Ask("RESULT?"));

            var tcp = (ITcpDataCenter)IoC.DataCenter;
            using (var client = new TcpClient("127.0.0.1", 8888) { ReceiveTimeout = 5000 })
            {
                var reader = new StreamReader(client.GetStream());
                // Two commands on one connection, the first ended by ';' and the second by a
                // newline, sent with pauses between them. Each still gets its own answer line.
                foreach (var part in new[] { "FQ1?;", "CP1?\n" })
                {
                    // part.Length equals the byte count because every character is ASCII.
                    client.GetStream().Write(Encoding.ASCII.GetBytes(part), 0, part.Length);
                    Thread.Sleep(300);
                }
                Assert.Equal(new[] { "1.5", "-2" }, new[] { reader.ReadLine(), reader.ReadLine() });
                Assert.True(tcp.ClientCount > 0);
            }
            // The server drops the client only after the socket closes, so ClientCount is polled
            // for up to five seconds.
            var until = DateTime.Now.AddSeconds(5);
            while (tcp.ClientCount > 0 && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(0, tcp.ClientCount);
        }

        [Fact]
        public void SwitchIsCreatedAndInitialisedFromTheSettingsWhenPresent()
        {
            // Port 0 takes any free loopback port; this listener is the endpoint the switch must
            // connect to.
            var device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            IoC.TermSystem();
            var tedef = IoC.ConfigMgr.TeDef;
            tedef.Switch.IP = "127.0.0.1";
            tedef.Switch.Port = ((IPEndPoint)device.LocalEndpoint).Port;
            // Settings are saved while the system is stopped so that InitSystem builds the switch
            // from them.
            IoC.ConfigMgr.SaveTedef();
            IoC.SwitchIsPresent = true;
            try
            {
                IoC.InitSystem();
                Assert.Equal("SPXT", IoC.Switch.Model);
                Assert.True(IoC.Switch.IsConnected);
                // Pending shows that a connection from the switch reached the listener.
                Assert.True(device.Pending());
            }
            finally
            {
                // The switch flag and instance are reset before restarting, so the remaining tests
                // run without a switch.
                IoC.SwitchIsPresent = false;
                IoC.TermSystem();
                IoC.Switch = null;
                IoC.InitSystem();
                device.Stop();
            }
        }
    }
}
