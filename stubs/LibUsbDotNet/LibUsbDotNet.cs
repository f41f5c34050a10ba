// Stand-in for the LibUsbDotNet library, which no registry serves here, and for the USB receiver,
// which is a device. The text file named by the environment variable PRIROZA_USB_RECEIVER describes
// the receiver: its first line is the vendor and product id in hex (0FCF:1040); each further line is
// one packet that the receiver sends: the wait in milliseconds before it, then its bytes in hex.
// Every call on the device is printed to standard output. Only the members FormKCH calls are here.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; private set; }

        public int Pid { get; private set; }
    }

    public enum ErrorCode
    {
        None = 0
    }

    public enum ReadEndpointID : byte
    {
    }

    public enum WriteEndpointID : byte
    {
    }

    public class EndpointDataEventArgs : EventArgs
    {
        internal EndpointDataEventArgs(byte[] buffer)
        {
            Buffer = buffer;
            Count = buffer.Length;
        }

        public byte[] Buffer { get; private set; }

        public int Count { get; private set; }
    }
}

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceID);

        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private readonly string[] packets;

        private UsbDevice(string[] packets)
        {
            this.packets = packets;
            IsOpen = true;
        }

        /// <summary>
        /// The receiver described by PRIROZA_USB_RECEIVER, open, when that file exists and its ids
        /// are the finder's; else null.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            string path = Environment.GetEnvironmentVariable("PRIROZA_USB_RECEIVER");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            string[] lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
            string[] ids = lines.Length > 0 ? lines[0].Trim().Split(':') : new string[0];
            if (ids.Length != 2 || Convert.ToInt32(ids[0], 16) != finder.Vid || Convert.ToInt32(ids[1], 16) != finder.Pid)
            {
                return null;
            }
            Console.WriteLine("usb open: " + lines[0].Trim());
            return new UsbDevice(lines.Skip(1).ToArray());
        }

        public static void Exit()
        {
            Console.WriteLine("usb exit");
        }

        public bool IsOpen { get; private set; }

        public void Close()
        {
            IsOpen = false;
            Console.WriteLine("usb close");
        }

        public bool SetConfiguration(byte config)
        {
            Console.WriteLine("usb configuration: " + config);
            return true;
        }

        public bool ClaimInterface(int interfaceID)
        {
            Console.WriteLine("usb claim interface: " + interfaceID);
            return true;
        }

        public bool ReleaseInterface(int interfaceID)
        {
            Console.WriteLine("usb release interface: " + interfaceID);
            return true;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            Console.WriteLine("usb reader: " + ((byte)readEndpointID).ToString("x2"));
            return new UsbEndpointReader(this, packets);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            Console.WriteLine("usb writer: " + ((byte)writeEndpointID).ToString("x2"));
            return new UsbEndpointWriter();
        }
    }

    public class UsbEndpointReader
    {
        private readonly UsbDevice device;

        private readonly string[] packets;

        private volatile bool enabled;

        private Thread thread;

        internal UsbEndpointReader(UsbDevice device, string[] packets)
        {
            this.device = device;
            this.packets = packets;
        }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        /// <summary>
        /// Once set, a background thread raises DataReceived for each packet after its wait, until
        /// this is cleared, the device is closed or the packets run out.
        /// </summary>
        public bool DataReceivedEnabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                if (value && thread == null)
                {
                    thread = new Thread(Receive) { IsBackground = true };
                    thread.Start();
                }
            }
        }

        private void Receive()
        {
            foreach (string packet in packets)
            {
                string[] parts = packet.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                Thread.Sleep(int.Parse(parts[0]));
                if (!enabled || !device.IsOpen)
                {
                    return;
                }
                string hex = string.Concat(parts.Skip(1));
                byte[] buffer = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                EventHandler<EndpointDataEventArgs> handler = DataReceived;
                if (handler != null)
                {
                    handler(this, new EndpointDataEventArgs(buffer));
                }
            }
        }
    }

    public class UsbEndpointWriter
    {
        internal UsbEndpointWriter()
        {
        }

        /// <summary>
        /// Prints the command as "usb write:" and its bytes in hex, and reports all of them sent.
        /// </summary>
        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            Console.WriteLine("usb write: " + string.Join(" ", buffer.Select(b => b.ToString("x2"))));
            transferLength = buffer.Length;
            return ErrorCode.None;
        }
    }
}
