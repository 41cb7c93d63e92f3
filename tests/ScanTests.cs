using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CalbeTia.Protocols;
using FenbeRen.Sharp7.Options.Example;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace FenbeRen.Sharp7.Options.Tests
{
    /// <summary>
    /// Jobs 7-9: the scan, the flush and the request handshake, through the example's classes.
    /// </summary>
    public class ScanTests
    {
        /// <summary>
        /// Provider sets no DB index or offsets, so these constants must equal the S7ScanOpt
        /// defaults for the scan and the tests to meet at the same bytes.
        /// </summary>
        private const int Db = 200, DevOffset = 1000, MstOffset = 8000;

        public class RecordingScanner : ExampleScanner
        {
            public RecordingScanner(IServiceScopeFactory ssf, ILogger<S7PlcScanner<DevMsg, MstMsg>> logger,
                IOptionsMonitor<S7ScanOpt> scanOptsMonitor, S7PlcMgr plcMgr)
                : base(ssf, logger, scanOptsMonitor, plcMgr)
            {
            }

            public ConcurrentQueue<string> Errors { get; } = new();

            public override Task HandleErrAsync(LogLevel level, string message)
            {
                // The message is queued before the base logs it, so tests can read it without a
                // logger.
                Errors.Enqueue(message);
                return base.HandleErrAsync(level, message);
            }
        }

        private static ServiceProvider Provider(string ipAddr, bool enabled = true)
        {
            // The later AddSingleton of RecordingScanner wins when one ExampleScanner is resolved,
            // and the flusher built with an ExampleScanner gets that same instance.
            return new ServiceCollection().AddLogging()
                .AddS7PlcOptions(b => b
                    .AddPlcItem("Plc1", new S7PlcItem { IpAddr = ipAddr })
                    .AddScanOpts("Scan1", new S7ScanOpt { Enabled = enabled, ScanInterval = 10 }))
                .AddExampleScan()
                .AddSingleton<ExampleScanner, RecordingScanner>()
                .BuildServiceProvider();
        }

        private static async Task<bool> Eventually(Func<bool> condition)
        {
            // Waits at most 300 times 10 ms, about 3 seconds, and then one last check decides.
            for (var i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(10);
            }

            return condition();
        }

        private static void RaiseRequest(S7PlcStandIn plc, byte arg1, byte arg2)
        {
            // Writes the Req byte 1 and then the two arguments, which is DevMsg's layout at
            // DevOffset.
            new byte[] { 1, arg1, arg2 }.CopyTo(plc.DBs[Db], DevOffset);
        }

        private static byte[] Mst(S7PlcStandIn plc) => plc.DBs[Db][MstOffset..(MstOffset + 3)];

        private static async Task<(MstMsg, bool)> InvokeRequestMiddleware(ServiceProvider sp, byte arg1, byte arg2)
        {
            // The middleware runs outside any scan here, so the connection is made first for the
            // error path, which writes MstMsg itself.
            await sp.GetRequiredService<ExampleScanner>().PlcCtrl.EnsureConnectedAsync();
            var mst = new MstMsg();
            var ctx = new ScanContext(new DevMsg { Req = true, Arg1 = arg1, Arg2 = arg2 }, mst, DateTimeOffset.UtcNow);
            var nextCalled = false;
            await sp.GetRequiredService<MultiplyRequestMiddleware>()
                .InvokeAsync(ctx, _ => { nextCalled = true; return Task.CompletedTask; });
            return (mst, nextCalled);
        }

        [Fact]
        public async Task Scan_AnswersARaisedRequest_AndClearsTheAckAfterTheRequestDrops()
        {
            var plc = S7PlcStandIn.Start("127.0.0.31", Db);
            using var sp = Provider("127.0.0.31");
            using var cts = new CancellationTokenSource();
            RaiseRequest(plc, 3, 4);

            // The request was raised before the scan starts, and the call returns while scanning
            // goes on.
            await sp.GetRequiredService<ExampleScanner>().ExecuteAsync(cts.Token);

            Assert.True(await Eventually(() => Mst(plc)[0] == 1));
            // 3 x 4 = 12, so the bytes are Ack 1, Result 12, Err 0.
            Assert.Equal(new byte[] { 1, 12, 0 }, Mst(plc));
            // Zeroing Req drops the request, and the following scans clear Ack.
            plc.DBs[Db][DevOffset] = 0;
            Assert.True(await Eventually(() => Mst(plc)[0] == 0));
            cts.Cancel();
        }

        [Fact]
        public async Task FlushAsync_WritesMstAtTheScansDbAndOffset_AndThrowsWhenTheWriteFails()
        {
            var plc = S7PlcStandIn.Start("127.0.0.32", Db);
            using var sp = Provider("127.0.0.32");
            var flusher = sp.GetRequiredService<S7PlcFlusher<ExampleScanner, DevMsg, MstMsg>>();
            await sp.GetRequiredService<ExampleScanner>().PlcCtrl.EnsureConnectedAsync();

            await flusher.FlushAsync(new MstMsg { Ack = true, Result = 7, Err = 2 });
            Assert.Equal(new byte[] { 1, 7, 2 }, Mst(plc));

            // Removing the block makes the write fail with item not available, which FlushAsync
            // turns into a thrown Exception carrying that text.
            plc.DBs.TryRemove(Db, out _);
            var ex = await Assert.ThrowsAsync<Exception>(() => flusher.FlushAsync(new MstMsg()));
            Assert.Contains("item not available", ex.Message);
        }

        [Fact]
        public async Task RequestMiddleware_RefusedArgs_GetNoAck_AndTheChainGoesOn()
        {
            S7PlcStandIn.Start("127.0.0.33", Db);
            using var sp = Provider("127.0.0.33");

            // Arg1 of 0 is refused, so no Ack is set and next still runs.
            var (mst, nextCalled) = await InvokeRequestMiddleware(sp, 0, 4);

            Assert.False(mst.Ack);
            Assert.True(nextCalled);
        }

        [Fact]
        public async Task RequestMiddleware_HandlingError_SkipsNext_AndFlushesMstItself()
        {
            var plc = S7PlcStandIn.Start("127.0.0.34", Db);
            using var sp = Provider("127.0.0.34");

            // 20 x 20 = 400 is over 255, giving error 1. Next doesn't run, yet the PLC already
            // holds 1, 0, 1, written by the middleware.
            var (_, nextCalled) = await InvokeRequestMiddleware(sp, 20, 20);

            Assert.False(nextCalled);
            Assert.Equal(new byte[] { 1, 0, 1 }, Mst(plc));
        }

        [Fact]
        public async Task Scan_Disabled_ReadsNothing()
        {
            var plc = S7PlcStandIn.Start("127.0.0.35", Db);
            using var sp = Provider("127.0.0.35", enabled: false);
            using var cts = new CancellationTokenSource();
            RaiseRequest(plc, 3, 4);
            var scanner = sp.GetRequiredService<ExampleScanner>();

            await scanner.ExecuteAsync(cts.Token);
            // 200 ms is twenty scan intervals of 10 ms.
            await Task.Delay(200);

            // A disabled scan never read the DevMsg, so nothing is pending and no Ack reaches the
            // PLC.
            Assert.Null(scanner.PlcCtrl.Pending);
            Assert.Equal(0, Mst(plc)[0]);
            cts.Cancel();
        }

        [Fact]
        public async Task Scan_ReadError_ReachesHandleErrAsync_AndALaterScanConnectsAgain()
        {
            S7PlcStandIn.Start("127.0.0.36");
            using var sp = Provider("127.0.0.36");
            using var cts = new CancellationTokenSource();
            var scanner = (RecordingScanner)sp.GetRequiredService<ExampleScanner>();

            await scanner.ExecuteAsync(cts.Token);

            Assert.True(await Eventually(() => !scanner.Errors.IsEmpty));
            Assert.Contains("item not available", scanner.Errors.ToArray()[0]);
            // Only a new connection reaches the PLC put on the address now.
            var plc = S7PlcStandIn.Start("127.0.0.36", Db);
            RaiseRequest(plc, 3, 4);
            Assert.True(await Eventually(() => Mst(plc)[0] == 1));
            cts.Cancel();
        }
    }
}
