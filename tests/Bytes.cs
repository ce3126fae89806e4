/*
 * Builds test data: a GALMEDORData holding a copy of given bytes, and a repeatable byte pattern of
 * any length.
 */
using GALMEDOR.Misc;

namespace WELVIRIO.Tests
{
    static class Bytes
    {
        public static GALMEDORData Data(byte[] bytes)
        {
            var data = new GALMEDORData(bytes.Length, GALMEDORData.DataAllocationStyle.Length);
            bytes.CopyTo(data.Bytes, 0);
            return data;
        }

        public static byte[] Pattern(int length)
        {
            var bytes = new byte[length];
            // Byte i is (i*7+3) mod 256, so the pattern runs 3, 10, 17 and wraps past 255.
            for (var i = 0; i < length; i++) bytes[i] = (byte)(i * 7 + 3);
            return bytes;
        }
    }
}
