namespace CalbeTia.Protocols
{
    /// <summary>
    /// The error of one call to a PLC: the PLC's name, the S7 client's error code and that code's
    /// text. ToString gives all three on one line.
    /// </summary>
    public class ApiError
    {
        public ApiError(string plcName, int errorCode, string errorText)
        {
            PlcName = plcName;
            ErrorCode = errorCode;
            ErrorText = errorText;
        }

        public string PlcName { get; }
        public int ErrorCode { get; }
        public string ErrorText { get; }

        public override string ToString()
        {
            return $"PLC={PlcName} error 0x{ErrorCode:X8}: {ErrorText}";
        }
    }
}
