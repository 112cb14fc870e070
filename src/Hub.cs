using System;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Runtime.InteropServices.WindowsRuntime;

namespace LegoTrainProject
{
    /// <summary>
    /// One connected motor hub, driven through the LEGO Wireless Protocol 3.0 characteristic of
    /// its hub service. Every write completes before the method returns, so the hub receives the
    /// commands in the order they were asked for.
    /// </summary>
    public class Hub : IDisposable
    {
        /// <summary>
        /// System type byte of the hub, the second byte of its manufacturer data.
        /// </summary>
        public enum HubManufacturerID
        {
            UNKNOWN = 0x00,
            POWERED_UP_HUB = 0x41
        }

        public enum Types
        {
            POWERED_UP_REMOTE
        }

        public static readonly Guid HUB_SERVICE = Guid.Parse("00001623-1212-efde-1623-785feabcd123");
        private static readonly Guid HUB_CHARACTERISTIC = Guid.Parse("00001624-1212-efde-1623-785feabcd123");
        /// <summary>
        /// Port names in the order of their port ids, 0x00 to 0x03.
        /// </summary>
        private static readonly string[] PORTS = { "A", "B", "C", "D" };

        private readonly BluetoothLEDevice device;
        private readonly Types type;
        private readonly GattCharacteristic characteristic;

        public Hub(BluetoothLEDevice device, Types type)
        {
            this.device = device;
            this.type = type;
            GattDeviceService service = device.GetGattServicesAsync(BluetoothCacheMode.Uncached).GetAwaiter().GetResult()
                .Services.First(s => s.Uuid == HUB_SERVICE);
            characteristic = service.GetCharacteristicsForUuidAsync(HUB_CHARACTERISTIC).GetAwaiter().GetResult().Characteristics[0];
        }

        /// <summary>
        /// Starts the motor on that port at that power; a port the hub doesn't have is written nothing.
        /// </summary>
        public void SetMotorSpeed(string port, int power)
        {
            int portId = Array.IndexOf(PORTS, port);
            if (portId >= 0)
            {
                // Port output command, StartPower(Power) through WriteDirectModeData.
                Write(new byte[] { 0x08, 0x00, 0x81, (byte)portId, 0x11, 0x51, 0x00, (byte)power });
            }
        }

        public void Stop()
        {
            foreach (string port in PORTS)
            {
                SetMotorSpeed(port, 0);
            }
        }

        /// <summary>
        /// Hub action Disconnect.
        /// </summary>
        public void Disconnect()
        {
            Write(new byte[] { 0x04, 0x00, 0x02, 0x02 });
        }

        public void Dispose()
        {
            device.Dispose();
        }

        private void Write(byte[] message)
        {
            characteristic.WriteValueAsync(message.AsBuffer()).GetAwaiter().GetResult();
        }
    }
}
