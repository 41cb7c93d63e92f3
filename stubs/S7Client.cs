// Stand-in for the Sharp7 S7 client, which the registry doesn't serve: only the members this
// project calls. It copies real bytes in and out of the S7PlcStandIn put on the address it
// connects to. 0 is success, anything else the S7 client's error code.
using System;

namespace CalbeTia.Protocols
{
    public class S7Client
    {
        private const int ErrTcpConnectionFailed = 0x00000003;
        private const int ErrTcpNotConnected = 0x00000009;
        private const int ErrCliAddressOutOfRange = 0x00900000;
        private const int ErrCliItemNotAvailable = 0x00C00000;

        private S7PlcStandIn? _plc;

        public bool Connected => _plc is not null;

        /// <summary>
        /// Rack and slot are ignored in this stub. The Sharp7 client uses them to reach the CPU it
        /// connects to.
        /// </summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            _plc = S7PlcStandIn.Find(address);
            return _plc is null ? ErrTcpConnectionFailed : 0;
        }

        public int Disconnect()
        {
            _plc = null;
            return 0;
        }

        public int DBRead(int dbNumber, int start, int size, byte[] buffer)
        {
            return Transfer(plc => plc.DBs.TryGetValue(dbNumber, out var db) ? db : null, start, size, buffer, false);
        }

        public int DBWrite(int dbNumber, int start, int size, byte[] buffer)
        {
            return Transfer(plc => plc.DBs.TryGetValue(dbNumber, out var db) ? db : null, start, size, buffer, true);
        }

        public int MBRead(int start, int size, byte[] buffer)
        {
            return Transfer(plc => plc.M, start, size, buffer, false);
        }

        public int MBWrite(int start, int size, byte[] buffer)
        {
            return Transfer(plc => plc.M, start, size, buffer, true);
        }

        private int Transfer(Func<S7PlcStandIn, byte[]?> areaOf, int start, int size, byte[] buffer, bool write)
        {
            var plc = _plc;
            if (plc is null)
            {
                return ErrTcpNotConnected;
            }

            var area = areaOf(plc);
            if (area is null)
            {
                return ErrCliItemNotAvailable;
            }

            if (start < 0 || size < 0 || size > buffer.Length || start + size > area.Length)
            {
                return ErrCliAddressOutOfRange;
            }

            lock (area)
            {
                if (write)
                {
                    Array.Copy(buffer, 0, area, start, size);
                }
                else
                {
                    Array.Copy(area, start, buffer, 0, size);
                }
            }

            return 0;
        }
    }
}
