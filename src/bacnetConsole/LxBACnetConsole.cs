/*
 * Runs one BACnet operation from command-line options against a single device over UDP: a property
 * read, a property write, or a change-of-value subscription. Main parses the options with
 * Arguments, checks the required ones, builds an LxBacnetDriver for the device address and port,
 * and forms an object identifier from the object type and instance. A confirmedCOV option selects
 * a subscription; otherwise a /V value selects a write, and its absence a read. Every path that
 * creates the driver closes it before Main ends. getConvertedObjectID shortens dashed object types
 * for reads and writes, and writeErrorMessage and printHELP print usage text.
 */
using System;
using System.Linq;
using Talvelor.MG.AutoTest.ProtocolDrivers;
using CommandLine.Utility;

namespace bacnetConsole
{
    class LxBACnetConsole
    {
        /// <summary>
        /// Created only after all required options pass validation, then used for exactly one
        /// operation and closed.
        /// </summary>
        static LxBacnetDriver bacnetDriver;

        static void Main(string[] args)
        {
            // 47808 is the standard BACnet/IP UDP port; /P replaces it.
            string bacnetPort = "47808";
            if (args.Length == 0)
            {
                // With no arguments at all, the usage text is shown under the tool banner rather
                // than an "ERROR Missing" line.
                writeErrorMessage("");
                return;
            }
            string confirmedCOV = null;
            string argsCombined = "";
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments are joined without separators only for the help check below, so the
                // parsed options are not affected.
                argsCombined += args[i];
            }
            // Upper-casing makes the match case-insensitive, and because it is a substring test on
            // the joined text, "-help" appearing anywhere, even inside a value, shows help instead
            // of running.
            if (argsCombined.ToUpper().Contains("--HELP") || argsCombined.ToUpper().Contains("-HELP"))   // help 
            {
                printHELP();
            }
            else
            {
                // Lookups below are case-insensitive, so /ip and /IP are the same key. Required
                // options are checked in the order IP, B, I, R (not needed for COV), and only the
                // first missing one is reported.
                Arguments CommandLine = new Arguments(args);
                if (CommandLine["IP"] == null)
                {
                    writeErrorMessage("IP Address");
                }
                else
                {
                    if (CommandLine["P"] != null)   // the device port to send to, 47808 if not given
                    {
                        bacnetPort = CommandLine["P"];
                    }

                    if (CommandLine["B"] == null)
                    {
                        writeErrorMessage("Object Type");
                    }
                    else if (CommandLine["I"] == null)
                    {
                        writeErrorMessage("Instance Number");
                    }
                    else if (CommandLine["R"] == null && CommandLine["confirmedCOV"] == null)
                    {
                        writeErrorMessage("Property ID");
                    }
                    else
                    {
                        if (CommandLine["confirmedCOV"] != null)
                        {
                            confirmedCOV = CommandLine["confirmedCOV"];
                        }
                        try
                        {
                            // The /P and /T conversions run inside this try, so a non-numeric port
                            // or timeout also ends in the catch below; /T is in milliseconds, e.g.
                            // /T=2500 gives a 2.5 second timeout.
                            if (CommandLine["T"] != null)
                            {
                                bacnetDriver = new LxBacnetDriver(CommandLine["IP"], Convert.ToInt32(bacnetPort), TimeSpan.FromMilliseconds(Convert.ToDouble(CommandLine["T"])));
                            }
                            else
                            {
                                bacnetDriver = new LxBacnetDriver(CommandLine["IP"], Convert.ToInt32(bacnetPort));
                            }
                        }
                        catch
                        {
                            Console.WriteLine("There was an error initilizing the BACnet driver, another process might be using the BACnet port");
                            return;
                        }
                        // Default identifier joins type and instance, e.g. /B=DEVICE /I=5 gives
                        // "DEVICE-5"; reads and writes may replace it below, the COV request uses
                        // it as formed here.
                        string OID = CommandLine["B"] + "-" + CommandLine["I"];
                        if (confirmedCOV == null)
                        {
                            if (CommandLine["V"] != null)
                            {
                                float convertedValue = 0;
                                // A non-numeric /V is not written; the run ends with an error.
                                if (!float.TryParse(CommandLine["V"], out convertedValue))
                                {
                                    Console.WriteLine("ERROR Write Value " + CommandLine["V"] + " is not a number");
                                    // The driver is already open at this point, so it is closed
                                    // before the early return.
                                    bacnetDriver.Close();
                                    return;
                                }
                                // Dashed types are shortened, e.g. /B=ANALOG-INPUT /I=3 gives
                                // "AI-3"; only the first two dash-separated parts are used.
                                if (CommandLine["B"].Contains("-"))
                                {
                                    OID = getConvertedObjectID(CommandLine["B"].Split('-')[0], CommandLine["B"].Split('-')[1], CommandLine["I"]);
                                }
                                // The property name gets a "PROP_" prefix, so /R takes the name
                                // without it, as listed by printHELP.
                                bacnetDriver.WriteProperty(OID, "PROP_" + CommandLine["R"], convertedValue);

                                Console.WriteLine("Value " + convertedValue.ToString() + " sent");
                            }
                            else
                            {
                                if (CommandLine["B"].Contains("-"))
                                {
                                    OID = getConvertedObjectID(CommandLine["B"].Split('-')[0], CommandLine["B"].Split('-')[1], CommandLine["I"]);
                                }
                                string readValue = "";
                                // /A is an optional array index, passed to the driver as the
                                // string given.
                                if (CommandLine["A"] == null)
                                {
                                    readValue = bacnetDriver.ReadPropertyAsString(OID, "PROP_" + CommandLine["R"]);
                                }
                                else
                                {
                                    readValue = bacnetDriver.ReadPropertyAsString(OID, "PROP_" + CommandLine["R"], CommandLine["A"]);
                                }
                                Console.WriteLine(readValue);
                            }
                        }
                        else //start coV
                        {
                            bool confirmedSetting = false;
                            // TryParse accepts only true or false, in any letter case; anything
                            // else, e.g. "yes", leaves an unconfirmed subscription.
                            bool.TryParse(CommandLine["confirmedCOV"], out confirmedSetting);
                            int lifetimeSetting = 180;
                            // TryParse sets the out value to 0 when it fails, so 180 seconds is
                            // reassigned here; a missing /covTimeout is null and also falls back
                            // to 180.
                            if (!int.TryParse(CommandLine["covTimeout"], out lifetimeSetting))
                            {
                                lifetimeSetting = 180;
                            }
                            bacnetDriver.subscribeCOVRequest(OID, confirmedSetting, lifetimeSetting);
                        }
                        // Reached after a read, a write or a COV request, so the driver is
                        // released on every path that got this far.
                        bacnetDriver.Close();
                    }
                }
            }
        }

