/*
 * Turns an S7 client error code into an ApiError that carries the PLC's name and a readable text.
 * For example, code 3 on Plc1 prints as "PLC=Plc1 error 0x00000003: TCP connection failed".
 */
namespace CalbeTia.Protocols
{
    public static class S7ErrorCodeHelper
    {
        /// <summary>
        /// Builds the ApiError for an S7 client's error code, with that code's text; an unknown
        /// code is shown in hex.
        /// </summary>
        public static ApiError GenerateApiError(string plcName, int code)
        {
            return new ApiError(plcName, code, ErrorText(code));
        }

        private static string ErrorText(int code)
        {
            // Codes match only exactly: a value made of two listed codes, such as 0x00010003, is
            // not split and falls to the default, giving "unknown error 0x00010003".
            return code switch
            {
                0x00000001 => "TCP socket creation error",
                0x00000002 => "TCP connection timeout",
                0x00000003 => "TCP connection failed",
                0x00000004 => "TCP receive timeout",
                0x00000005 => "TCP data receive error",
                0x00000006 => "TCP send timeout",
                0x00000007 => "TCP data send error",
                0x00000008 => "TCP connection reset by the peer",
                0x00000009 => "client not connected",
                0x00002751 => "TCP host unreachable",
                0x00010000 => "ISO connection error",
                0x00030000 => "ISO invalid PDU received",
                0x00040000 => "ISO invalid buffer passed to send/receive",
                0x00100000 => "CPU: PDU negotiation error",
                0x00200000 => "CPU: invalid parameter",
                0x00400000 => "CPU: too many items in multiple read/write",
                0x00700000 => "CPU: size over PDU",
                0x00800000 => "CPU: invalid PLC answer",
                0x00900000 => "CPU: address out of range",
                0x00B00000 => "CPU: write data size mismatch",
                0x00C00000 => "CPU: item not available",
                0x00D00000 => "CPU: invalid value supplied",
                0x02000000 => "CPU: job timeout",
                0x02100000 => "CPU: partial data read",
                0x02200000 => "CPU: buffer too small",
                0x02300000 => "CPU: function refused",
                _ => $"unknown error 0x{code:X8}",
            };
        }
    }
}
