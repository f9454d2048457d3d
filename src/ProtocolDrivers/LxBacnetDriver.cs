// BACnet/IP client (ASHRAE 135, Annex J) for the console: ReadProperty, WriteProperty and SubscribeCOV,
// each a confirmed request to one device in a BVLC Original-Unicast-NPDU over UDP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talvelor.MG.AutoTest.ProtocolDrivers
{
    /// <summary>
    /// Talks to the BACnet/IP device at ip:port. Object ids are "type-instance", the type in short form
    /// (AV), DEVICE or long form (ANALOG-VALUE); property names are BACNET_PROPERTY_ID names.
    /// </summary>
    public class LxBacnetDriver
    {
        /// <summary>
        /// The properties that the standard gives the object types the console names, by their numbers.
        /// </summary>
        public enum BACNET_PROPERTY_ID
        {
            /// <summary>
            /// Names are matched exactly, PROP_ prefix included, by ObjectAndProperty, and
            /// Notification prints them with those five characters cut off; the numbers are what go
            /// on the wire.
            /// </summary>
            PROP_ACKED_TRANSITIONS = 0,
            PROP_ACTIVE_TEXT = 4,
            PROP_ACTIVE_VT_SESSIONS = 5,
            PROP_ALARM_VALUE = 6,
            PROP_ALARM_VALUES = 7,
            PROP_APDU_SEGMENT_TIMEOUT = 10,
            PROP_APDU_TIMEOUT = 11,
            PROP_APPLICATION_SOFTWARE_VERSION = 12,
            PROP_CHANGE_OF_STATE_COUNT = 15,
            PROP_CHANGE_OF_STATE_TIME = 16,
            PROP_NOTIFICATION_CLASS = 17,
            PROP_COV_INCREMENT = 22,
            PROP_DAYLIGHT_SAVINGS_STATUS = 24,
            PROP_DEADBAND = 25,
            PROP_DESCRIPTION = 28,
            PROP_DEVICE_ADDRESS_BINDING = 30,
            PROP_DEVICE_TYPE = 31,
            PROP_ELAPSED_ACTIVE_TIME = 33,
            PROP_EVENT_ENABLE = 35,
            PROP_EVENT_STATE = 36,
            PROP_FAULT_VALUES = 39,
            PROP_FEEDBACK_VALUE = 40,
            PROP_FIRMWARE_REVISION = 44,
            PROP_HIGH_LIMIT = 45,
            PROP_INACTIVE_TEXT = 46,
            PROP_LIMIT_ENABLE = 52,
            PROP_LOCAL_DATE = 56,
            PROP_LOCAL_TIME = 57,
            PROP_LOCATION = 58,
            PROP_LOW_LIMIT = 59,
            PROP_MAX_APDU_LENGTH_ACCEPTED = 62,
            PROP_MAX_INFO_FRAMES = 63,
            PROP_MAX_MASTER = 64,
            PROP_MAX_PRES_VALUE = 65,
            PROP_MINIMUM_OFF_TIME = 66,
            PROP_MINIMUM_ON_TIME = 67,
            PROP_MIN_PRES_VALUE = 69,
            PROP_MODEL_NAME = 70,
            PROP_NOTIFY_TYPE = 72,
            PROP_NUMBER_OF_APDU_RETRIES = 73,
            PROP_NUMBER_OF_STATES = 74,
            PROP_OBJECT_IDENTIFIER = 75,
            PROP_OBJECT_LIST = 76,
            PROP_OBJECT_NAME = 77,
            PROP_OBJECT_TYPE = 79,
            PROP_OUT_OF_SERVICE = 81,
            PROP_POLARITY = 84,
            PROP_PRESENT_VALUE = 85,
            PROP_PRIORITY_ARRAY = 87,
            PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED = 96,
            PROP_PROTOCOL_SERVICES_SUPPORTED = 97,
            PROP_PROTOCOL_VERSION = 98,
            PROP_RELIABILITY = 103,
            PROP_RELINQUISH_DEFAULT = 104,
            PROP_RESOLUTION = 106,
            PROP_SEGMENTATION_SUPPORTED = 107,
            PROP_STATE_TEXT = 110,
            PROP_STATUS_FLAGS = 111,
            PROP_SYSTEM_STATUS = 112,
            PROP_TIME_DELAY = 113,
            PROP_TIME_OF_ACTIVE_TIME_RESET = 114,
            PROP_TIME_OF_STATE_COUNT_RESET = 115,
            PROP_TIME_SYNCHRONIZATION_RECIPIENTS = 116,
            PROP_UNITS = 117,
            PROP_UPDATE_INTERVAL = 118,
            PROP_UTC_OFFSET = 119,
            PROP_VENDOR_IDENTIFIER = 120,
            PROP_VENDOR_NAME = 121,
            PROP_VT_CLASSES_SUPPORTED = 122,
            PROP_EVENT_TIME_STAMPS = 130,
            PROP_PROTOCOL_REVISION = 139,
            PROP_ACTIVE_COV_SUBSCRIPTIONS = 152,
            PROP_BACKUP_FAILURE_TIMEOUT = 153,
            PROP_CONFIGURATION_FILES = 154,
            PROP_DATABASE_REVISION = 155,
            PROP_LAST_RESTORE_TIME = 157,
            PROP_MAX_SEGMENTS_ACCEPTED = 167,
            PROP_PROFILE_NAME = 168,
            PROP_ALIGN_INTERVALS = 193,
            PROP_INTERVAL_OFFSET = 195,
            PROP_LAST_RESTART_REASON = 196,
            PROP_RESTART_NOTIFICATION_RECIPIENTS = 202,
            PROP_TIME_OF_DEVICE_RESTART = 203,
            PROP_TIME_SYNCHRONIZATION_INTERVAL = 204,
            PROP_UTC_TIME_SYNCHRONIZATION_RECIPIENTS = 206,
            PROP_STRUCTURED_OBJECT_LIST = 209,
            PROP_BACKUP_AND_RESTORE_STATE = 338,
            PROP_BACKUP_PREPARATION_TIME = 339,
            PROP_RESTORE_COMPLETION_TIME = 340,
            PROP_RESTORE_PREPARATION_TIME = 341,
            PROP_EVENT_MESSAGE_TEXTS = 351,
            PROP_EVENT_MESSAGE_TEXTS_CONFIG = 352,
            PROP_EVENT_DETECTION_ENABLE = 353,
            PROP_EVENT_ALGORITHM_INHIBIT = 354,
            PROP_EVENT_ALGORITHM_INHIBIT_REF = 355,
            PROP_TIME_DELAY_NORMAL = 356,
            PROP_RELIABILITY_EVALUATION_INHIBIT = 357,
            PROP_PROPERTY_LIST = 371,
            PROP_SERIAL_NUMBER = 372,
            PROP_INTERFACE_VALUE = 387,
            PROP_FAULT_HIGH_LIMIT = 388,
            PROP_FAULT_LOW_LIMIT = 389,
            PROP_COMMAND_TIME_ARRAY = 430,
            PROP_CURRENT_COMMAND_PRIORITY = 431,
            PROP_LAST_COMMAND_TIME = 432,
            PROP_VALUE_SOURCE = 433,
            PROP_VALUE_SOURCE_ARRAY = 434,
            PROP_ACTIVE_COV_MULTIPLE_SUBSCRIPTIONS = 481,
            PROP_DEPLOYED_PROFILE_LOCATION = 484,
            PROP_PROFILE_LOCATION = 485,
            PROP_TAGS = 486
        }

        /// <summary>
        /// Numbered by position from 0, so the error class a device sends casts straight to a name,
        /// such as 1 to OBJECT; a number past the list prints as digits.
        /// </summary>
        enum ErrorClass { DEVICE, OBJECT, PROPERTY, RESOURCES, SECURITY, SERVICES, VT, COMMUNICATION }

        /// <summary>
        /// Only the listed codes get names; any other code a device sends prints as its number in
        /// Request's exception text.
        /// </summary>
        enum ErrorCode
        {
            OTHER = 0, CONFIGURATION_IN_PROGRESS = 2, DEVICE_BUSY = 3, INCONSISTENT_PARAMETERS = 7,
            INVALID_DATA_TYPE = 9, MISSING_REQUIRED_PARAMETER = 16, NO_SPACE_TO_ADD_LIST_ELEMENT = 19,
            NO_SPACE_TO_WRITE_PROPERTY = 20, READ_ACCESS_DENIED = 27, SERVICE_REQUEST_DENIED = 29,
            UNKNOWN_OBJECT = 31, UNKNOWN_PROPERTY = 32, VALUE_OUT_OF_RANGE = 37, WRITE_ACCESS_DENIED = 40,
            CHARACTER_SET_NOT_SUPPORTED = 41, INVALID_ARRAY_INDEX = 42, COV_SUBSCRIPTION_FAILED = 43,
            NOT_COV_PROPERTY = 44, OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED = 45, DATATYPE_NOT_SUPPORTED = 47,
            DUPLICATE_NAME = 48, PROPERTY_IS_NOT_AN_ARRAY = 50, INVALID_VALUE_IN_THIS_STATE = 138
        }

        /// <summary>
        /// Reject and abort reasons are also numbered by position from 0, and Request casts each
        /// from a single reply octet.
        /// </summary>
        enum RejectReason
        {
            OTHER, BUFFER_OVERFLOW, INCONSISTENT_PARAMETERS, INVALID_PARAMETER_DATA_TYPE, INVALID_TAG,
            MISSING_REQUIRED_PARAMETER, PARAMETER_OUT_OF_RANGE, TOO_MANY_ARGUMENTS, UNDEFINED_ENUMERATION,
            UNRECOGNIZED_SERVICE
        }

        enum AbortReason
        {
            OTHER, BUFFER_OVERFLOW, INVALID_APDU_IN_THIS_STATE, PREEMPTED_BY_HIGHER_PRIORITY_TASK,
            SEGMENTATION_NOT_SUPPORTED, SECURITY_ERROR, INSUFFICIENT_SECURITY, WINDOW_SIZE_OUT_OF_RANGE,
            APPLICATION_EXCEEDED_REPLY_TIME, OUT_OF_RESOURCES, TSM_TIMEOUT, APDU_TOO_LONG
        }

        // Object type names, indexed by the type's number.
        static readonly string[] ShortTypes = { "AI", "AO", "AV", "BI", "BO", "BV", null, null, "DEVICE", null, null, null, null, "MI", "MO", null, null, null, null, "MV" };
        /// <summary>
        /// Kept aligned with ShortTypes, so one index gives the same type number in either form;
        /// null entries never match, because IndexOf is always given a non-null string.
        /// </summary>
        static readonly string[] LongTypes = { "ANALOG-INPUT", "ANALOG-OUTPUT", "ANALOG-VALUE", "BINARY-INPUT", "BINARY-OUTPUT", "BINARY-VALUE", null, null, "DEVICE", null, null, null, null, "MULTISTATE-INPUT", "MULTISTATE-OUTPUT", null, null, null, null, "MULTISTATE-VALUE" };

        /// <summary>
        /// Service choice numbers as they appear in the APDU; a confirmed request carries its
        /// choice in the fourth octet, an unconfirmed one in the second.
        /// </summary>
        const byte ServiceConfirmedCovNotification = 1, ServiceSubscribeCov = 5, ServiceReadProperty = 12, ServiceWriteProperty = 15;
        const byte ServiceUnconfirmedCovNotification = 2;
        /// <summary>
        /// The same subscriber process identifier goes into every SubscribeCOV this driver sends.
        /// </summary>
        const uint SubscriberProcessId = 1;
        // What Tag gives as the length of a context opening or closing tag.
        const int OpeningTag = -1, ClosingTag = -2;

        /// <summary>
        /// The only endpoint requests go to, and the only sender Receive accepts datagrams from.
        /// </summary>
        readonly IPEndPoint device;
        readonly TimeSpan timeout;
        /// <summary>
        /// Bound to port 0, so the OS picks a free local port; this one socket sends every request
        /// and receives every reply and notification.
        /// </summary>
        readonly UdpClient udp;
        /// <summary>
        /// Invoke id of the next confirmed request; it starts at 0 and Request advances it, so each
        /// request can be matched to its own reply.
        /// </summary>
        byte invokeId;

        /// <summary>
        /// Waits up to 3000 ms for each reply.
        /// </summary>
        public LxBacnetDriver(string ip, int port) : this(ip, port, TimeSpan.FromMilliseconds(3000))
        {
        }

        public LxBacnetDriver(string ip, int port, TimeSpan timeout)
        {
            // IPAddress.Parse throws FormatException on text that is not an IP address, so a bad
            // address fails here before any socket is opened.
            device = new IPEndPoint(IPAddress.Parse(ip), port);
            this.timeout = timeout;
            udp = new UdpClient(0);
        }

        /// <summary>
        /// Reads the whole property, with no array index.
        /// </summary>
        public string ReadPropertyAsString(string objectId, string propertyName)
        {
            return ReadPropertyAsString(objectId, propertyName, null);
        }

        /// <summary>The value as text; the elements of an array or list are joined by ", ".</summary>
        public string ReadPropertyAsString(string objectId, string propertyName, string arrayIndex)
        {
            // Throws ArgumentException before anything is sent if the object id or property name
            // is unknown.
            List<byte> request = ObjectAndProperty(ParseObjectId(objectId), propertyName);
            if (arrayIndex != null)
            {
                // Optional context tag 2 holds the array index; index 0 gives an array's length,
                // as in the OBJECT_LIST read that returns 10.
                Tagged(request, 0x28, uint.Parse(arrayIndex, CultureInfo.InvariantCulture));
            }
            // p points just past the ack's service choice, at its first parameter.
            byte[] d = Request(ServiceReadProperty, request, out int p);
            // The ack repeats the object, property and index; the value follows in tag 3.
            for (int len; Tag(d, ref p, out _, out len) != 3 || len != OpeningTag; p += len)
            {
            }
            // Worked example: an ack for AV-1 PRESENT_VALUE holding 0C 00800001 19 55 3E 44
            // 41AC0000 3F skips tags 0 and 1 and stops past the 3E. The loop's p += len runs only
            // for tags it skips, so p is left just past the opening tag. Values then reads the
            // Real 41AC0000 as 21.5, and the 3F ends it.
            return Values(d, ref p);
        }

        /// <summary>Writes the value as the type the object's present value holds, with no priority.</summary>
        public void WriteProperty(string objectId, string propertyName, float value)
        {
            // The upper 10 bits are the object type, tested below to pick the value's encoding.
            uint id = ParseObjectId(objectId);
            List<byte> request = ObjectAndProperty(id, propertyName);
            // 0x3E and 0x3F open and close context tag 3, the property value; no priority tag is
            // added after it.
            request.Add(0x3E);
            switch (id >> 22)
            {
                // Binary input, output and value take an Enumerated (application tag 9); the float
                // is truncated toward zero, so 1.0 is sent as 91 01.
                case 3: case 4: case 5:
                    Tagged(request, 0x90, (uint)value);
                    break;
                // Multi-state input, output and value take an Unsigned (application tag 2).
                case 13: case 14: case 19:
                    Tagged(request, 0x20, (uint)value);
                    break;
                // Every other type takes a Real: the float's IEEE 754 bits in 4 octets, so 42.5 is
                // sent as 44 42 2A 00 00.
                default:
                    Tagged(request, 0x40, (uint)BitConverter.SingleToInt32Bits(value), 4);
                    break;
            }
            request.Add(0x3F);
            // A Simple-ACK is the expected reply; errors, rejects and aborts surface as exceptions
            // from Request.
            Request(ServiceWriteProperty, request, out _);
        }

        /// <summary>
        /// Subscribes to the object's changes, then prints a line for each notification until the
        /// lifetime ends, answering confirmed ones.
        /// </summary>
        public void subscribeCOVRequest(string objectId, bool confirmed, int lifetimeSeconds)
        {
            // Context tags 0 to 3 in order: process id, monitored object (4 octets), the
            // issue-confirmed flag as 1 or 0, and the lifetime in seconds.
            var request = new List<byte>();
            Tagged(request, 0x08, SubscriberProcessId);
            Tagged(request, 0x18, ParseObjectId(objectId), 4);
            Tagged(request, 0x28, confirmed ? 1u : 0u);
            Tagged(request, 0x38, (uint)lifetimeSeconds);
            // Datagrams that reach the socket while Request waits for this ack are read and
            // dropped there, so only notifications received after it are printed.
            Request(ServiceSubscribeCov, request, out _);
            // The listen window is measured from the ack, not from the send.
            DateTime end = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
            // Receive returns -1 once end passes, which is the only way this loop ends; a timeout
            // in Request above throws instead.
            for (int p; (p = Receive(end, out byte[] d)) >= 0;)
            {
                // A Confirmed-Request keeps its service choice in the fourth octet, after the
                // type, the size octet and the invoke id; an Unconfirmed-Request keeps it in the
                // second.
                bool isConfirmed = d[p] >> 4 == 0 && d[p + 3] == ServiceConfirmedCovNotification;
                if (isConfirmed || (d[p] >> 4 == 1 && d[p + 1] == ServiceUnconfirmedCovNotification))
                {
                    // Parameters start right after the service choice: offset 4 for confirmed, 2
                    // for unconfirmed.
                    Console.WriteLine(Notification(d, p + (isConfirmed ? 4 : 2)));
                }
                if (isConfirmed)
                {
                    // A Simple-ACK (type 2) echoing the notification's invoke id, sent with NPDU
                    // control 0 because it expects no reply; other confirmed requests get no
                    // answer.
                    Send(new byte[] { 0x20, d[p + 2], ServiceConfirmedCovNotification }, 0x00);
                }
            }
        }

        public void Close()
        {
            // Releases the socket; requests made after this fail on the closed UdpClient.
            udp.Close();
        }

        // Sends a confirmed request and waits for the reply with its invoke id; p is then just past
        // the service choice of a Complex-ACK.
        byte[] Request(byte service, List<byte> parameters, out int p)
        {
            // Post-increment: this request uses the current id and the next gets one more, so a
            // late reply to an earlier request no longer matches. The 0x00 octet below marks an
            // unsegmented Confirmed-Request, and NPDU control 0x04 marks that a reply is expected.
            byte id = invokeId++;
            // Unsegmented, up to 1476 octets accepted in the reply.
            Send(new byte[] { 0x00, 0x05, id, service }.Concat(parameters), 0x04);
            // One deadline covers the whole wait, so skipped datagrams do not extend it.
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                p = Receive(end, out byte[] d);
                if (p < 0)
                {
                    throw new TimeoutException("No BACnet reply from " + device + " within " + timeout.TotalMilliseconds + " ms");
                }
                // d[p + 1] is the invoke id in every ack, error, reject and abort; replies to
                // other ids are skipped and the wait goes on.
                if (d[p + 1] != id)
                {
                    continue;
                }
                // The high nibble of the first APDU octet is the PDU type; a type with no case
                // below, such as a request from the device, is skipped.
                switch (d[p] >> 4)
                {
                    // Simple-ACK has no data, so p is left at the APDU's first octet.
                    case 2:
                        return d;
                    // Unsegmented Complex-ACK: type, invoke id and service choice take three
                    // octets.
                    case 3:
                        p += 3;
                        return d;
                    // Error PDU: after the type, invoke id and service choice come an Enumerated
                    // error class and an error code, each sized by Tag; class 1 with code 31 gives
                    // OBJECT/UNKNOWN_OBJECT.
                    case 5:
                        int q = p + 3;
                        Tag(d, ref q, out _, out int len);
                        var errorClass = (ErrorClass)Unsigned(d, q, len);
                        q += len;
                        Tag(d, ref q, out _, out len);
                        throw new Exception("BACnet error " + errorClass + "/" + (ErrorCode)Unsigned(d, q, len) + " from " + device);
                    // Reject and Abort carry a single reason octet after the invoke id.
                    case 6:
                        throw new Exception("BACnet reject " + (RejectReason)d[p + 2] + " from " + device);
                    case 7:
                        throw new Exception("BACnet abort " + (AbortReason)d[p + 2] + " from " + device);
                }
            }
        }

        void Send(IEnumerable<byte> apdu, byte npduControl)
        {
            // BVLC type 0x81 and function 0x0A (Original-Unicast-NPDU), a two-octet length filled
            // in below, then NPDU version 1 and the control octet, with no addresses.
            var frame = new List<byte> { 0x81, 0x0A, 0, 0, 0x01, npduControl };
            frame.AddRange(apdu);
            // Big-endian length of the whole frame, this 4-octet header included; a ReadProperty
            // of AV-1 PRESENT_VALUE is 6 + 4 + 7 = 17 octets, so 00 11.
            frame[2] = (byte)(frame.Count >> 8);
            frame[3] = (byte)frame.Count;
            udp.Send(frame.ToArray(), frame.Count, device);
        }

        // Waits for the next BACnet/IP datagram from the device: the offset of its APDU in d, or -1
        // when the time is up.
        int Receive(DateTime end, out byte[] d)
        {
            while (true)
            {
                // d is null whenever -1 is returned.
                d = null;
                // Rounded up, so a remainder under 1 ms still waits instead of counting as no time
                // left.
                int ms = (int)Math.Ceiling((end - DateTime.UtcNow).TotalMilliseconds);
                // Checked before ReceiveTimeout is set, because a timeout of 0 would make the
                // receive wait forever.
                if (ms <= 0)
                {
                    return -1;
                }
                udp.Client.ReceiveTimeout = ms;
                IPEndPoint from = null;
                try
                {
                    d = udp.Receive(ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    // A receive timeout arrives as a SocketException with TimedOut; other socket
                    // errors propagate.
                    return -1;
                }
                // d[5] is the NPDU control octet, and the NPDU's optional fields start at 6, right
                // after version and control.
                int control = d[5], p = 6;
                // Datagrams from any other endpoint, without the BVLC type octet, or carrying a
                // network-layer message (control bit 7) are dropped, and the wait resumes with the
                // time left.
                if (!from.Equals(device) || d[0] != 0x81 || (control & 0x80) != 0)
                {
                    continue;
                }
                // Skip the NPDU's destination and source addresses, and the hop count that comes with a destination.
                if ((control & 0x20) != 0) p += 3 + d[p + 2];
                // Each address is a 2-octet network number, a 1-octet length and that many address
                // octets, hence 3 + length; a source with a 6-octet address moves p by 9.
                if ((control & 0x08) != 0) p += 3 + d[p + 2];
                // The hop count follows the source address, so it is skipped last.
                if ((control & 0x20) != 0) p++;
                return p;
            }
        }

        // Context tags 0 (the object) and 1 (the property) that ReadProperty and WriteProperty begin with.
        static List<byte> ObjectAndProperty(uint objectId, string propertyName)
        {
            // The generic Enum.TryParse is case-sensitive and also accepts a number such as "85",
            // which IsDefined must then find among the listed properties.
            if (!Enum.TryParse(propertyName, out BACNET_PROPERTY_ID property) || !Enum.IsDefined(property))
            {
                throw new ArgumentException("Unknown BACnet property: " + propertyName);
            }
            var request = new List<byte>();
            // The object id always takes 4 octets; the property takes as few as its number needs.
            Tagged(request, 0x08, objectId, 4);
            Tagged(request, 0x18, (uint)property);
            return request;
        }

        // "AV-1", "ANALOG-VALUE-1" or "DEVICE-1" as a BACnet object identifier: type << 22 | instance.
        static uint ParseObjectId(string objectId)
        {
            // Splits at the last dash, so long names keep their inner dashes: in "ANALOG-VALUE-1"
            // the dash at 12 gives type "ANALOG-VALUE" and instance "1". With no dash, or a
            // leading one as in "-3", the type is empty and matches nothing.
            int dash = Math.Max(objectId.LastIndexOf('-'), 0);
            string type = objectId.Substring(0, dash);
            // Short names are tried first; the index in either array is the type number.
            int number = Array.IndexOf(ShortTypes, type);
            if (number < 0)
            {
                number = Array.IndexOf(LongTypes, type);
            }
            // The instance must fit in 22 bits, from 0 to 4194303.
            if (number < 0 || !uint.TryParse(objectId.Substring(dash + 1), out uint instance) || instance > 0x3FFFFF)
            {
                throw new ArgumentException("Unknown BACnet object id: " + objectId);
            }
            // AV-1 gives 2 << 22 | 1 = 0x00800001.
            return (uint)number << 22 | instance;
        }

        static string ObjectIdText(uint objectId)
        {
            uint type = objectId >> 22;
            // Types with no short name print as their number, and the instance is masked to 22
            // bits, so type 10 instance 5 reads "10-5".
            return ((type < ShortTypes.Length ? ShortTypes[type] : null) ?? type.ToString()) + "-" + (objectId & 0x3FFFFF);
        }

        // One tag (head: its number and class) with an unsigned value in at least minLength octets.
        static void Tagged(List<byte> request, int head, uint value, int minLength = 1)
        {
            // n grows while higher octets are non-zero, capped at 4: 85 needs 1 octet, 300 needs
            // 2.
            int n = minLength;
            while (n < 4 && value >> (8 * n) != 0)
            {
                n++;
            }
            // n, from 1 to 4, goes in the head's low three bits as the length; head 0x18 with 300
            // gives 1A 01 2C.
            request.Add((byte)(head | n));
            for (int i = n - 1; i >= 0; i--)
            {
                request.Add((byte)(value >> (8 * i)));
            }
        }

        // Reads a tag header at p and returns its number; len is its content's length, OpeningTag or
        // ClosingTag for a context opening or closing tag, or the value itself for an application Boolean.
        static int Tag(byte[] d, ref int p, out bool context, out int len)
        {
            // The high nibble is the tag number, bit 3 the class (set for context), and the low
            // three bits the length, value or type field.
            int head = d[p++], tag = head >> 4;
            context = (head & 0x08) != 0;
            len = head & 0x07;
            // Number 15 marks an extended tag whose real number is in the next octet.
            if (tag == 15)
            {
                tag = d[p++];
            }
            // Only context tags use 6 and 7 for opening and closing; an application Boolean skips
            // both branches, so len keeps its value.
            if (context && len >= 6)
            {
                len = len == 6 ? OpeningTag : ClosingTag;
            }
            else if (len == 5)
            {
                // Length 5 means the real length follows: one octet, or 254 and 255 as escapes for
                // a 2- or 4-octet big-endian length.
                len = d[p++];
                if (len >= 254)
                {
                    int n = len == 254 ? 2 : 4;
                    len = (int)Unsigned(d, p, n);
                    p += n;
                }
            }
            return tag;
        }

        /// <summary>
        /// Reads len octets at p as a big-endian unsigned number; with len above 8 the first octets
        /// are shifted out.
        /// </summary>
        static ulong Unsigned(byte[] d, int p, int len)
        {
            ulong value = 0;
            for (int i = 0; i < len; i++)
            {
                value = value << 8 | d[p + i];
            }
            return value;
        }

        // The values up to the closing tag that ends them, joined by ", "; p is left past that tag.
        static string Values(byte[] d, ref int p)
        {
            // Called with p just past an opening tag the caller already read; depth counts
            // openings nested inside it, so only its own closing tag ends the loop.
            var values = new List<string>();
            for (int depth = 0; ;)
            {
                int tag = Tag(d, ref p, out bool context, out int len);
                if (len == OpeningTag)
                {
                    // Nested constructed values add no text of their own; their primitives go flat
                    // into the same list.
                    depth++;
                }
                else if (len == ClosingTag)
                {
                    if (depth-- == 0)
                    {
                        return string.Join(", ", values);
                    }
                }
                else if (!context && tag == 1)
                {
                    // An application Boolean has no content, so p does not move; its value came
                    // back in len.
                    values.Add(len == 1 ? "True" : "False");
                }
                else
                {
                    // Context-tagged primitives inside the value have no known type, so they are
                    // shown as hex.
                    values.Add(context ? Convert.ToHexString(d, p, len) : Value(tag, d, p, len));
                    p += len;
                }
            }
        }

        static string Value(int tag, byte[] d, int p, int len)
        {
            switch (tag)
            {
                // Application tag numbers: 0 Null, 2 Unsigned, 9 Enumerated, 3 Signed, 4 Real, 5
                // Double, 7 character string, 8 bit string, 10 Date, 11 Time, 12 object id.
                case 0:
                    return "NULL";
                case 2:
                case 9:
                    return Unsigned(d, p, len).ToString(CultureInfo.InvariantCulture);
                case 3:
                    // Shifting left and then arithmetically right sign-extends from the top
                    // content bit: one octet FE gives -2.
                    return ((long)Unsigned(d, p, len) << (64 - 8 * len) >> (64 - 8 * len)).ToString(CultureInfo.InvariantCulture);
                case 4:
                    return BitConverter.Int32BitsToSingle((int)Unsigned(d, p, 4)).ToString(CultureInfo.InvariantCulture);
                case 5:
                    return BitConverter.Int64BitsToDouble((long)Unsigned(d, p, 8)).ToString(CultureInfo.InvariantCulture);
                case 7:
                    // The first octet names the character set: 4 is UCS-2 big-endian, 5 is ISO
                    // 8859-1, and any other is read as UTF-8; the rest is the text.
                    Encoding encoding = d[p] == 4 ? Encoding.BigEndianUnicode : d[p] == 5 ? Encoding.Latin1 : Encoding.UTF8;
                    return encoding.GetString(d, p + 1, len - 1);
                case 8:
                    // The first octet counts the unused bits of the last; the bits run from the high one.
                    var bits = new StringBuilder();
                    // For STATUS_FLAGS 82 04 00, 4 unused bits leave 8 - 4 = 4 bits, printed as
                    // 0000.
                    for (int i = 0; i < (len - 1) * 8 - d[p]; i++)
                    {
                        bits.Append((d[p + 1 + i / 8] >> (7 - i % 8)) & 1);
                    }
                    return bits.ToString();
                case 10:
                    // The date octets are year since 1900, month, day and day of week; the day of
                    // week is not printed.
                    return (1900 + d[p]).ToString("D4") + "-" + d[p + 1].ToString("D2") + "-" + d[p + 2].ToString("D2");
                case 11:
                    // The time octets are hour, minute, second and hundredths; the hundredths are
                    // not printed.
                    return d[p].ToString("D2") + ":" + d[p + 1].ToString("D2") + ":" + d[p + 2].ToString("D2");
                case 12:
                    return ObjectIdText((uint)Unsigned(d, p, 4));
                default:
                    // Octet strings (tag 6) and any unlisted tag are shown as hex.
                    return Convert.ToHexString(d, p, len);
            }
        }

        // "AV-1 PRESENT_VALUE=42 STATUS_FLAGS=0000" from the parameters of a COV notification.
        static string Notification(byte[] d, int p)
        {
            // p is the first parameter, just after the service choice.
            var line = new List<string>();
            int tag, len;
            // Subscriber (0), initiating device (1), monitored object (2), time remaining (3), then the values in 4.
            while ((tag = Tag(d, ref p, out _, out len)) != 4 || len != OpeningTag)
            {
                // Only the monitored object goes into the line; the other leading parameters are
                // skipped by their length.
                if (tag == 2)
                {
                    line.Add(ObjectIdText((uint)Unsigned(d, p, len)));
                }
                p += len;
            }
            // Each value: its property (0), an array index (1), the value in 2, a priority (3).
            var property = default(BACNET_PROPERTY_ID);
            // Runs until the closing tag 4 that ends the list of values.
            while ((tag = Tag(d, ref p, out _, out len)) != 4 || len != ClosingTag)
            {
                // An opening tag here is tag 2, the value; Values consumes it through its closing
                // tag, so p is not advanced again.
                if (len == OpeningTag)
                {
                    line.Add((Enum.IsDefined(property) ? property.ToString().Substring(5) : ((int)property).ToString()) + "=" + Values(d, ref p));
                    continue;
                }
                // The property id in tag 0 is kept for the value that follows it; the array index
                // (tag 1) and priority (tag 3) are skipped by their length.
                if (tag == 0)
                {
                    property = (BACNET_PROPERTY_ID)Unsigned(d, p, len);
                }
                p += len;
            }
            // Parts are joined by spaces with the object first, as in "MV-1 PRESENT_VALUE=4
            // STATUS_FLAGS=0000".
            return string.Join(" ", line);
        }
    }
}
