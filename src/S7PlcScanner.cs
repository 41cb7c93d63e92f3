/*
 * Runs a polling loop for one named scan, started from a new thread named after the PLC. Each pass
 * reads the scan options again and, when disabled, just waits two seconds. Otherwise it makes sure
 * the controller is connected, reads the device message from the PLC, and takes the master message
 * from the controller's Pending cache, reading it from the PLC only when the cache is empty. Both
 * messages go to the subclass inside a new DI scope. An exception in a pass is reported through
 * HandleErrAsync and followed by a disconnect, so the next pass connects again. The controller is
 * resolved by PLC name on first use and then kept.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace FenbeRen.Sharp7.Options
{

    /// <typeparam name="TDevMsg"></typeparam>
    /// <typeparam name="TMstMsg"></typeparam>
    public abstract class S7PlcScanner<TDevMsg, TMstMsg>
    {
        public abstract string PlcName { get; }
        public abstract string ScanName { get; }

        private readonly IServiceScopeFactory _ssf;
        private readonly S7PlcMgr _plcMgr;
        protected readonly ILogger<S7PlcScanner<TDevMsg, TMstMsg>> _logger;
        protected readonly IOptionsMonitor<S7ScanOpt> _scanOptsMonitor;

        /// <summary>
        /// This stays null until PlcCtrl is first read, and after that it always holds the same
        /// controller.
        /// </summary>
        private S7PlcCtrl? _plcCtrl;

        public S7PlcScanner(
            //DI
            IServiceScopeFactory ssf,
            ILogger<S7PlcScanner<TDevMsg, TMstMsg>> logger,
            IOptionsMonitor<S7ScanOpt> scanOptsMonitor,
            S7PlcMgr plcMgr
            )
        {
            this._ssf = ssf;
            this._plcMgr = plcMgr;
            this._logger = logger;
            this._scanOptsMonitor = scanOptsMonitor;
        }

        public virtual S7ScanOpt ScanOpt => _scanOptsMonitor.Get(ScanName);

        public S7PlcCtrl PlcCtrl
        {
            get
            {
                if (this._plcCtrl is null)
                {
                    _plcCtrl = _plcMgr.GetPlcCtrl(PlcName);
                }

                return this._plcCtrl;
            }
        }

        /// <summary>
        /// Starts RunAsync from a new named thread without awaiting it, and returns an already
        /// completed task, so the caller does not wait for the loop.
        /// </summary>
        public Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var thread = new Thread((ThreadStart)delegate { RunAsync(stoppingToken); });
            thread.Name = PlcName;
            thread.Start();
            return Task.CompletedTask;
        }

        protected virtual async Task RunAsync(CancellationToken ct)
        {
            // Cancellation ends the loop either here or through the cancellable delays, which
            // throw once the token is cancelled.
            while (!ct.IsCancellationRequested)
            {
                // The options are read once per pass, so the interval and the block settings used
                // in a pass stay consistent within it.
                var scanOpt = ScanOpt;
                if (scanOpt.Enabled == false)
                {
                    await Task.Delay(2000, ct);
                    continue;
                }

                try
                {
                    //Ensure connected.
                    await PlcCtrl.EnsureConnectedAsync();

                    var devmsg = await GetDevMsgAsync(scanOpt);
                    var mstmsg = await GetMstMsgAsync(scanOpt);

                    // The timestamp is taken after both messages have been read.
                    var scannedAt = DateTimeOffset.UtcNow;

                    //使用同一个DI Scope!
                    using (var scope = _ssf.CreateScope())
                    {
                        // The scope is disposed at the end of each pass, so scoped services live
                        // for exactly one pass.
                        var sp = scope.ServiceProvider;
                        await HandleMsgAsync(sp, devmsg, mstmsg, scannedAt);
                    }
                }
                catch (Exception ex)
                {
                    // Message and stack trace are joined into one text for the subclass error
                    // hook.
                    var message = ex.Message + "\r\n" + ex.StackTrace;
                    try
                    {
                        // A failure in the error hook is only logged, so the disconnect below
                        // still runs.
                        await HandleErrAsync(LogLevel.Error, message);
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError("PLC={PlcName}处理报错消息出错：{ex}", PlcName, ex2.Message);
                    }

                    try
                    {
                        // This starts the disconnect without awaiting it; DisconnectAsync clears
                        // Client, so the next EnsureConnectedAsync creates a new client, while
                        // Pending keeps the cached master message.
                        PlcCtrl?.DisconnectAsync();
                    }
                    catch (Exception ex3)
                    {
                        _logger.LogError("和PLC[{PlcName}]断开连接失败: {eMsg}", PlcName, ex3.Message);
                    }
                }

                // This wait runs after both successful and failed passes.
                await Task.Delay(scanOpt.ScanInterval, ct);
            }
        }


        public virtual async Task<TDevMsg> GetDevMsgAsync(S7ScanOpt scanOpt)
        {
            var result = await PlcCtrl.ReadDBAsync<TDevMsg>(scanOpt.DevMsg_DB_INDEX,
                scanOpt.DevMsg_DB_OFFSET);

            if (result.IsError)
            {
                throw new Exception(result.ErrorValue.ToString());
            }

            return result.ResultValue;
        }

        public virtual async Task<TMstMsg> GetMstMsgAsync(S7ScanOpt scanOpt)
        {
            // The cached master message is reused across passes, so changes made by handlers carry
            // over to the next pass without rereading the PLC.
            var mstmsgObj = PlcCtrl.Pending;
            if (mstmsgObj is null)
            {
                _logger.LogWarning("[!] PLC=[" + PlcName + "] MST信号为空，将从PLC重新读取...");

                var result = await PlcCtrl.ReadDBAsync<TMstMsg>(scanOpt.MstMsg_DB_INDEX,
                    scanOpt.MstMsg_DB_OFFSET);

                if (result.IsError)
                {
                    throw new Exception(result.ErrorValue.ToString());
                }

                mstmsgObj = result.ResultValue;
                PlcCtrl.Pending = mstmsgObj;


                _logger.LogWarning("[-] PLC=[" + PlcName + "] MST信号已从PLC恢复");
            }

            return (TMstMsg)mstmsgObj;
        }

        /// <summary>
        /// Receives a log level and the joined message and stack trace of a failed pass.
        /// </summary>
        public abstract Task HandleErrAsync(LogLevel level, string message);
        protected abstract Task HandleMsgAsync(IServiceProvider sp, TDevMsg devMsg, TMstMsg mstMsg,
            DateTimeOffset scannedAt);
    }
}
