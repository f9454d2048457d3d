/*
 * Drives the console end to end. A class fixture starts a Node.js BACnet device script on a fixed
 * local port. Each test runs the built console as a separate dotnet process against that device
 * and compares its combined output with the expected text. The tests cover help and missing
 * options, reads, writes read back, COV subscriptions, timeouts, device errors, the driver's
 * object id forms and the argument parser. One device process serves every test in ConsoleTests,
 * so a value one test writes stays on the device for the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommandLine.Utility;
using Talvelor.MG.AutoTest.ProtocolDrivers;
using Xunit;

namespace bacnetConsole.Tests
{
    /// <summary>Starts the stand-in device on the tests' own port and ends it after them.</summary>
    public class DeviceFixture : IDisposable
    {
        /// <summary>
        /// The fixed port used by the device script and by every console run and driver in these
        /// tests; the script needs it free to listen.
        /// </summary>
        public const int Port = 47809;
        readonly Process device;

        public DeviceFixture()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder until a parent holds the device script;
            // GetDirectoryName returns null at the root, so a missing script ends in an exception.
            while (!File.Exists(Path.Combine(root, "stubs", "bacnet-device", "device.js")))
            {
                root = Path.GetDirectoryName(root);
            }
            var info = new ProcessStartInfo("node", "device.js " + Port) { WorkingDirectory = Path.Combine(root, "stubs", "bacnet-device"), RedirectStandardOutput = true };
            device = Process.Start(info);
            // Blocks until the script writes its first output line, taken as the sign it is
            // listening before any test sends to it.
            device.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // The script is ended only by this Kill.
            device.Kill();
            device.Dispose();
        }
    }

    public class ConsoleTests : IClassFixture<DeviceFixture>
    {
        /// <summary>
        /// The address and port options that OnDevice puts before every console run that talks to
        /// the device.
        /// </summary>
        static readonly string[] Device = { "/IP=127.0.0.1", "/P=" + DeviceFixture.Port };

        // The built console, run through dotnet in a process of its own.
        static Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "bacnetConsole.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            return Process.Start(info);
        }

        static string Run(params string[] args)
        {
            using Process console = Start(args);
            // Standard error is drained asynchronously while standard output is read, so neither
            // full pipe can stall the child; the error text is appended after the output.
            var error = console.StandardError.ReadToEndAsync();
            string output = console.StandardOutput.ReadToEnd() + error.Result;
            console.WaitForExit();
            return output.Trim();
        }

        static string OnDevice(params string[] args) => Run(Device.Concat(args).ToArray());

        [Fact]
        public void BannerHelpAndMissingOptions()
        {
            // With no options the console prints its banner.
            Assert.StartsWith("BACnet UDP Command Line Read / Write Tool", Run());
            string help = Run("-help");
            Assert.Contains("      MULTISTATE-VALUE", help);
            Assert.Contains("      PRESENT_VALUE", help);
            // Each missing option is reported by name.
            Assert.StartsWith("ERROR Missing IP Address", Run("/B=AV", "/I=1", "/R=PRESENT_VALUE"));
            Assert.StartsWith("ERROR Missing Object Type", Run("/IP=127.0.0.1", "/I=1", "/R=PRESENT_VALUE"));
            Assert.StartsWith("ERROR Missing Instance Number", Run("/IP=127.0.0.1", "/B=AV", "/R=PRESENT_VALUE"));
            Assert.StartsWith("ERROR Missing Property ID", Run("/IP=127.0.0.1", "/B=AV", "/I=1"));
        }

        [Fact]
        public void ReadsAValueAndAName()
        {
            Assert.Equal("21.5", OnDevice("/B=ANALOG-VALUE", "/I=1", "/R=PRESENT_VALUE"));
            Assert.Equal("Stand-in device", OnDevice("/B=DEVICE", "/I=1", "/R=OBJECT_NAME"));
        }

        [Fact]
        public void ReadsArrayElements()
        {
            // Index 0 gives the array's length, and index 1 its first element, here the device's
            // own id.
            Assert.Equal("10", OnDevice("/B=DEVICE", "/I=1", "/R=OBJECT_LIST", "/A=0"));
            Assert.Equal("DEVICE-1", OnDevice("/B=DEVICE", "/I=1", "/R=OBJECT_LIST", "/A=1"));
        }

        [Theory]
        [InlineData("ANALOG-OUTPUT", "42.5")]
        [InlineData("BINARY-VALUE", "1")]
        [InlineData("MULTISTATE-OUTPUT", "3")]
        public void WritesAndReadsBack(string type, string value)
        {
            // Writes each type's present value and reads it back, covering the Real, Enumerated
            // and Unsigned encodings in turn; a non-numeric value is refused.
            Assert.Equal("Value " + value + " sent", OnDevice("/B=" + type, "/I=1", "/R=PRESENT_VALUE", "/V=" + value));
            Assert.StartsWith("ERROR Write Value abc is not a number", OnDevice("/B=" + type, "/I=1", "/R=PRESENT_VALUE", "/V=abc"));
            Assert.Equal(value, OnDevice("/B=" + type, "/I=1", "/R=PRESENT_VALUE"));
        }

        [Fact]
        public void CovPrintsAtOnceAndAfterAWrite()
        {
            // covTimeout=3 bounds the subscription, so both runs are expected to exit well inside
            // the 10 s wait below.
            string[] cov = Device.Concat(new[] { "/B=MULTISTATE-VALUE", "/I=1", "/R=PRESENT_VALUE", "/covTimeout=3" }).ToArray();
            using Process confirmed = Start(cov.Append("/confirmedCOV=true").ToArray());
            using Process unconfirmed = Start(cov.Append("/confirmedCOV=false").ToArray());
            foreach (Process run in new[] { confirmed, unconfirmed })
            {
                // The first notification comes right after subscribing and carries the current
                // value.
                Assert.Equal("MV-1 PRESENT_VALUE=1 STATUS_FLAGS=0000", run.StandardOutput.ReadLine());
            }
            // Writing 4 triggers a second notification on both subscriptions, one confirmed and
            // one unconfirmed.
            OnDevice("/B=MULTISTATE-VALUE", "/I=1", "/R=PRESENT_VALUE", "/V=4");
            foreach (Process run in new[] { confirmed, unconfirmed })
            {
                Assert.Equal("MV-1 PRESENT_VALUE=4 STATUS_FLAGS=0000", run.StandardOutput.ReadLine());
                Assert.True(run.WaitForExit(10000));
            }
        }

        [Fact]
        public void TimesOutAndRefusesABadAddress()
        {
            var watch = Stopwatch.StartNew();
            // Nothing listens on port 47899, so the 500 ms timeout passes and the TimeoutException
            // text reaches the output; the elapsed range allows for process start-up.
            Assert.Contains("TimeoutException", Run("/IP=127.0.0.1", "/P=47899", "/T=500", "/B=AV", "/I=1", "/R=PRESENT_VALUE"));
            Assert.InRange(watch.ElapsedMilliseconds, 500, 2500);
            // Text that is not an IP address fails while the driver is being built.
            Assert.StartsWith("There was an error initilizing the BACnet driver", Run("/IP=not-an-ip", "/B=AV", "/I=1", "/R=PRESENT_VALUE"));
        }

        [Fact]
        public void SurfacesTheDevicesError()
        {
            // Instance 99 does not exist on the device, so its error class and code reach the
            // output by name.
            Assert.Contains("OBJECT/UNKNOWN_OBJECT", OnDevice("/B=ANALOG-VALUE", "/I=99", "/R=PRESENT_VALUE"));
        }

        [Fact]
        public void DriverTakesEachObjectIdFormAndRefusesUnknownNames()
        {
            var driver = new LxBacnetDriver("127.0.0.1", DeviceFixture.Port);
            Assert.Equal("AI-1", driver.ReadPropertyAsString("AI-1", "PROP_OBJECT_IDENTIFIER"));
            Assert.Equal("AI-1", driver.ReadPropertyAsString("ANALOG-INPUT-1", "PROP_OBJECT_IDENTIFIER"));
            Assert.Equal("DEVICE-1", driver.ReadPropertyAsString("DEVICE-1", "PROP_OBJECT_IDENTIFIER"));
            // There is no type before the dash, so ParseObjectId finds no type.
            Assert.Throws<ArgumentException>(() => driver.ReadPropertyAsString("-3", "PROP_PRESENT_VALUE"));
            // The unknown property name is refused before any request is sent.
            Assert.Throws<ArgumentException>(() => driver.ReadPropertyAsString("AV-1", "PROP_NO_SUCH_PROPERTY"));
            driver.Close();
        }
    }

    public class ArgumentsTests
    {
        [Fact]
        public void ReadsEachFormOfNameAndValue()
        {
            // Options start with -, -- or / and take a value after = or :, or as the next
            // argument; a bare flag reads as "true", quotes are stripped, and names match
            // regardless of case.
            var arguments = new Arguments(new[] { "-a=1", "--b:2", "/c", "3", "/flag", "/q='x y'", "/A=9" });
            Assert.Equal("1", arguments["a"]);
            Assert.Equal("2", arguments["B"]);
            Assert.Equal("3", arguments["c"]);
            Assert.Equal("true", arguments["flag"]);
            Assert.Equal("x y", arguments["q"]);
            // An option that was not given reads as null.
            Assert.Null(arguments["d"]);
        }
    }
}
