/*
 * Entry point. It announces "started" to the controlling process and then builds the MainBoard,
 * whose constructor blocks while reading commands.
 */
using System;

using System.Threading;


using LegoMyCandy;
using LegoTrainProject;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace LegoMyCandy
{
    class Program
    {

        private static MainBoard board;

        static void Main(string[] args)
        {

            Console.WriteLine("Connecting");

            MainBoard.SendIPC("started");
            board = new MainBoard();
            // Waits on an event that is never set, keeping the process alive after input ends.
            new ManualResetEvent(false).WaitOne();
            
        }
    }
}
