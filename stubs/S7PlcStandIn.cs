// Stand-in for a Siemens S7 PLC (a device, not rebuilt): plain DB and M memory held in this
// process and put on an address, where S7Client.ConnectTo reaches it. Whoever holds it reads and
// writes that memory directly, playing the PLC's side.
using System.Collections.Concurrent;

namespace CalbeTia.Protocols
{
    public class S7PlcStandIn
    {
        private static readonly ConcurrentDictionary<string, S7PlcStandIn> Running = new();

        /// <summary>
        /// The data blocks it holds, by number, 65536 bytes each.
        /// </summary>
        public ConcurrentDictionary<int, byte[]> DBs { get; } = new();

        /// <summary>
        /// The M (merker) memory area.
        /// </summary>
        public byte[] M { get; } = new byte[16384];

        /// <summary>
        /// Puts a new stand-in on the address, in place of any that was there.
        /// </summary>
        public static S7PlcStandIn Start(string ipAddr, params int[] dbNumbers)
        {
            var plc = new S7PlcStandIn();
            foreach (var db in dbNumbers)
            {
                plc.DBs[db] = new byte[65536];
            }

            Running[ipAddr] = plc;
            return plc;
        }

        internal static S7PlcStandIn? Find(string ipAddr)
        {
            return Running.TryGetValue(ipAddr, out var plc) ? plc : null;
        }
    }
}
