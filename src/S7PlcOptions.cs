/*
 * Holds connection settings per PLC and scan settings per scan name, along with a builder that
 * gathers named entries of each before registration. Adding the same name twice throws instead of
 * replacing the earlier entry. The build methods return the builder's own dictionaries, not
 * copies, so later adds would show up in them too.
 */
using System;
using System.Collections.Concurrent;

namespace FenbeRen.Sharp7.Options
{
    public class S7PlcItem
    {
        public string IpAddr { get; set; } = "127.0.0.1";
        public short Rack { get; set; }
        public short Slot { get; set; } = 1;
    }


    public class S7ScanOpt
    {
        /// <summary>
        /// When this is false the scanner skips reading and waits 2000 milliseconds before checking
        /// again.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// This is the delay in milliseconds after each pass, successful or failed.
        /// </summary>
        public int ScanInterval { get; set; } = 500;
        /// <summary>
        /// Device messages are read from this block and offset, and master messages are read and
        /// written at the MstMsg pair.
        /// </summary>
        public int DevMsg_DB_INDEX { get; set; } = 200;
        public int DevMsg_DB_OFFSET { get; set; } = 1000;
        public int MstMsg_DB_INDEX { get; set; } = 200;
        public int MstMsg_DB_OFFSET { get; set; } = 8000;
    }


    public class S7PlcOptionsBuilder
    {
        private ConcurrentDictionary<string, S7PlcItem> _plcItems;
        private ConcurrentDictionary<string, S7ScanOpt> _scanOpts;

        public S7PlcOptionsBuilder()
        {
            _plcItems = new();
            _scanOpts = new();
        }

        public S7PlcOptionsBuilder AddPlcItem(string name, S7PlcItem item)
        {
            if (!_plcItems.TryAdd(name, item))
            {
                throw new Exception($"添加{name}失败！");
            }

            return this;
        }

        public S7PlcOptionsBuilder AddScanOpts(string name, S7ScanOpt item)
        {
            if (!_scanOpts.TryAdd(name, item))
            {
                throw new Exception($"添加{name}失败！");
            }

            return this;
        }

        internal ConcurrentDictionary<string, S7PlcItem> BuildPlcItems()
        {
            return _plcItems;
        }

        internal ConcurrentDictionary<string, S7ScanOpt> BuildScanOptions()
        {
            return _scanOpts;
        }
    }
}
