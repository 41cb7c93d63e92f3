using System.Runtime.InteropServices;

namespace CalbeTia.Protocols
{
    /// <summary>
    /// Converts a sequential-layout class or struct to and from the bytes the marshaller lays out
    /// for it, Marshal.SizeOf&lt;T&gt;() of them, in that order (no byte swapping).
    /// </summary>
    public static class MarshalHelper
    {
        public static T BytesToStruct<T>(byte[] bytes)
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject())!;
            }
            finally
            {
                handle.Free();
            }
        }

        public static byte[] StructToBytes<T>(T msg)
        {
            var size = Marshal.SizeOf<T>();
            var bytes = new byte[size];
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(msg!, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