        ///loops through all of the enums in BACnetDoor Protocol Driver to create the list on the Help screen
        private static void printHELP()
        {
            Console.WriteLine(" /B=, Object Type");
            Console.WriteLine("      ANALOG-INPUT");
            Console.WriteLine("      ANALOG-OUTPUT");
            Console.WriteLine("      ANALOG-VALUE");
            Console.WriteLine("      BINARY-INPUT");
            Console.WriteLine("      BINARY-OUTPUT");
            Console.WriteLine("      BINARY-VALUE");
            Console.WriteLine("      MULTISTATE-INPUT");
            Console.WriteLine("      MULTISTATE-OUTPUT");
            Console.WriteLine("      MULTISTATE-VALUE");
            Console.WriteLine("      DEVICE");
            Console.WriteLine(" /R=, Property ID");
            foreach (int val in Enum.GetValues(typeof(LxBacnetDriver.BACNET_PROPERTY_ID)))
            {
                string tempName = Enum.GetName(typeof(LxBacnetDriver.BACNET_PROPERTY_ID), val);
                // Substring(5) drops the five-character "PROP_" prefix, so the listed names are
                // the form /R expects, since Main adds the prefix back.
                Console.WriteLine("      " + tempName.Substring(5));
            }
            Console.WriteLine(" To Subscribe to COV Notifications the following is used");
            Console.WriteLine(" in addition to IP, B and I");
            Console.WriteLine(" /confirmedCOV=, True or False (optional)");
            Console.WriteLine(" /covTimeout=,  seconds (optional)");
        }

        /// <summary>
        /// Maps the first part to B, A or M and the second to I, O or V, then appends "-" and the
        /// instance, e.g. ("MULTISTATE", "VALUE", "7") gives "MV-7"; matching is case-sensitive and
        /// an unmatched part adds nothing, so ("DEVICE", "X", "1") gives "-1".
        /// </summary>
        private static String getConvertedObjectID(string bacType, string objType, string instance)
        {
            string converted = "";

            switch (bacType)
            {
                case "BINARY":
                    converted = "B";
                    break;
                case "ANALOG":
                    converted = "A";
                    break;
                case "MULTISTATE":
                    converted = "M";
                    break;
            }

            switch (objType)
            {
                case "INPUT":
                    converted += "I";
                    break;
                case "OUTPUT":
                    converted += "O";
                    break;
                case "VALUE":
                    converted += "V";
                    break;
            }

            converted += "-";
            converted += instance;

            return converted;
        }

        private static void writeErrorMessage(string missing)
        {
            // An empty string means no option was reported missing, which happens only when Main
            // got no arguments, so the banner is printed instead of an error.
            if (missing == "")
            {
                Console.WriteLine("BACnet UDP Command Line Read / Write Tool");
            }
            else
            {
                Console.WriteLine("ERROR Missing " + missing);
            }
            // The option list follows both the banner and the error line, so every validation
            // failure also shows full usage.
            Console.WriteLine("OPTIONS:");
            Console.WriteLine(" /IP=, IP Address");
            Console.WriteLine(" /P=, Send To Port (optional)");
            Console.WriteLine(" /B=, Object Type");

            Console.WriteLine("      ANALOG-INPUT");
            Console.WriteLine("      ANALOG-OUTPUT");
            Console.WriteLine("      ANALOG-VALUE");
            Console.WriteLine("      BINARY-INPUT");
            Console.WriteLine("      BINARY-OUTPUT");
            Console.WriteLine("      BINARY-VALUE");
            Console.WriteLine("      MULTISTATE-INPUT");
            Console.WriteLine("      MULTISTATE-OUTPUT");
            Console.WriteLine("      MULTISTATE-VALUE");

            Console.WriteLine(" /I=, Instance Number");
            Console.WriteLine(" /R=, Property ID");
            Console.WriteLine(" /A=, Array Number (optional)");
            Console.WriteLine(" /V=, Write Value, if present a write will occur (optional)");
            Console.WriteLine(" /T=, Timeout in milliseconds (optional)");
            Console.WriteLine(" To Subscribe to COV Notifications the following is used");
            Console.WriteLine(" in addition to IP, B and I");
            Console.WriteLine(" /confirmedCOV=, True or False (optional)");
            Console.WriteLine(" /covTimeout=,  seconds (optional)");
        }
    }
}
