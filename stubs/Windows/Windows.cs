// Stand-in for WinRT's Bluetooth LE (Windows.Foundation, Windows.Devices.Bluetooth and
// Windows.Devices.Bluetooth.Advertisement), which can't run under Mono, and for the Bluetooth
// devices nearby, which are devices. The text file named by the environment variable
// PRIROZA_BLE_DEVICES lists them, one a line: the address in hex, the signal strength in dBm, then
// the name (the rest of the line, which may be empty). Nothing here connects. Only the members
// FormKCHLaiYa calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus
    {
        Completed = 1
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TResult GetResults();
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0
    }

    public class BluetoothLEDevice : IDisposable
    {
        /// <summary>
        /// The devices listed when the latest scan started.
        /// </summary>
        private static List<BluetoothLEDevice> listed = new List<BluetoothLEDevice>();

        private BluetoothLEDevice(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 3);
            BluetoothAddress = Convert.ToUInt64(parts[0], 16);
            SignalStrength = short.Parse(parts[1]);
            Name = parts.Length > 2 ? parts[2] : string.Empty;
        }

        internal ulong BluetoothAddress { get; private set; }

        internal short SignalStrength { get; private set; }

        public string Name { get; private set; }

        public BluetoothConnectionStatus ConnectionStatus
        {
            get { return BluetoothConnectionStatus.Disconnected; }
        }

#pragma warning disable 67 // nothing connects, so the status never changes
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;
#pragma warning restore 67

        /// <summary>
        /// Completes off the calling thread with the listed device of that address, or null.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new DeviceLookup(() => listed.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress));
        }

        /// <summary>
        /// Nothing connects, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        internal static List<BluetoothLEDevice> ReadListed()
        {
            string path = Environment.GetEnvironmentVariable("PRIROZA_BLE_DEVICES");
            listed = string.IsNullOrEmpty(path) || !File.Exists(path)
                ? new List<BluetoothLEDevice>()
                : File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => new BluetoothLEDevice(l)).ToList();
            return listed;
        }

        private class DeviceLookup : IAsyncOperation<BluetoothLEDevice>
        {
            private readonly object gate = new object();

            private AsyncOperationCompletedHandler<BluetoothLEDevice> completed;

            private bool done;

            private BluetoothLEDevice result;

            internal DeviceLookup(Func<BluetoothLEDevice> find)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    AsyncOperationCompletedHandler<BluetoothLEDevice> handler;
                    lock (gate)
                    {
                        result = find();
                        done = true;
                        handler = completed;
                    }
                    if (handler != null)
                    {
                        handler(this, AsyncStatus.Completed);
                    }
                });
            }

            /// <summary>
            /// A handler set after completion runs at once.
            /// </summary>
            public AsyncOperationCompletedHandler<BluetoothLEDevice> Completed
            {
                get { return completed; }
                set
                {
                    bool run;
                    lock (gate)
                    {
                        completed = value;
                        run = done;
                    }
                    if (run)
                    {
                        value(this, AsyncStatus.Completed);
                    }
                }
            }

            public BluetoothLEDevice GetResults()
            {
                return result;
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active = 1
    }

    public class BluetoothSignalStrengthFilter
    {
        public TimeSpan? OutOfRangeTimeout { get; set; }

        public TimeSpan? SamplingInterval { get; set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEDevice device)
        {
            BluetoothAddress = device.BluetoothAddress;
            RawSignalStrengthInDBm = device.SignalStrength;
        }

        public ulong BluetoothAddress { get; private set; }

        public short RawSignalStrengthInDBm { get; private set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private volatile bool stopped;

        public BluetoothLEAdvertisementWatcher()
        {
            SignalStrengthFilter = new BluetoothSignalStrengthFilter();
        }

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>
        /// Raises Received once for each listed device, in order, 300 ms apart, on a background
        /// thread, until Stop.
        /// </summary>
        public void Start()
        {
            List<BluetoothLEDevice> devices = BluetoothLEDevice.ReadListed();
            stopped = false;
            new Thread(() =>
            {
                foreach (BluetoothLEDevice device in devices)
                {
                    Thread.Sleep(300);
                    TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> handler = Received;
                    if (stopped)
                    {
                        return;
                    }
                    if (handler != null)
                    {
                        handler(this, new BluetoothLEAdvertisementReceivedEventArgs(device));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}
