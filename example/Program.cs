using System;
using System.Threading;
using System.Threading.Tasks;
using CalbeTia.Protocols;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FenbeRen.Sharp7.Options.Example
{
    /// <summary>
    /// Runs the scan against the PLC stand-in and plays the PLC's side: raises a request with the
    /// two arguments, prints the answer, drops the request and prints the acknowledge cleared.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 2 || !byte.TryParse(args[0], out var arg1) || !byte.TryParse(args[1], out var arg2))
            {
                Console.WriteLine("usage: dotnet run --project example -- ARG1 ARG2   (each 0..255)");
                return 2;
            }

            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();
            var services = new ServiceCollection();
            services.AddLogging(b => b.AddSimpleConsole());
            services.AddS7PlcOptions(config.GetSection("S7Plcs"), config.GetSection("S7Scans"));
            services.AddExampleScan();
            await using var sp = services.BuildServiceProvider();

            var scanner = sp.GetRequiredService<ExampleScanner>();
            var scanOpt = scanner.ScanOpt;
            var plc = S7PlcStandIn.Start(scanner.PlcCtrl.PlcItem.IpAddr, scanOpt.DevMsg_DB_INDEX, scanOpt.MstMsg_DB_INDEX);

            void WriteDev(DevMsg dev) =>
                MarshalHelper.StructToBytes(dev).CopyTo(plc.DBs[scanOpt.DevMsg_DB_INDEX], scanOpt.DevMsg_DB_OFFSET);

            string ReadMst()
            {
                var mst = MarshalHelper.BytesToStruct<MstMsg>(plc.DBs[scanOpt.MstMsg_DB_INDEX][scanOpt.MstMsg_DB_OFFSET..]);
                // Err is checked before Result because an error answer carries Result 0.
                return !mst.Ack ? "no acknowledge"
                    : mst.Err != 0 ? $"acknowledge, error {mst.Err}"
                    : $"acknowledge, result {mst.Result}";
            }

            using var cts = new CancellationTokenSource();
            // The call returns while the scan keeps running, and the reads below depend on that.
            await scanner.ExecuteAsync(cts.Token);

            WriteDev(new DevMsg { Req = true, Arg1 = arg1, Arg2 = arg2 });
            // Task.Delay takes milliseconds, so ScanInterval counts as milliseconds here.
            await Task.Delay(scanOpt.ScanInterval * 5);
            Console.WriteLine($"request {arg1} x {arg2}: {ReadMst()}");

            // An all-zero DevMsg has Req false, so the request counts as dropped.
            WriteDev(new DevMsg());
            await Task.Delay(scanOpt.ScanInterval * 5);
            Console.WriteLine($"request dropped: {ReadMst()}");

            cts.Cancel();
            await Task.Delay(scanOpt.ScanInterval * 2);
            return 0;
        }
    }
}
