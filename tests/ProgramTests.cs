/*
 * Runs the built program against simulated devices and checks its standard output, its log file
 * and the bytes the hub receives. Commands go in on standard input behind the shared prefix.
 * ConnectAndStartMotorA waits for the Technic Hub to be found, then retries until motor A is
 * driven. Disposing each program kills its process.
 */
using System.IO;
using Xunit;
using static LegoMyCandy.Tests.RunningProgram;

namespace LegoMyCandy.Tests
{
    public class ProgramTests
    {
        private const string TechnicHub = "90842B0A1B2C,Technic Hub,00001623-1212-efde-1623-785feabcd123,0080";

        /// <summary>
        /// The hub is created just after "New device found" is logged, so a first command may
        /// still find none and is sent again.
        /// </summary>
        private static void ConnectAndStartMotorA(RunningProgram program)
        {
            program.WaitFor("New device found - Mac Address 90842B0A1B2C");
            do
            {
                program.Send(Prefix + "motor.a.50");
            } while (program.WaitFor("] 90842B0A1B2C write", Prefix + "error.no-hub").StartsWith(Prefix));
        }

        [Fact]
        public void StartsAndAnswersWithoutAHub()
        {
            using var program = new RunningProgram(
                "AAAAAAAAAA01,Speaker,00001623-1212-efde-1623-785feabcd123,0080;AAAAAAAAAA02,Technic light,,");
            program.WaitFor("Connecting");
            program.WaitFor(Prefix + "started");
            program.WaitFor("UNKNOWN");

            // Without the prefix, the command is expected to be ignored and kept out of the log,
            // as the asserts below check.
            program.Send("motor.b.1");
            program.WaitFor("Ignoring incoming message 'motor.b.1'");
            program.Send(Prefix + "motor.a.50");
            program.WaitFor(Prefix + "error.no-hub");

            lock (program.Lines)
            {
                Assert.DoesNotContain(program.Lines, l => l.Contains("New device found"));
            }
            string log = File.ReadAllText(LogFile);
            Assert.Contains("Received command 'motor.a.50'", log);
            Assert.DoesNotContain("Received command 'motor.b.1'", log);
        }

        [Fact]
        public void ConnectsToTheTechnicHubAndDrivesItsMotors()
        {
            using var program = new RunningProgram(TechnicHub);
            ConnectAndStartMotorA(program);

            program.Send(Prefix + "motor.a");
            program.WaitFor("Received command 'motor.a'");
            program.Send(Prefix + "motor.x.50\n" + Prefix + "motor.b.-30");
            program.WaitFor("Received command 'motor.x.50'");
            // The power -30 goes out as its low byte, 256 - 30 = 226 = 0xE2, on port b, id 01; 50
            // went out earlier as 0x32 on port a.
            program.WaitFor("write 08-00-81-01-11-51-00-E2");

            // The command without a speed and the one for port x are expected to write nothing.
            Assert.Equal(new[]
            {
                "[ble] 90842B0A1B2C write 08-00-81-00-11-51-00-32",
                "[ble] 90842B0A1B2C write 08-00-81-01-11-51-00-E2",
            }, program.Writes);
        }

        [Fact]
        public void ExitStopsDisconnectsAndClosesTheHub()
        {
            using var program = new RunningProgram(TechnicHub);
            ConnectAndStartMotorA(program);

            program.Send(Prefix + "exit");
            program.WaitFor("90842B0A1B2C closed");
            program.WaitFor(Prefix + "exit");

            // Stop writes power 0 to ports 00 to 03 in order, then the disconnect action is sent,
            // and then the device is disposed.
            Assert.Equal(new[]
            {
                "[ble] 90842B0A1B2C write 08-00-81-00-11-51-00-32",
                "[ble] 90842B0A1B2C write 08-00-81-00-11-51-00-00",
                "[ble] 90842B0A1B2C write 08-00-81-01-11-51-00-00",
                "[ble] 90842B0A1B2C write 08-00-81-02-11-51-00-00",
                "[ble] 90842B0A1B2C write 08-00-81-03-11-51-00-00",
                "[ble] 90842B0A1B2C write 04-00-02-02",
                "[ble] 90842B0A1B2C closed",
            }, program.Writes);
        }
    }
}
