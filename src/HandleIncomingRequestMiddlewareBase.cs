/*
 * Runs one step of a request and acknowledge handshake with the PLC on each scan, as a work
 * middleware. It takes the request part of the device message and the reply part of the master
 * message from the scan context. When a request is raised and not yet acknowledged, it parses the
 * arguments, runs the handler and passes the outcome to the ok or error hook. When the request is
 * cleared but the acknowledgement is still raised, it calls the reset hook. It then either calls
 * the next middleware or, if an error result asks to stop, writes the master message to the PLC
 * through the flusher.
 */
using System.Threading.Tasks;
using Itminus.Middlewares;
using Microsoft.Extensions.Logging;
using Microsoft.FSharp.Core;

namespace FenbeRen.Sharp7.Options
{
    /// <summary>
    /// 在扫描的过程中， 处理来自PLC的请求; 与特定的FlushAfterHandle中间件一起使用时
    /// 提示：另外还需要再注册同样在DI的容器中去注册另一个FlushAfterHandle中间件（一般别忘了将它注册到比该Handle中间件晚的工作链上)
    /// 
    /// </summary>
    /// <typeparam name="TDevMsg">Dev信号的类型</typeparam>
    /// <typeparam name="TMstMsg">Mst信号的类型</typeparam>
    /// <typeparam name="TScanContext">扫描上下文，通常形式为：ScanContext&lt;TDevMsg,TMstMsg&gt;</typeparam>
    /// <typeparam name="TPlcScanner">PlcScanner,通常形式为：Demo101PlcScanner：PlcScanner&lt;TDevMsg,TMstMsg&gt;</typeparam>
    /// <typeparam name="TIncoming">可嵌套在Dev信号中的请求信号的类型，包含请求信号和参数输入</typeparam>
    /// <typeparam name="TPending">可嵌套在Mst信号中的应答信号的类型，包含应答信号和所有本次请求计算的结果(通常应答信号放在第一个属性上，并且类型为bool)</typeparam>
    /// <typeparam name="TArgs">参数输入的类型</typeparam>
    // ReSharper disable InconsistentNaming
    public abstract class HandleIncomingRequestMiddlewareBase<TDevMsg, TMstMsg, TScanContext, TPlcScanner, TIncoming, TPending, TArgs, TOk, TErr> : IWorkMiddleware<TScanContext>
        where TScanContext : IScanContext<TDevMsg, TMstMsg>
        where TPlcScanner : S7PlcScanner<TDevMsg, TMstMsg>
    {
        protected readonly ILogger<HandleIncomingRequestMiddlewareBase<TDevMsg, TMstMsg, TScanContext, TPlcScanner, TIncoming, TPending, TArgs, TOk, TErr>>
            _logger;
        /// <summary>
        /// In this class the flusher is used only when the chain is cut short, so that the master
        /// message still reaches the PLC without the later middlewares.
        /// </summary>
        protected readonly S7PlcFlusher<TPlcScanner, TDevMsg, TMstMsg> _flusher;



        public abstract string PlcName { get; }
        public abstract string ProcName { get; }
        public abstract TIncoming RefIncoming(TScanContext ctx);
        public abstract TPending RefPending(TScanContext ctx);
        public abstract bool HasReq(TIncoming i);
        public abstract bool HasAck(TPending p);
        protected abstract FSharpResult<TArgs, string> TryParseArgs(TIncoming incoming);
        protected abstract Task<FSharpResult<TOk, TErr>> HandleArgsAsync(TArgs args);
        protected abstract Task HandleOkAsync(TPending pending, TOk descriptions);
        protected abstract Task HandleErrAsync(TPending pending, TErr err);
        protected abstract Task ResetAckAsync(TPending pending);
        public abstract Task RecordLogAsync(LogLevel level, string logTemplate, params object[] args);


        public HandleIncomingRequestMiddlewareBase(
            // General deps
            S7PlcFlusher<TPlcScanner, TDevMsg, TMstMsg> flusher,
            ILogger<HandleIncomingRequestMiddlewareBase<TDevMsg, TMstMsg, TScanContext, TPlcScanner, TIncoming, TPending, TArgs, TOk, TErr>> logger
        )
        {
            _logger = logger;

            _flusher = flusher;
        }

        /// <summary>
        /// The default of true means that an error result from HandleArgsAsync skips the rest of
        /// the chain for this scan and flushes the master message directly. Override it to return
        /// false to keep the chain running after an error.
        /// </summary>
        protected virtual bool ShouldSkipIfArgsHandlingIsNg() => true;

        /// <summary>
        /// Acts only for request raised and acknowledgement clear. For example, req=true with
        /// ack=false handles the request, while req=true with ack=true does nothing, so a request
        /// that is already acknowledged is not handled again.
        /// </summary>
        public virtual bool ShouldTakeAction(TIncoming incoming, TPending pending, TScanContext ctx)
        {
            var reqRaised = HasReq(incoming);
            var ackRaised = HasAck(pending);
            return reqRaised == true && ackRaised == false;
        }

        /// <summary>
        /// Resets only for request cleared and acknowledgement still raised. For example, req=false
        /// with ack=true resets, and req=false with ack=false does nothing. With the same flag
        /// values this and ShouldTakeAction can never both be true, because one needs the request
        /// raised and the other needs it cleared.
        /// </summary>
        public virtual bool ShouldResetAction(TIncoming incoming, TPending pending, TScanContext ctx)
        {
            var reqRaised = HasReq(incoming);
            var ackRaised = HasAck(pending);
            return reqRaised == false && ackRaised == true;
        }

        public virtual async Task InvokeAsync(TScanContext context, WorkDelegate<TScanContext> next)
        {
            var incoming = RefIncoming(context);
            var pending = RefPending(context);

            // This is set only on the error path, from ShouldSkipIfArgsHandlingIsNg. A parse
            // failure, a success or a thrown exception all leave it false.
            var skipNext = false;
            try
            {
                if (ShouldTakeAction(incoming, pending, context))
                {
                    await RecordLogAsync(LogLevel.Information, "{0}:收到PLC请求", ProcName);
                    var argsResult = TryParseArgs(incoming);
                    if (argsResult.IsOk)
                    {
                        var args = argsResult.ResultValue;
                        var result = await HandleArgsAsync(args);

                        if (result.IsError)
                        {
                            await HandleErrAsync(pending, result.ErrorValue);
                            skipNext = ShouldSkipIfArgsHandlingIsNg();
                        }
                        else
                        {
                            await HandleOkAsync(pending, result.ResultValue);
                        }
                    }
                    else
                    {
                        // On a parse failure only a warning is logged, and neither HandleOkAsync
                        // nor HandleErrAsync is called, so nothing is written into pending here.
                        var argsParseError = argsResult.ErrorValue;
                        await RecordLogAsync(LogLevel.Warning, "{0}:PLC传递参数有误：{1}", ProcName,
                            argsParseError);
                    }
                }

                // The reset check runs after the action check, against the same incoming and
                // pending objects taken at the start of the pass.
                if (ShouldResetAction(incoming, pending, context))
                {
                    await ResetAckAsync(pending);
                }
            }
            finally
            {
                // Because this is in finally, the next middleware or the flush still runs when a
                // hook throws; the exception then propagates after it.
                if (skipNext == false)
                {
                    await next(context);
                }
                else
                {
                    await _flusher.FlushAsync(context.MstMsg);
                }
            }
        }
    }
}
