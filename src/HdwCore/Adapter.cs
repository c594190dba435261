/*
 * Holds what the adapter scan finds out about one adapter: its serial port number, serial bytes,
 * edition name, kind, app version, version text and connection flag.
 */
namespace AdapterCheck.HdwCore
{
    internal class Adapter
    {
        public byte[] SerialNumber { get; set; }

        public byte[] AESKeyNetworkunit { get; set; }

        public string Name { get; set; }

        public byte ComPortNumber { get; set; }

        public AdapterType AdapterType { get; set; }

        public AppVersion UsbDongleVersion { get; set; }

        public bool Connected { get; set; }

        public string AdapterVersion { get; set; }
    }
}
