/*
 * Holds process-wide settings: DataBlock reads StringEncoding and Device reads
 * ProtocolProxyBaseType, so these must be assigned before those classes use them.
 */
using System;
using System.Text;

namespace WCS.Core
{
    public static class Configs
    {
        public static Type ProtocolProxyBaseType { get; set; }

        public static Encoding StringEncoding { get; set; }

        public static string DebugRedisUrl { get; set; }

        public static IPLCAccessorCreater PLCAccessorCreater { get; set; }
    }
}
