/*
 * Writes a master message back to the PLC at the block index and offset set for the scanner's scan
 * name, through the scanner's PLC controller. A failed write is raised as an exception that
 * carries this flusher's own PlcName and the error. The obsolete derived class only forwards its
 * constructor arguments.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace FenbeRen.Sharp7.Options
{
    public abstract class S7PlcFlusher<TPlcScanner, TDevMsg, TMstMsg>
        where TPlcScanner : S7PlcScanner<TDevMsg, TMstMsg>
    {
        protected abstract string PlcName { get; }

        public S7PlcFlusher(
            IOptionsMonitor<S7ScanOpt> scanOptsMonitor,
            TPlcScanner scanner)
        {
            _scanOptsMonitor = scanOptsMonitor;
            _scanner = scanner;
        }

        public virtual async Task FlushAsync(TMstMsg mstmsg)
        {
            var scanName = _scanner.ScanName;
            // The scan options are looked up on each flush, so changes to the block index or
            // offset apply to the next write.
            var scanOpt = _scanOptsMonitor.Get(scanName);

            var result = await _scanner.PlcCtrl.WriteDBAsync(scanOpt.MstMsg_DB_INDEX, scanOpt.MstMsg_DB_OFFSET, mstmsg);

            if (result.IsError)
            {
                // The exception text uses the flusher's own PlcName, which is separate from the
                // scanner's.
                throw new Exception(string.Format("向【{0}】写数据错误：{1}", PlcName, result.ErrorValue));
            }
        }

        protected readonly IOptionsMonitor<S7ScanOpt> _scanOptsMonitor;
        protected readonly TPlcScanner _scanner;
    }

    [Obsolete("Use S7PlcFlusher Instead")]
    public abstract class PlcCtrlFlusherBase<TPlcScanner, TDevMsg, TMstMsg> :
       S7PlcFlusher<TPlcScanner, TDevMsg, TMstMsg>
        where TPlcScanner : S7PlcScanner<TDevMsg, TMstMsg>
    {
        protected PlcCtrlFlusherBase(
            IOptionsMonitor<S7ScanOpt> scanOptsMonitor,
            TPlcScanner scanner
            ) : base(scanOptsMonitor, scanner)
        {

        }
    }
}
