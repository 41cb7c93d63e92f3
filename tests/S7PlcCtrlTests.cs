using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalbeTia.Protocols;
using FenbeRen.Sharp7.Options.Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace FenbeRen.Sharp7.Options.Tests
{
    /// <summary>
    /// Jobs 1-6: registration, lookup, connection, DB and M memory, against the PLC stand-in.
    /// </summary>
    public class S7PlcCtrlTests
    {
        private static S7PlcMgr Mgr(string ipAddr)
        {
            return new ServiceCollection().AddLogging()
                .AddS7PlcOptions(b => b.AddPlcItem("Plc1", new S7PlcItem { IpAddr = ipAddr }))
                .BuildServiceProvider()
                .GetRequiredService<S7PlcMgr>();
        }

        private static async Task<S7PlcCtrl> ConnectedCtrl(string ipAddr)
        {
            var ctrl = Mgr(ipAddr).GetPlcCtrl("Plc1");
            await ctrl.EnsureConnectedAsync();
            return ctrl;
        }

        [Fact]
        public void AddS7PlcOptions_FromBuilder_RegistersEachPlcAndScan_AndRefusesARepeatedName()
        {
            var sp = new ServiceCollection().AddLogging()
                .AddS7PlcOptions(b => b
                    .AddPlcItem("Plc1", new S7PlcItem { IpAddr = "10.0.0.1", Rack = 1, Slot = 2 })
                    .AddPlcItem("Plc2", new S7PlcItem())
                    .AddScanOpts("Scan1", new S7ScanOpt { Enabled = true, ScanInterval = 7, MstMsg_DB_OFFSET = 9 }))
                .BuildServiceProvider();

            // One S7PlcCtrl service is registered per PLC, whatever its settings; Plc2 uses the
            // defaults.
            Assert.Equal(new[] { "Plc1", "Plc2" }, sp.GetServices<S7PlcCtrl>().Select(c => c.PlcName).OrderBy(n => n));
            var plc1 = sp.GetRequiredService<S7PlcMgr>().GetPlcCtrl("Plc1").PlcItem;
            Assert.Equal(("10.0.0.1", (short)1, (short)2), (plc1.IpAddr, plc1.Rack, plc1.Slot));
            var scan = sp.GetRequiredService<IOptionsMonitor<S7ScanOpt>>().Get("Scan1");
            // MstMsg_DB_INDEX is never set here, so the expected 200 is the option's default.
            Assert.Equal((true, 7, 200, 9), (scan.Enabled, scan.ScanInterval, scan.MstMsg_DB_INDEX, scan.MstMsg_DB_OFFSET));

            var builder = new S7PlcOptionsBuilder().AddPlcItem("Plc1", new S7PlcItem()).AddScanOpts("Scan1", new S7ScanOpt());
            // Assert.Throws matches the exact type, so a duplicate name must throw Exception
            // itself, not a subclass.
            Assert.Throws<Exception>(() => builder.AddPlcItem("Plc1", new S7PlcItem()));
            Assert.Throws<Exception>(() => builder.AddScanOpts("Scan1", new S7ScanOpt()));
        }

        [Fact]
        public void AddS7PlcOptions_FromConfiguration_BindsEveryPropertyUnderEachName()
        {
            // Keys follow the form Section:Name:Property, and each child key of Plcs or Scans
            // becomes a name, so Line1 and Fast are looked up below.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Plcs:Line1:IpAddr"] = "10.0.0.2", ["Plcs:Line1:Rack"] = "1", ["Plcs:Line1:Slot"] = "3",
                ["Scans:Fast:Enabled"] = "true", ["Scans:Fast:ScanInterval"] = "11",
                ["Scans:Fast:DevMsg_DB_INDEX"] = "1", ["Scans:Fast:DevMsg_DB_OFFSET"] = "2",
                ["Scans:Fast:MstMsg_DB_INDEX"] = "3", ["Scans:Fast:MstMsg_DB_OFFSET"] = "4",
            }).Build();
            var sp = new ServiceCollection().AddLogging()
                .AddS7PlcOptions(config.GetSection("Plcs"), config.GetSection("Scans"))
                .BuildServiceProvider();

            var plc = sp.GetRequiredService<S7PlcMgr>().GetPlcCtrl("Line1").PlcItem;
            Assert.Equal(("10.0.0.2", (short)1, (short)3), (plc.IpAddr, plc.Rack, plc.Slot));
            var s = sp.GetRequiredService<IOptionsMonitor<S7ScanOpt>>().Get("Fast");
            Assert.Equal((true, 11, 1, 2, 3, 4),
                (s.Enabled, s.ScanInterval, s.DevMsg_DB_INDEX, s.DevMsg_DB_OFFSET, s.MstMsg_DB_INDEX, s.MstMsg_DB_OFFSET));
        }

        [Fact]
        public void GetPlcCtrl_ThrowsForAnUnknownName()
        {
            Assert.Throws<Exception>(() => Mgr("127.0.0.20").GetPlcCtrl("Plc2"));
        }

        [Fact]
        public async Task EnsureConnectedAsync_ConnectsAtTheConfiguredAddress_AndAgainAfterDisconnect()
        {
            var plc = S7PlcStandIn.Start("127.0.0.21", 1);
            var ctrl = Mgr("127.0.0.21").GetPlcCtrl("Plc1");
            bool? connectedInInit = null;
            S7Client? first = null;

            // The callback receives the client before it connects, as connectedInInit shows.
            await ctrl.EnsureConnectedAsync(c => { first = c; connectedInInit = c.Connected; return Task.CompletedTask; });
            Assert.False(connectedInInit);
            Assert.True((await ctrl.WriteDBAsync(1, 0, new byte[] { 5 })).IsOk);
            Assert.Equal(5, plc.DBs[1][0]);

            // A forced connect drops the old client, so the one the first callback saw is no
            // longer connected.
            await ctrl.EnsureConnectedAsync(force: true);
            Assert.False(first!.Connected);

            await ctrl.DisconnectAsync();
            await ctrl.EnsureConnectedAsync();
            // After DisconnectAsync, EnsureConnectedAsync connects again and reads work.
            Assert.True((await ctrl.ReadDBAsync(1, 0, 1)).IsOk);

            ctrl.Dispose();
            // After Dispose the read doesn't throw; it returns error 0x9, client not connected.
            Assert.Equal(0x9, (await ctrl.ReadDBAsync(1, 0, 1)).ErrorValue.ErrorCode);
        }

        [Fact]
        public async Task EnsureConnectedAsync_ThrowsWithTheErrorText_WhereNoPlcRuns()
        {
            var ex = await Assert.ThrowsAsync<Exception>(() => ConnectedCtrl("127.0.0.22"));

            // The exception message is exactly ApiError.ToString for code 3.
            Assert.Equal("PLC=Plc1 error 0x00000003: TCP connection failed", ex.Message);
        }

        [Fact]
        public async Task DB_RawAndTypedMessagesRoundTrip_AndFailuresComeBackAsApiErrors()
        {
            var plc = S7PlcStandIn.Start("127.0.0.23", 200);
            var ctrl = await ConnectedCtrl("127.0.0.23");

            Assert.True((await ctrl.WriteDBAsync(200, 10, new byte[] { 1, 2, 3 })).IsOk);
            Assert.Equal(new byte[] { 1, 2, 3 }, (await ctrl.ReadDBAsync(200, 10, 3)).ResultValue);
            Assert.True((await ctrl.WriteDBAsync(200, 8000, new MstMsg { Ack = true, Result = 12, Err = 3 })).IsOk);
            // The typed write marshals MstMsg to three bytes at 8000: Ack as 1, then 12, then 3.
            Assert.Equal(new byte[] { 1, 12, 3 }, plc.DBs[200][8000..8003]);
            var mst = (await ctrl.ReadDBAsync<MstMsg>(200, 8000)).ResultValue;
            Assert.Equal((true, 12, 3), (mst.Ack, (int)mst.Result, (int)mst.Err));

            // Only DB 200 was started, so DB 201 gives item not available, tagged with the PLC's
            // name.
            var missing = (await ctrl.ReadDBAsync(201, 0, 1)).ErrorValue;
            Assert.Equal((0x00C00000, "Plc1"), (missing.ErrorCode, missing.PlcName));
            Assert.Contains("item not available", missing.ToString());
            // Writing two bytes at 65535 needs byte 65536, one past the end of a 65536-byte block.
            Assert.Equal(0x00900000, (await ctrl.WriteDBAsync(200, 65535, new byte[2])).ErrorValue.ErrorCode);
            // A typed read takes the message's three bytes, so 65534 + 3 = 65537 also runs past
            // the end.
            Assert.Equal(0x00900000, (await ctrl.ReadDBAsync<MstMsg>(200, 65534)).ErrorValue.ErrorCode);
        }

        [Fact]
        public async Task M_RawAndTypedMessagesRoundTrip_AndFailuresComeBackAsApiErrors()
        {
            // No DBs are needed here because the M area of 16384 bytes always exists.
            var plc = S7PlcStandIn.Start("127.0.0.24");
            var ctrl = await ConnectedCtrl("127.0.0.24");

            Assert.True((await ctrl.WriteMBAsync(4, new byte[] { 9, 8 })).IsOk);
            Assert.Equal(new byte[] { 9, 8 }, (await ctrl.ReadMBAsync(4, 2)).ResultValue);
            Assert.True((await ctrl.WriteMBAsync(100, new DevMsg { Req = true, Arg1 = 3, Arg2 = 4 })).IsOk);
            Assert.Equal(new byte[] { 1, 3, 4 }, plc.M[100..103]);
            var dev = (await ctrl.ReadMBAsync<DevMsg>(100)).ResultValue;
            Assert.Equal((true, 3, 4), (dev.Req, (int)dev.Arg1, (int)dev.Arg2));

            // 16383 + 2 = 16385, one past the end of the 16384-byte M area.
            Assert.Equal(0x00900000, (await ctrl.ReadMBAsync(16383, 2)).ErrorValue.ErrorCode);
        }
    }
}
