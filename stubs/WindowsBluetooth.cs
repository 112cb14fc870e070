// Stand-in for the Windows Bluetooth LE API (only the members this program calls) and for the
// devices it would find. The devices come from the setting BLE_STUB_DEVICES: entries separated by
// ';', each "address,name,serviceUuid,manufacturerDataHex" (address in hex, manufacturer data
// without the company id; the last two may be empty). What reaches a device is printed on standard
// error; standard output is left to the program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ArrayBuffer(byte[] bytes) { Bytes = bytes; }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) { this.bytes = bytes; }

        /// <summary>
        /// Only buffers made by this stub's AsBuffer can be read, since the buffer is cast to
        /// ArrayBuffer; the Windows DataReader.FromBuffer accepts any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ArrayBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Active }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
#pragma warning disable CS0067 // the simulated scan never stops
        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;
#pragma warning restore CS0067

        /// <summary>
        /// Advertises every simulated device on a background thread, then again every second.
        /// </summary>
        public void Start()
        {
            // The scan loops forever on a pool thread and ignores ScanningMode. Stopped is never
            // raised, unlike the Windows watcher, which raises it when scanning ends.
            Task.Run(async () =>
            {
                while (true)
                {
                    foreach (SimulatedDevice device in SimulatedDevice.All)
                    {
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(device));
                    }
                    await Task.Delay(1000);
                }
            });
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(SimulatedDevice device)
        {
            BluetoothAddress = device.Address;
            Advertisement = new BluetoothLEAdvertisement(device);
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(SimulatedDevice device)
        {
            ServiceUuids = device.ServiceUuids.ToList();
            ManufacturerData = device.ManufacturerData.Length == 0
                ? new List<BluetoothLEManufacturerData>()
                : new List<BluetoothLEManufacturerData> { new BluetoothLEManufacturerData(new ArrayBuffer(device.ManufacturerData)) };
        }

        public IList<Guid> ServiceUuids { get; }
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; }
    }

    public sealed class BluetoothLEManufacturerData
    {
        internal BluetoothLEManufacturerData(IBuffer data) { Data = data; }

        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs { }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Uncached }

    /// <summary>
    /// One entry of BLE_STUB_DEVICES.
    /// </summary>
    internal sealed class SimulatedDevice
    {
        internal static readonly List<SimulatedDevice> All =
            (Environment.GetEnvironmentVariable("BLE_STUB_DEVICES") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => new SimulatedDevice(entry.Split(',')))
            .ToList();

        internal readonly ulong Address;
        internal readonly string Name;
        internal readonly Guid[] ServiceUuids;
        internal readonly byte[] ManufacturerData;

        private SimulatedDevice(string[] fields)
        {
            Address = Convert.ToUInt64(fields[0], 16);
            Name = fields[1];
            ServiceUuids = fields[2] == "" ? new Guid[0] : new[] { Guid.Parse(fields[2]) };
            ManufacturerData = Convert.FromHexString(fields[3]);
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedDevice Device;
        internal bool Closed;

        private BluetoothLEDevice(SimulatedDevice device) { Device = device; }

        public string Name => Device.Name;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address)
        {
            SimulatedDevice device = SimulatedDevice.All.FirstOrDefault(d => d.Address == address);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(device));
        }

        /// <summary>
        /// The cache mode is ignored, whereas in Windows Uncached makes the system read the
        /// services from the device itself.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            Task.FromResult(new GattDeviceServicesResult(Device.ServiceUuids.Select(uuid => new GattDeviceService(this, uuid)).ToList()));

        public void Dispose()
        {
            Closed = true;
            Console.Error.WriteLine($"[ble] {Device.Address:X} closed");
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }

        /// <summary>
        /// This stub always reports Success, whereas Windows reports the real outcome, such as
        /// Unreachable.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattDeviceService
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        /// <summary>
        /// The UUID is ignored and one characteristic is always returned; Windows returns only
        /// matching characteristics, possibly none.
        /// </summary>
        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid) =>
            Task.FromResult(new GattCharacteristicsResult(new[] { new GattCharacteristic(device) }));
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device) { this.device = device; }

        /// <summary>
        /// Prints the bytes on standard error; a closed device records nothing.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            if (device.Closed)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            Console.Error.WriteLine($"[ble] {device.Device.Address:X} write {BitConverter.ToString(((ArrayBuffer)value).Bytes)}");
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
