/*
 * Reads or writes one BACnet object property over UDP from the command line. Main handles the
 * no-argument and help cases, parses the switches, requires /IP, /B, /I and /R, and takes the port
 * from /P or defaults it to 47808. It then builds the driver and either writes a float when /V is
 * given or reads the property and prints it as a string. Object types containing a dash are
 * shortened by getConvertedObjectID, and the property name gets a "PROP_" prefix before it reaches
 * the driver.
 */
using System;
using Talvelor.MG.AutoTest.ProtocolDrivers;

namespace bacnetConsole
{
    class Program
    {
        /// <summary>
        /// Assigned only after every required switch is present, so the earlier returns have no
        /// driver to close.
        /// </summary>
        static LxBacnetDriver bacnetDriver;

        static void Main(string[] args)
        {
            string port = "47808";

            if (args.Length == 0)
            {
                writeErrorMessage("");
                return;
            }
            else
            {
                // Arguments are joined with no separator, so the case-insensitive help check below
                // finds the text inside any argument.
                string argsCombined = "";
                for (int i = 0; i < args.Length; i++)
                {
                    argsCombined += args[i];
                }

                if (argsCombined.ToUpper().Contains("--HELP") || argsCombined.ToUpper().Contains("-HELP"))
                {
                    printHELP();
                    return;
                }
            }

            // A switch missing from the command line reads back as null from this indexer, which
            // each check below relies on.
            CommandLine.Utility.Arguments arguments = new CommandLine.Utility.Arguments(args);

            if (arguments["IP"] == null)
            {
                writeErrorMessage("IP Address");
                return;
            }

            if (arguments["P"] == null)
            {
                Console.WriteLine("No port provided, the default BACnet port will be used : 47808");
            }
            else
            {
                port = arguments["P"];
            }

            if (arguments["B"] == null)
            {
                writeErrorMessage("Object Type");
                return;
            }

            if (arguments["I"] == null)
            {
                writeErrorMessage("Instance Number");
                return;
            }

            if (arguments["R"] == null)
            {
                writeErrorMessage("Property ID");
                return;
            }

            try
            {
                // /T is taken as milliseconds. Any exception in this block, including non-numeric
                // /P or /T text, ends with the same port message.
                if (arguments["T"] != null)
                {
                    bacnetDriver = new LxBacnetDriver(arguments["IP"], Convert.ToInt32(port), TimeSpan.FromMilliseconds(Convert.ToDouble(arguments["T"])));
                }
                else
                {
                    bacnetDriver = new LxBacnetDriver(arguments["IP"], Convert.ToInt32(port));
                }
            }
            catch
            {
                Console.WriteLine("There was an error initilizing the BACnet driver, another process might be using the BACnet port");
                return;
            }

            // Used as is when /B has no dash, e.g. /B=DEVICE /I=5 gives "DEVICE-5".
            string objID = arguments["B"]+"-"+arguments["I"];

            if (arguments["V"] != null)
            {
                // If /V is not a valid float, nothing is written and the run ends with an error.
                float val = 0.0f;
                if (!float.TryParse(arguments["V"],out val))
                {
                    Console.WriteLine("ERROR Write Value " + arguments["V"] + " is not a number");
                    // The driver is already open here, so it is closed before leaving.
                    bacnetDriver.Close();
                    return;
                }

                if (arguments["B"].Contains("-"))
                {
                    // Only the first two dash-separated parts are used, e.g. /B=ANALOG-INPUT /I=3
                    // gives "AI-3".
                    objID = getConvertedObjectID(arguments["B"].Split('-')[0], arguments["B"].Split('-')[1], arguments["I"]);
                }

                // /R=NAME reaches the driver as "PROP_NAME".
                bacnetDriver.WriteProperty(objID, "PROP_"+arguments["R"], val);
                Console.WriteLine("Value " + val.ToString() + " sent");
            }
            else
            {
                if (arguments["B"].Contains("-"))
                {
                    objID = getConvertedObjectID(arguments["B"].Split('-')[0], arguments["B"].Split('-')[1], arguments["I"]);
                }

                string read = bacnetDriver.ReadPropertyAsString(objID, "PROP_" + arguments["R"]);
                Console.WriteLine(read);
            }
            // Reached after either a write or a read returns.
            bacnetDriver.Close();
        }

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
            // Substring(5) drops five characters, the length of "PROP_", so the listed names match
            // what /R takes before Main adds that prefix back.
            foreach (var value in Enum.GetValues(typeof(LxBacnetDriver.BACNET_PROPERTY_ID)))
            {
                string name = Enum.GetName(typeof(LxBacnetDriver.BACNET_PROPERTY_ID), value);
                Console.WriteLine("      " + name.Substring(5));
            }
        }

        /// <summary>
        /// Matching is case-sensitive. An unknown first part adds no letter and an unknown second
        /// part adds nothing, e.g. ("MULTISTATE", "VALUE", "7") gives "MV-7" and ("FOO", "BAR",
        /// "1") gives "-1".
        /// </summary>
        static private string getConvertedObjectID(string bacType, string objType, string instance)
        {
            string newObjID = "";
            switch (bacType)
            {
                case "BINARY":
                    newObjID = "B";
                    break;
                case "ANALOG":
                    newObjID = "A";
                    break;
                case "MULTISTATE":
                    newObjID = "M";
                    break;
            }

            switch (objType)
            {
                case "INPUT":
                    newObjID += "I";
                    break;
                case "OUTPUT":
                    newObjID += "O";
                    break;
                case "VALUE":
                    newObjID += "V";
                    break;

            }

            // The dash and instance are always appended, whatever the switches matched.
            newObjID += "-";
            newObjID += instance;
            return newObjID;
        }

        /// <summary>
        /// An empty string selects the tool banner, any other text names the missing switch, and
        /// both then print the options list.
        /// </summary>
        static private void writeErrorMessage(string missing)
        {
            if(missing=="")
                Console.WriteLine("BACnet UDP Command Line Read / Write Tool");
            else
                Console.WriteLine("ERROR Missing "+missing);
            Console.WriteLine("OPTIONS:");
            Console.WriteLine(" /IP=, IP Address");
            Console.WriteLine(" /P=, Send To Port");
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
            Console.WriteLine(" /V=, Write Value, if present a write will occur");
            Console.WriteLine(" /T=, Timeout in milliseconds");
        }

    }
}
