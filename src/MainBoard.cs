/*
 * Bridges a controlling process and a Bluetooth LE hub. It scans advertisements and queues the
 * unseen ones, and a polling loop connects to the first device whose name contains "technic" and
 * whose advertisement classifies as POWERED_UP_HUB, storing it in hub. Meanwhile standard input is
 * read line by line, and lines carrying the shared prefix become exit or motor commands on that
 * hub. Replies go out on standard output with the same prefix, while log lines go unprefixed to
 * the console and to log.txt. The constructor starts scanning before it blocks on input.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using LegoTrainProject;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Runtime.InteropServices.WindowsRuntime;

namespace LegoMyCandy
{
    public class MainBoard
    {

        /// <summary>
        /// Addresses that have already become the hub, which both the scanner and the connect loop
        /// skip. The list also serves as the lock object that guards devicesScanned.
        /// </summary>
        public static List<ulong> registeredBluetoothDevices = new List<ulong>();
        /// <summary>
        /// The connect loop skips addresses in this list just as it skips registered ones.
        /// </summary>
        public static List<ulong> rejectedBluetoothDevices = new List<ulong>();
        private BluetoothLEAdvertisementWatcher BleWatcher;
        /// <summary>
        /// Queue of advertisements waiting for a connection attempt. The Received handler fills it
        /// and TryToConnect drains it from the front, both under the registeredBluetoothDevices
        /// lock.
        /// </summary>
        private List<BluetoothLEAdvertisementReceivedEventArgs> devicesScanned = new List<BluetoothLEAdvertisementReceivedEventArgs>();

        /// <summary>
        /// Stays null until a connection succeeds, and each later successful device replaces it.
        /// </summary>
        public Hub hub;
        /// <summary>
        /// log.txt sits in the folder of the running assembly.
        /// </summary>
        private static string logFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "log.txt");
        /// <summary>
        /// Fixed marker that opens every line sent to or accepted from the controlling process.
        /// </summary>
        private static readonly string INSTRUCTION_PREFIX = "3cf7f289-39b3-4faf-ba1a-cd7c4b8548d0|";

        public static void WriteLine(string message)
        {
           
            // Each entry is appended with a local timestamp. The console copy has no prefix, so it
            // never reads as an instruction.
            File.AppendAllText(logFile, $"[{DateTime.Now}] {message}\n");
            Console.WriteLine(message);
        }

        public static void SendIPC(string message)
        {
            Console.WriteLine(INSTRUCTION_PREFIX + message);
            // Flushed at once so the reader sees the line without waiting for a buffer to fill.
            Console.Out.Flush();
        }

        private void ListenIPC() 
        {
           
            Stream inStream = Console.OpenStandardInput();
            StreamReader reader = new StreamReader(inStream, System.Text.Encoding.UTF8);
            string line;
            // Blocks until a whole line arrives and ends when standard input closes (ReadLine
            // returns null). One line is one command, however the reads split or join them.
            while (inStream.CanRead && (line = reader.ReadLine()) != null)
            {
                string data = line.Trim();

                if (!data.StartsWith(INSTRUCTION_PREFIX))
                {
                    // this command has nothing to do with me.
                    WriteLine($"Ignoring incoming message '{data}'. No prefix.");
                    continue;
                }
                // Replace removes every occurrence of the marker, which for a well-formed line is
                // just the leading one: "<prefix>motor.a.50" becomes "motor.a.50".
                string instruction = data.Replace(INSTRUCTION_PREFIX, "");
                WriteLine("Received command '" + instruction + "'");
                if (instruction == "exit")
                {
                   
                   // Without a hub, only the exit reply is sent.
                   if (hub != null)
                   {
                        hub.Stop();
                        hub.Disconnect();
                        hub.Dispose();
                    }
                    SendIPC("exit"); // tell process to end ...
                } else if (instruction.StartsWith("motor"))
                {
                    if (hub == null)
                    {
                        SendIPC("error.no-hub");
                        continue;
                    }
                    // The expected shape is motor.<port>.<power>, so "motor.a.-30" splits to
                    // ["motor","a","-30"], giving port "A" and power -30. A missing or non-numeric
                    // power drops the command with no reply, and extra parts are ignored.
                    string[] parts = instruction.Split('.');
                    int power;
                    if (parts.Length > 2 && int.TryParse(parts[2], out power))
                    {
                        string port = parts[1].ToUpper();
                        WriteLine($"Sending power '{power}' to port '{port}'");
                        hub.SetMotorSpeed(port, power);
                    }
                }
            }
        }

            
      

        public MainBoard()
        {
            BleWatcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning asks devices for scan responses as well as their plain
            // advertisements.
            BleWatcher.ScanningMode = BluetoothLEScanningMode.Active;



            try
            {
               
           
                // Runs synchronously up to its first awaited pause and then returns here with the
                // watcher running. Scanning and connecting then go on while ListenIPC blocks this
                // thread until standard input closes.
                SearchForDevices();
                ListenIPC();
                
            } catch (Exception e)
            {
                WriteLine("FATAL ERROR:" + e.Message);
                WriteLine(e.StackTrace);
            }
        }

        private async void SearchForDevices()
        {
            try
            {
                BleWatcher.Stopped += (BluetoothLEAdvertisementWatcher s, BluetoothLEAdvertisementWatcherStoppedEventArgs e) =>
                {
                    WriteLine("Bluetooth scanning has stopped ...");
                };

               
                // Called for every advertisement received. An address that has already become the
                // hub is not queued again.
                BleWatcher.Received += (BluetoothLEAdvertisementWatcher w, BluetoothLEAdvertisementReceivedEventArgs btAdv) =>
                {
                    lock (registeredBluetoothDevices)
                    {
                        if (!registeredBluetoothDevices.Contains(btAdv.BluetoothAddress) && !devicesScanned.Contains(btAdv))
                        {
                            devicesScanned.Add(btAdv);
                        }
                    }
                };
                WriteLine($"Scanning is active! following for the following devices:");
                BleWatcher.Start();
                // TryToConnect never returns, so this await keeps the method open for the life of
                // the process.
                await TryToConnect();
            } catch (Exception e)
            {
                WriteLine($"Exception{e.Message}");
            }
        }

        /// <summary>
        /// Polls the queue forever. It takes one advertisement, or sleeps a second when the queue
        /// is empty, then tries to connect if that address is neither registered nor rejected.
        /// </summary>
        private async Task TryToConnect()
        {
            while (true)
            {
                // take a device from list
                BluetoothLEAdvertisementReceivedEventArgs btAdv = null;
                if (devicesScanned.Count > 0)
                {
                    lock (registeredBluetoothDevices)
                    {
                        btAdv = devicesScanned[0];
                        devicesScanned.RemoveAt(0);
                    }
                } else
                {
                    await Task.Delay(1000);
                }
                // A queued advertisement may belong to an address that another advertisement
                // already turned into the hub, so the lists are checked again here.
                if (btAdv != null && !registeredBluetoothDevices.Contains(btAdv.BluetoothAddress) && !rejectedBluetoothDevices.Contains(btAdv.BluetoothAddress))
                {
                    // Now lets try to connect
                    try
                    {
                        BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(btAdv.BluetoothAddress);
                        if (bluetoothLeDevice != null)
                        {
                            // The match ignores case, so "Technic Hub" and "TECHNIC" both pass.
                            if (bluetoothLeDevice.Name.ToLower().Contains("technic"))
                            {
                                Hub.HubManufacturerID manid = this.GetTypeOfHub(btAdv);
                                System.Console.WriteLine(manid);
                                if (manid == Hub.HubManufacturerID.POWERED_UP_HUB)
                                {
                                    WriteLine($"New device found - Mac Address {btAdv.BluetoothAddress:X}");
                                    // Uncached reads the services from the device itself, so a
                                    // success means the device answered before it is kept.
                                    var result = await bluetoothLeDevice.GetGattServicesAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                                    if (result.Status != GattCommunicationStatus.Success)
                                    {
                                        WriteLine("Error opening communication:" + result.Status.ToString());
                                    }
                                    else
                                    {
                                        lock (registeredBluetoothDevices)
                                        {
                                            // Registered under the lock so the Received handler
                                            // stops queuing this address.
                                            registeredBluetoothDevices.Add(btAdv.BluetoothAddress);
                                        }
                                        hub = new Hub(bluetoothLeDevice, Hub.Types.POWERED_UP_REMOTE);
                                    }
                                }
                            }
                            // A device that did not become the hub is closed again.
                            if (!registeredBluetoothDevices.Contains(btAdv.BluetoothAddress))
                            {
                                bluetoothLeDevice.Dispose();
                            }
                        }
                    } catch (Exception e)
                    {
                        WriteLine($"Exception while connecting {e.Message}{e.StackTrace}");
                     
                    }
                }
                btAdv = null;
            }
        }

        /// <summary>
        /// Returns UNKNOWN unless the advertisement lists Hub.HUB_SERVICE. With that service
        /// present, the second byte of the first manufacturer data entry is matched against every
        /// HubManufacturerID except UNKNOWN. If there is no manufacturer data or no member matches,
        /// it falls back to POWERED_UP_HUB.
        /// </summary>
        private Hub.HubManufacturerID GetTypeOfHub(BluetoothLEAdvertisementReceivedEventArgs btAdv)
        {
            foreach (Guid guid in btAdv.Advertisement.ServiceUuids)
            {
                if (guid == Hub.HUB_SERVICE)
                {
                    if (btAdv.Advertisement.ManufacturerData.Count > 0)
                    {
                        BluetoothLEManufacturerData manifacturerData = btAdv.Advertisement.ManufacturerData[0];
                        byte[] manufacturerBytes = new byte[manifacturerData.Data.Length];
                        using (var reader = DataReader.FromBuffer(manifacturerData.Data))
                        {
                            reader.ReadBytes(manufacturerBytes);
                        }
                        foreach (Hub.HubManufacturerID value in Enum.GetValues(typeof(Hub.HubManufacturerID)))
                        {
                            // If the second data byte equals a member's numeric value cast to
                            // byte, that member is returned, checking members in enum declaration
                            // order.
                            if (value != Hub.HubManufacturerID.UNKNOWN && manufacturerBytes[1] == (byte)value)
                            {
                                return value;
                            }
                        }

                    }
                    return Hub.HubManufacturerID.POWERED_UP_HUB; 
                }
            }
            return Hub.HubManufacturerID.UNKNOWN;
        }
    }
}
