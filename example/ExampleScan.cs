/*
 * Defines the three-byte messages that pass between a PLC and this program, and plugs a multiply
 * procedure into the S7 scan. On each scan, HandleMsgAsync receives the DevMsg the scanner read
 * and the pending MstMsg, and puts both into one ScanContext. That context runs through
 * MultiplyRequestMiddleware and then FlushMiddleware, which writes the MstMsg back through the
 * flusher. The middlewares change the shared MstMsg in place, so the flush writes whatever answer
 * they set. AddExampleScan registers the scanner and the flusher as singletons and the middlewares
 * as scoped.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Itminus.Middlewares;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.FSharp.Core;

namespace FenbeRen.Sharp7.Options.Example
{
    /// <summary>
    /// What the PLC says: a request flag and its two arguments.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DevMsg
    {
        /// <summary>
        /// U1 makes the bool one byte instead of the marshaller's default four-byte BOOL, so with
        /// Pack = 1 the message is three bytes: Req, Arg1, Arg2. A request for 3 x 4 becomes the
        /// bytes 1, 3, 4.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool Req;
        public byte Arg1;
        public byte Arg2;
    }

    /// <summary>
    /// What the master answers: the acknowledge flag, then the result or the error.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MstMsg
    {
        /// <summary>
        /// Laid out like DevMsg, as Ack, Result, Err, one byte each; Ack true with Result 12 and
        /// Err 3 becomes 1, 12, 3.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool Ack;
        public byte Result;
        public byte Err;
    }

    public record ScanContext(DevMsg DevMsg, MstMsg MstMsg, DateTimeOffset CreatedAt) : IScanContext<DevMsg, MstMsg>;

    public class ExampleScanner : S7PlcScanner<DevMsg, MstMsg>
    {
        public ExampleScanner(IServiceScopeFactory ssf, ILogger<S7PlcScanner<DevMsg, MstMsg>> logger,
            IOptionsMonitor<S7ScanOpt> scanOptsMonitor, S7PlcMgr plcMgr)
            : base(ssf, logger, scanOptsMonitor, plcMgr)
        {
        }

        /// <summary>
        /// Both names must match those the PLC and the scan options are registered under; the tests
        /// register Plc1 and Scan1.
        /// </summary>
        public override string PlcName => "Plc1";
        public override string ScanName => "Scan1";

        public override Task HandleErrAsync(LogLevel level, string message)
        {
            _logger.Log(level, "PLC={PlcName} scan failed: {Message}", PlcName, message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the chain: the request middleware, then the flush middleware.
        /// </summary>
        protected override Task HandleMsgAsync(IServiceProvider sp, DevMsg devMsg, MstMsg mstMsg, DateTimeOffset scannedAt)
        {
            // The context holds the scanner's own MstMsg object, so the answer the middlewares set
            // is the one the flush writes.
            var ctx = new ScanContext(devMsg, mstMsg, scannedAt);
            var flush = sp.GetRequiredService<FlushMiddleware>();
            // The multiply middleware's next is the flush, and the flush's next ends the chain.
            // Where the multiply middleware doesn't call next, as on a handling error in the
            // tests, the flush middleware doesn't run.
            return sp.GetRequiredService<MultiplyRequestMiddleware>()
                .InvokeAsync(ctx, c => flush.InvokeAsync(c, _ => Task.CompletedTask));
        }
    }

    public class ExampleFlusher : S7PlcFlusher<ExampleScanner, DevMsg, MstMsg>
    {
        public ExampleFlusher(IOptionsMonitor<S7ScanOpt> scanOptsMonitor, ExampleScanner scanner)
            : base(scanOptsMonitor, scanner)
        {
        }

        /// <summary>
        /// Taken from the scanner, so the flush writes to the same PLC the scan reads from.
        /// </summary>
        protected override string PlcName => _scanner.PlcName;
    }

    public class FlushMiddleware : IWorkMiddleware<ScanContext>
    {
        private readonly S7PlcFlusher<ExampleScanner, DevMsg, MstMsg> _flusher;

        public FlushMiddleware(S7PlcFlusher<ExampleScanner, DevMsg, MstMsg> flusher)
        {
            _flusher = flusher;
        }

        public async Task InvokeAsync(ScanContext context, WorkDelegate<ScanContext> next)
        {
            // The write comes before next, and a failed write throws, as the flush test shows, so
            // next is then not reached.
            await _flusher.FlushAsync(context.MstMsg);
            await next(context);
        }
    }

    /// <summary>
    /// Multiplies the two arguments: a zero argument is refused, and a product over 255 fails
    /// with error 1.
    /// </summary>
    public class MultiplyRequestMiddleware : HandleIncomingRequestMiddlewareBase<DevMsg, MstMsg, ScanContext,
        ExampleScanner, DevMsg, MstMsg, (byte, byte), byte, byte>
    {
        public MultiplyRequestMiddleware(S7PlcFlusher<ExampleScanner, DevMsg, MstMsg> flusher,
            ILogger<HandleIncomingRequestMiddlewareBase<DevMsg, MstMsg, ScanContext, ExampleScanner, DevMsg, MstMsg, (byte, byte), byte, byte>> logger)
            : base(flusher, logger)
        {
        }

        public override string PlcName => "Plc1";
        public override string ProcName => "Multiply";
        public override DevMsg RefIncoming(ScanContext ctx) => ctx.DevMsg;
        public override MstMsg RefPending(ScanContext ctx) => ctx.MstMsg;
        public override bool HasReq(DevMsg i) => i.Req;
        public override bool HasAck(MstMsg p) => p.Ack;

        protected override FSharpResult<(byte, byte), string> TryParseArgs(DevMsg incoming)
        {
            // Only zero is refused, so 0 x 4 gives an error; the tests show that such a request
            // gets no acknowledge while the chain goes on.
            return incoming.Arg1 == 0 || incoming.Arg2 == 0
                ? FSharpResult<(byte, byte), string>.NewError("arguments must not be 0")
                : FSharpResult<(byte, byte), string>.NewOk((incoming.Arg1, incoming.Arg2));
        }

        protected override Task<FSharpResult<byte, byte>> HandleArgsAsync((byte, byte) args)
        {
            // The product is an int, so it can't wrap before the check: 15 x 17 = 255 passes,
            // while 20 x 20 = 400 gives error 1.
            var product = args.Item1 * args.Item2;
            return Task.FromResult(product > byte.MaxValue
                ? FSharpResult<byte, byte>.NewError(1)
                : FSharpResult<byte, byte>.NewOk((byte)product));
        }

        protected override Task HandleOkAsync(MstMsg pending, byte result)
        {
            pending.Ack = true;
            pending.Result = result;
            // Err is cleared so an earlier error doesn't stay beside a new result; 3 x 4 leaves
            // the bytes 1, 12, 0.
            pending.Err = 0;
            return Task.CompletedTask;
        }

        protected override Task HandleErrAsync(MstMsg pending, byte err)
        {
            pending.Ack = true;
            // Result is zeroed so a failed request carries no old result; 400 leaves the bytes 1,
            // 0, 1.
            pending.Result = 0;
            pending.Err = err;
            return Task.CompletedTask;
        }

        protected override Task ResetAckAsync(MstMsg pending)
        {
            // Only Ack is cleared, and Result and Err keep their last values. The scan test sees
            // Ack go back to 0 once the PLC drops its request.
            pending.Ack = false;
            return Task.CompletedTask;
        }

        public override Task RecordLogAsync(LogLevel level, string logTemplate, params object[] args)
        {
            _logger.Log(level, logTemplate, args);
            return Task.CompletedTask;
        }
    }

    public static class ExampleServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the scanner, its flusher and the middlewares of its chain.
        /// </summary>
        public static IServiceCollection AddExampleScan(this IServiceCollection services)
        {
            services.AddSingleton<ExampleScanner>();
            // The flusher is registered under its base type, which both middlewares ask for, and
            // it receives the scanner singleton in its constructor.
            services.AddSingleton<S7PlcFlusher<ExampleScanner, DevMsg, MstMsg>, ExampleFlusher>();
            // Scoped, and HandleMsgAsync resolves them from the provider it is handed.
            services.AddScoped<MultiplyRequestMiddleware>();
            services.AddScoped<FlushMiddleware>();
            return services;
        }
    }
}
