/*
 * Wraps one S7 client connection for a named PLC. The connection settings come from the S7PlcItem
 * options of that name. Connecting and disconnecting are started on new threads, and the returned
 * task completes from inside that thread. Reads and writes of data blocks and the marker area use
 * the Client property directly, so EnsureConnectedAsync must come first, and a nonzero client code
 * is returned as an error result rather than thrown. The typed variants size and convert structs
 * by marshalling. Pending is a shared slot in which the scanner keeps the current master message.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CalbeTia.Protocols;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.FSharp.Core;


namespace FenbeRen.Sharp7.Options
{
    /// <summary>
    /// 描述一个S7 PLC的通讯对象
    /// </summary>
    public class S7PlcCtrl : IDisposable
    {
        /// <summary>
        /// 不要在基类(包括子类)的任何地方去直接使用该成员； 如需访问或操作S7Client,请统一使用CreateClientAndConnectAsync方法
        /// </summary>
        protected S7Client Client { get; set; }

        /// <summary>
        /// The scanner stores the master message here after reading it from the PLC, and reuses it
        /// on later scans; null makes the scanner read it from the PLC again.
        /// </summary>
        public object Pending { get; set; }

        /// <summary>
        /// Always await EnsureConnectedAsync() before every read/write 
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public S7PlcCtrl(
            string plcName,
            IOptionsMonitor<S7PlcItem> optionsMonitor,
            ILogger<S7PlcCtrl> logger
        )
        {
            //1. Assertion
            if (string.IsNullOrEmpty(plcName))
            {
                // The check runs before any field is assigned, so an empty name never produces a
                // controller.
                throw new ArgumentException($"'{nameof(plcName)}' cannot be null or empty", nameof(plcName));
            }

            //2.Values deps
            this._plcName = plcName;
            this._optionsMonitor = optionsMonitor;
            this._logger = logger;
        }


        private readonly string _plcName;
        public virtual string PlcName => _plcName;

        /// <summary>
        /// 返回该PLC在配置文件中的信息
        /// </summary>
        public virtual S7PlcItem PlcItem => _optionsMonitor.Get(_plcName);

        private readonly IOptionsMonitor<S7PlcItem> _optionsMonitor;
        private readonly ILogger<S7PlcCtrl> _logger;

        /// <summary>
        /// Disconnects only when a client exists and reports connected. A failure is logged as a
        /// warning and not rethrown, and Client keeps its reference.
        /// </summary>
        public virtual void Dispose()
        {
            if (Client is not null && Client.Connected)
            {
                try
                {
                    _logger.LogInformation("西门子PLC=" + _plcName + " 正在断开连接...");
                    Client.Disconnect();
                    _logger.LogInformation("西门子PLC=" + _plcName + " 断开连接完成!");
                }
                catch (Exception exception)
                {
                    _logger.LogWarning("西门子PLC" + _plcName + "释放异常:" + exception.Message);
                }
            }
        }

        /// <summary>
        /// With no client this completes at once. Otherwise Disconnect runs on a new thread, and
        /// Client is set to null whether it succeeds or throws, so the next EnsureConnectedAsync
        /// builds a fresh client. The task faults with the exception in the failing case.
        /// </summary>
        public virtual Task DisconnectAsync()
        {
            if (Client is null)
            {
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource<object?>();

            var thread = new Thread((ThreadStart)delegate
            {
                try
                {
                    Client.Disconnect();
                    Client = null;
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("尝试与PLC=" + PlcName + "断开连接失败：" + ex.Message + "\r\n" + ex.StackTrace);
                    Client = null;
                    tcs.SetException(ex);
                }
            });
            thread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// 确保已连接到PLC
        /// </summary>
        /// <param name="initS7Client">用于初始化S7Client的回调函数，可为null</param>
        /// <param name="force">true则强制重新创建S7Client并连接</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public virtual async Task EnsureConnectedAsync(Func<S7Client, Task>? initS7Client = null, bool force = false)
        {
            //当前连接已建立，不管怎样，统统返回吧
            if (!force && Client is not null && Client.Connected) return;

            //否则重新重试连接
            var clientResult = await CreateClientAndConnectAsync(initS7Client);
            // A failed connect becomes a plain exception with the error text, which the scanner
            // loop catches.
            if (clientResult.IsError)
            {
                throw new Exception(clientResult.ErrorValue.ToString());
            }

            // Client is replaced only on success, and the replaced one is disconnected; on failure
            // the previous client stays assigned.
            Client?.Disconnect();
            Client = clientResult.ResultValue;
        }

        /// <summary>
        /// 可重写该方法用于初始化S7Client
        /// </summary>
        /// <param name="client"></param>
        protected virtual Task InitializeS7Client(S7Client client)
        {
            // The default does nothing. It runs before the per-call initS7Client callback, so the
            // callback can override what this sets.
            return Task.CompletedTask;
        }


        /// <summary>
        /// Builds a new client on a new thread and runs both init hooks before connecting. The
        /// result carries the connected client but does not assign it; EnsureConnectedAsync does
        /// that. An exception from a hook or from the connect faults the returned task instead of
        /// producing an error result.
        /// </summary>
        protected virtual Task<FSharpResult<S7Client, ApiError>> CreateClientAndConnectAsync(
            Func<S7Client, Task>? initS7Client = null)
        {
            var tcs = new TaskCompletionSource<FSharpResult<S7Client, ApiError>>();

            var thread = new Thread((ThreadStart)async delegate
            {
                var client = new S7Client();
                try
                {
                    await InitializeS7Client(client);
                    if (initS7Client is not null)
                    {
                        await initS7Client(client);
                    }

                    // The options are read at connect time, so a change to this PLC's named
                    // options takes effect on the next reconnect.
                    var plcItem = _optionsMonitor.Get(_plcName);

                    //This function must be called first to connect to the PLC.
                    var connectionResult = client.ConnectTo(plcItem.IpAddr, plcItem.Rack, plcItem.Slot);
                    // Zero from ConnectTo means success; any other code is passed with the PLC
                    // name to the error helper.
                    if (connectionResult == 0)
                    {
                        tcs.SetResult(FSharpResult<S7Client, ApiError>.NewOk(client));
                        return;
                    }

                    tcs.SetResult(
                        FSharpResult<S7Client, ApiError>.NewError(
                            S7ErrorCodeHelper.GenerateApiError(PlcName, connectionResult)));
                    return;
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            thread.Start();

            return tcs.Task;
        }

        #region DB region

        /// <summary>
        /// 从PLC读取DB块
        /// </summary>
        /// <param name="DB"></param>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public Task<FSharpResult<byte[], ApiError>> ReadDBAsync(int DB, int start, int size)
        {
            // The buffer is sized to size bytes. The read runs synchronously on the caller's
            // thread and is wrapped in an already completed task.
            var buf = new byte[size];
            var result = Client.DBRead(DB, start, size, buf);

            return Task.FromResult(result == 0
                ? FSharpResult<byte[], ApiError>.NewOk(buf)
                : FSharpResult<byte[], ApiError>.NewError(S7ErrorCodeHelper.GenerateApiError(PlcName, result)));
        }

        /// <summary>
        /// 将数据写入PLC的DB块
        /// </summary>
        /// <param name="DB"></param>
        /// <param name="start"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public Task<FSharpResult<ValueTuple, ApiError>> WriteDBAsync(int DB, int start, byte[] buffer)
        {
            // The byte count written is taken from the buffer length.
            var result = Client.DBWrite(DB, start, buffer.Length, buffer);
            return Task.FromResult(result == 0
                ? FSharpResult<ValueTuple, ApiError>.NewOk(default(ValueTuple))
                : FSharpResult<ValueTuple, ApiError>.NewError(S7ErrorCodeHelper.GenerateApiError(PlcName, result)));
        }

        /// <summary>
        /// The byte count comes from the marshalled size of TMsg, so a struct whose marshalled size
        /// is 16 reads 16 bytes starting at dbOffset. An error from the raw read is passed through
        /// unchanged.
        /// </summary>
        public async Task<FSharpResult<TMsg, ApiError>> ReadDBAsync<TMsg>(int dbIndex, int dbOffset)
        {
            var result = await ReadDBAsync(dbIndex, dbOffset, Marshal.SizeOf<TMsg>());
            if (result.IsError)
            {
                return FSharpResult<TMsg, ApiError>.NewError(result.ErrorValue);
            }

            return FSharpResult<TMsg, ApiError>.NewOk(MarshalHelper.BytesToStruct<TMsg>(result.ResultValue));
        }

        public async Task<FSharpResult<ValueTuple, ApiError>> WriteDBAsync<TMsg>(int dbIndex, int dbOffset, TMsg msg)
        {
            // The struct is turned into bytes first, and their count decides how many bytes are
            // written at dbOffset.
            var bytesToWrite = MarshalHelper.StructToBytes(msg);
            return await WriteDBAsync(dbIndex, dbOffset, bytesToWrite);
        }

        #endregion

        public Task<FSharpResult<byte[], ApiError>> ReadMBAsync(int start, int size)
        {
            var buffer = new byte[size];
            // Reads the marker area with the same rule as the block read: a zero code returns the
            // buffer, and anything else returns an error.
            var result = Client.MBRead(start, size, buffer);
            return Task.FromResult(result == 0
                ? FSharpResult<byte[], ApiError>.NewOk(buffer)
                : FSharpResult<byte[], ApiError>.NewError(S7ErrorCodeHelper.GenerateApiError(PlcName, result)));
        }

        public Task<FSharpResult<ValueTuple, ApiError>> WriteMBAsync(int start, byte[] buffer)
        {
            var result = Client.MBWrite(start, buffer.Length, buffer);
            return Task.FromResult(result == 0
                ? FSharpResult<ValueTuple, ApiError>.NewOk(default)
                : FSharpResult<ValueTuple, ApiError>.NewError(S7ErrorCodeHelper.GenerateApiError(PlcName, result)));
        }

        public async Task<FSharpResult<TMsg, ApiError>> ReadMBAsync<TMsg>(int start)
        {
            // The read size is the marshalled size of TMsg, just like the typed block read.
            var result = await ReadMBAsync(start, Marshal.SizeOf<TMsg>());
            if (result.IsError)
            {
                return FSharpResult<TMsg, ApiError>.NewError(result.ErrorValue);
            }

            return FSharpResult<TMsg, ApiError>.NewOk(MarshalHelper.BytesToStruct<TMsg>(result.ResultValue));
        }

        public async Task<FSharpResult<ValueTuple, ApiError>> WriteMBAsync<TMsg>(int start, TMsg msg)
        {
            var bytesToWrite = MarshalHelper.StructToBytes(msg);
            return await WriteMBAsync(start, bytesToWrite);
        }
    }
}
