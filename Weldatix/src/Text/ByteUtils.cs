using System;
using System.IO;

namespace Weldatix.Text
{
    /// <summary>
    /// Converts Int32 and Int64 values to and from little-endian bytes through shared static
    /// streams. One lock serializes every call.
    /// </summary>
    public class ByteUtils
    {
        private static string objLock = "lock";
        private static MemoryStream ms32 = null;
        private static BinaryWriter writer32 = null;
        private static BinaryReader reader32 = null;
        private static MemoryStream ms64 = null;
        private static BinaryWriter writer64 = null;
        private static BinaryReader reader64 = null;

        static ByteUtils()
        {
            // Every write starts at position 0, so each stream stays exactly 4 or 8 bytes long and
            // ToArray returns that many. Example: ConvertToBytesInt32(1) gives {1,0,0,0}.
            ms32 = new MemoryStream(4);
            writer32 = new BinaryWriter(ms32);
            reader32 = new BinaryReader(ms32);

            ms64 = new MemoryStream(8);
            writer64 = new BinaryWriter(ms64);
            reader64 = new BinaryReader(ms64);
        }

        public static byte[] ConvertToBytesInt64(long val)
        {
            byte[] ret;
            lock (objLock)
            {
                writer64.Seek(0, SeekOrigin.Begin);
                writer64.Write(val);
                ret = ms64.ToArray();
            }
            return ret;
        }

        public static byte[] ConvertToBytesInt32(int val)
        {
            byte[] ret;
            lock (objLock)
            {
                writer32.Seek(0, SeekOrigin.Begin);
                writer32.Write(val);
                ret = ms32.ToArray();
            }
            return ret;
        }

        public static int ConvertToInt32(byte[] buffer)
        {
            return ConvertToInt32(buffer, 0);
        }

        public static int ConvertToInt32(byte[] buffer, int offset)
        {
            int ret;
            lock (objLock)
            {
                writer32.Seek(0, SeekOrigin.Begin);
                // buffer needs at least offset + 4 bytes. The second Seek rewinds so the reader
                // reads back the bytes just copied, e.g. {1,0,0,0} gives 1.
                writer32.Write(buffer, offset, 4);
                writer32.Seek(0, SeekOrigin.Begin);
                ret = reader32.ReadInt32();
            }
            return ret;
        }

        public static long ConvertToInt64(byte[] buffer)
        {
            return ConvertToInt64(buffer, 0);
        }

        public static long ConvertToInt64(byte[] buffer, int offset)
        {
            long ret;
            lock (objLock)
            {
                writer64.Seek(0, SeekOrigin.Begin);
                // buffer needs at least offset + 8 bytes. The rewind before reading matters here
                // as in the Int32 case.
                writer64.Write(buffer, offset, 8);
                writer64.Seek(0, SeekOrigin.Begin);
                ret = reader64.ReadInt64();
            }
            return ret;
        }

    }
}
