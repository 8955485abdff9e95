/*
 * Decodes one captured USB Power Delivery event held in a raw byte array and turns it into display
 * text and list-view rows. The constructor stores the array and event type, then fills the
 * get-only properties: for packet events the 16-bit message header and the SOP marker, and for
 * every event a timestamp and a voltage/current pair, each read from offsets chosen by the event
 * type. The display properties (type label, brief text, colours, time, raw hex) are recomputed on
 * every get from those stored flags and fields. The breakdown methods take one 32-bit data object,
 * usually fetched with GetDataObject, and return fixed-size arrays of Field/Value/Analysis rows
 * with unused slots left null. Request objects can only be decoded against a separate
 * source-capability event, because the PDO they point to selects the RDO layout.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MinoNia
{
    /// <summary>
    /// One decoded event. The constructor is the only caller of the Analysis methods, so every
    /// private-set property keeps the value computed during construction. Callers read those
    /// properties and the string helpers; the static VDO helpers work on bare 32-bit values and
    /// need no instance.
    /// </summary>
    public class PDEvent
    {
        /// <summary>
        /// Explicit offsets put Voltage in bytes 0..3 and Current in bytes 4..7, so the struct is
        /// eight bytes, matching the eight-byte slice that AnalysisBusInfo hands to the converter.
        /// Adding or moving a field would shift how those bytes are mapped.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct BusInfo_t
        {
            [FieldOffset(0)]
            public float Voltage;
            [FieldOffset(4)]
            public float Current;
        }
        /// <summary>
        /// Filled field by field in AnalysisPacketTime rather than through the converter, so its
        /// in-memory layout does not have to match the raw timestamp bytes. MilliSec is 32 bits
        /// wide because it is assembled from four bytes.
        /// </summary>
        public struct Time
        {
            public byte Hour;
            public byte Min;
            public byte Sec;
            public UInt32 MilliSec;
        }

        /// <summary>
        /// Values 0..3 equal the two-bit type field in bits 30..31 of a PDO, which is what
        /// GetPDOType maps onto these names.
        /// </summary>
        public enum PDOType
        {
            Fixed = 0,
            Battery = 1,
            Variable = 2,
            Augmented = 3,
            Unknown = 4
        }

        /// <summary>
        /// The named values match the raw five-bit command codes compared in GetVDODescription and
        /// GetVendorDefinedMessageDataObjectListViewItems. GetVDOCommand masks with 0x1F, so its
        /// result is at most 31 and never equals Unknown (0xFF).
        /// </summary>
        public enum VDOCommand
        {
            Discover_Identity = 0x01,
            Discover_SVIDs = 0x02,
            Unknown = 0xFF
        }

        /// <summary>
        /// Values 0..3 cover every possible two-bit command type field, so GetVDOCommandType can
        /// yield all four names but never Unknown (0xFF).
        /// </summary>
        public enum VDOCommandType
        {
            REQ = 0x0,
            ACK = 0x1,
            NAK = 0x2,
            BUSY = 0x3,
            Unknown = 0xFF
        }

        /// <summary>
        /// GetCableProductType yields 0..7, so codes 1, 2, 5, 6 and 7 come out as unnamed values
        /// and Unknown (0xFF) is not produced. GetVDODescription prints the value with ToString, so
        /// an unnamed code appears as its number.
        /// </summary>
        public enum VDOCableProductType
        {
            Undefined_Cable = 0x0,
            Passive_Cable = 0x3,
            Active_Cable = 0x4,
            Unknown = 0xFF
        }

        /// <summary>
        /// The four names cover every value of the two-bit field at bits 9..10, so the voltage
        /// switch in GetVDODescription always appends a label.
        /// </summary>
        public enum VDOCableMaximumVoltage
        {
            MaxVolt_20V = 0x0,
            MaxVolt_30V = 0x1,
            MaxVolt_40V = 0x2,
            MaxVolt_50V = 0x3,
        }

        /// <summary>
        /// Only codes 1 and 2 are named. For a field value of 0 or 3 the current switch in
        /// GetVDODescription appends nothing.
        /// </summary>
        public enum VDOCableMaximumCurrent
        {
            MaxCurrent_3A = 0x1,
            MaxCurrent_5A = 0x2,
        }

        /// <summary>
        /// GetCableDataVersion masks three bits, giving 0..7. Values 3..7 have no name here and the
        /// version switch in GetVDODescription appends nothing for them.
        /// </summary>
        public enum VDOCableUSBDataVersion
        {
            USB2_Only = 0x0,
            USB3_1_Gen1 = 0x1,
            USB3_1_Gen2 = 0x2,
        }

        /// <summary>
        /// Set once by the constructor. It selects the timestamp and bus-info offsets and decides
        /// whether header and SOP decoding run at all.
        /// </summary>
        public PDEventType EventType;
        /// <summary>
        /// The caller's array, kept by the constructor. Packet events must carry at least 48 bytes
        /// (header at 0, SOP byte at 31, time at 32..39, bus info at 40..47); other events at least
        /// 16 (time at 0..7, bus info at 8..15).
        /// </summary>
        private Byte[] Packet;
        /// <summary>
        /// Wraps one captured event. Header and SOP decoding run only for Packet events; bus info
        /// and time are read for every event type, from offsets that depend on the event type.
        /// </summary>
        public PDEvent(Byte[] packet,PDEventType eventType)
        {
            // Both fields are stored before any Analysis call, because each of those methods reads
            // EventType and Packet.
            EventType = eventType;
            Packet = packet;
            // For non-packet events the header and SOP properties keep their default values: 0 for
            // the numbers, false for the flags, and the zero value of each enum.
            if (eventType == PDEventType.Packet)
            {
                AnalysisMessageHeader();
                AnalysisSOP();
            }

            // AnalysisBusInfo uses Skip/Take, so a short array yields fewer than eight bytes
            // instead of an exception at this point.
            AnalysisBusInfo();
            // The timestamp is read by direct indexing, so an array shorter than 40 bytes for a
            // packet, or 8 bytes for other events, makes the constructor throw
            // IndexOutOfRangeException.
            AnalysisPacketTime();
        }
        #region Packet Analysis
        /// <summary>
        /// Raw header as read from bytes 0 and 1. MessageIdentifyColor tests its low five bits
        /// again, and for non-packet events it stays 0.
        /// </summary>
        public UInt16 MessageHeader { get; private set; }
        /// <summary>
        /// Set only on the ordinary-message path, so hard reset and extended packets keep 0.
        /// </summary>
        public UInt16 MessageID { get; private set; }
        /// <summary>
        /// Count of 32-bit data objects after the header, 0..7. It is assigned only on the
        /// ordinary-message path and is what MessageBrief reports for capability messages.
        /// </summary>
        public UInt16 PacketObjectNum { get; private set; }
        /// <summary>
        /// Header plus data object bytes. It is 0 for hard reset, extended and non-packet events,
        /// and it bounds the hex dump in GetPacketRAWDataString.
        /// </summary>
        public Int32 PacketLength { get; private set; }
        /// <summary>
        /// True when the object count is nonzero. MessageType must be read together with this flag,
        /// because data and control types are decoded from overlapping codes.
        /// </summary>
        public Boolean IsDataMessage { get; private set; }
        /// <summary>
        /// Set from the SOP byte. It switches how GetMessageHeaderDataObjectListViewItems labels
        /// bits 8 and 5.
        /// </summary>
        public Boolean IsSOPPrimeMessage { get; private set; }
        /// <summary>
        /// Set only when the header equals 0xFFFE. It takes priority in MessageBrief and is checked
        /// just after the extended flag in the label and colour properties.
        /// </summary>
        public Boolean IsHardResetMessage { get; private set; }
        /// <summary>
        /// Assigned only in the extended branch and never reset, so it is false unless bit 15 was
        /// set on a non-reset header.
        /// </summary>
        public Boolean IsExtendedMessage { get; private set; }
        /// <summary>
        /// Raw byte 31. GetVDODescription reads it again to decide whether cable-only fields are
        /// shown.
        /// </summary>
        public Byte StartOfPacket { get; private set; }
        /// <summary>
        /// SOP, SOP1 or SOP2 as decided by AnalysisSOP. MessageBrief uses it to choose between a
        /// cable prefix and a role prefix.
        /// </summary>
        public PDMessageSOP InitiatorSOP { get; private set; }
        public PDMessageDataRole InitiatorDataRole { get; private set;}
        public PDMessagePowerRole InitiatorPowerRole { get; private set; }
        /// <summary>
        /// One enum holds both data and control types. The display properties pair it with
        /// IsDataMessage so that a value only counts inside the branch it was decoded in.
        /// </summary>
        public PDMessageType MessageType { get; private set; }
        public PDMessageHeaderRevision Revision { get; private set; }

        /// <summary>
        /// Zero until AnalysisBusInfo runs in the constructor; BusInfoString formats it.
        /// </summary>
        public BusInfo_t BusInfo {get; private set;}
        /// <summary>
        /// Copied out of a local struct in AnalysisPacketTime and formatted by MessageTime.
        /// </summary>
        public Time PacketTime { get; private set; }

        /// <summary>
        /// Bus info is two little-endian floats, voltage then current, copied from the eight bytes
        /// after the timestamp block.
        /// </summary>
        private void AnalysisBusInfo()
        {
            // A new converter is created on each call; its only input is the eight-byte slice
            // built below.
            ByteStructConverter converter = new ByteStructConverter();
            byte[] buff;
            // Packet events keep the bus info after the 40 bytes of header area, SOP byte and
            // timestamp; other events place it directly after the 8-byte timestamp.
            if (EventType == PDEventType.Packet)
                buff = Packet.Skip(40).Take(8).ToArray();
            else
                buff = Packet.Skip(8).Take(8).ToArray();
            // BusInfo.GetType() is used only to supply the struct type to the converter; the
            // default value itself is not read.
            BusInfo = (BusInfo_t)converter.BytesToStruct(buff, BusInfo.GetType()); 
        }

        /// <summary>
        /// The timestamp layout is hour, minute, second, one byte that is skipped, then a 32-bit
        /// little-endian millisecond value. It starts at byte 32 for packets and byte 0 for other
        /// events.
        /// </summary>
        private void AnalysisPacketTime()
        {
            if(EventType == PDEventType.Packet)
            {
                // C# requires each field of a struct local to be assigned before the whole struct
                // is copied into PacketTime, which is why all four fields are set here.
                Time t;
                t.Hour = Packet[32];
                t.Min = Packet[33];
                t.Sec = Packet[34];
                // Reads bytes 36..39; byte 35 is the skipped byte between seconds and
                // milliseconds.
                t.MilliSec = ReadU32FromBuff(36);
                PacketTime = t;
            }
            else
            {
                Time t;
                // Non-packet events start with the timestamp, so the same layout is read from byte
                // 0 and the milliseconds from bytes 4..7.
                t.Hour = Packet[0];
                t.Min = Packet[1];
                t.Sec = Packet[2];
                t.MilliSec = ReadU32FromBuff(4);
                PacketTime = t;
            }
        }
        /// <summary>
        /// Byte 31 is the SOP marker. A value with all top three bits set is treated as plain SOP.
        /// Any other value sets IsSOPPrimeMessage.
        /// </summary>
        private void AnalysisSOP()
        {
            StartOfPacket = Packet[31];
            // Example: 0xE0 & 0xE0 is 0xE0, so it is plain SOP. 0xC0 & 0xE0 is 0xC0, so it is
            // cable traffic, and 0xC0 & 0xC0 matches SOP1. 0xA0 & 0xE0 is 0xA0, then 0xA0 & 0xC0
            // is 0x80, which fails the first test, and 0xA0 & 0xA0 matches SOP2.
            if ((StartOfPacket & 0xE0) !=  0xE0)
            {
                IsSOPPrimeMessage = true;
                // The 0xC0 test must come first: a value that matches both 0xC0 and 0xA0 is taken
                // as SOP1. A non-plain marker that matches neither pattern leaves InitiatorSOP at
                // its default value.
                if ((StartOfPacket & 0xC0) == 0xC0)
                    InitiatorSOP = PDMessageSOP.SOP1;
                else if ((StartOfPacket & 0xA0) == 0xA0)
                    InitiatorSOP = PDMessageSOP.SOP2;
            }
            else 
            {
                // Reached only when bits 5..7 of the marker are all set, whatever the lower five
                // bits hold.
                InitiatorSOP = PDMessageSOP.SOP;
                IsSOPPrimeMessage = false;
            }
        }

        /// <summary>
        /// Splits MessageHeader into three cases, in this order: hard reset (exact value 0xFFFE),
        /// extended (bit 15 set), and ordinary messages, where the object count, type, revision,
        /// roles and ID are decoded. Each case sets the fields that the display properties read.
        /// </summary>
        private void AnalysisMessageHeader()
        {
            if(EventType != PDEventType.Packet)
            {
                PacketLength = 0;
                IsHardResetMessage = false;
                IsDataMessage = false;
                MessageType = PDMessageType.UNKNOWN;
                Revision = PDMessageHeaderRevision.Unknown;
                InitiatorPowerRole = PDMessagePowerRole.Unknown;
                InitiatorDataRole = PDMessageDataRole.Unknown;
            }
            else
            {
                // The message header is little-endian: byte 0 is the low byte. For example bytes
                // A1 61 give 0x61A1.
                MessageHeader = (UInt16)((Packet[1] << 8) | Packet[0]);
                // A header of 0xFFFE marks a hard reset, which has no header fields, so lengths
                // and roles are left at neutral values.
                if(MessageHeader == 0xFFFE)
                {
                    PacketLength = 0;
                    
                    // This flag makes MessageTypeString, MessageBrief, MessageIdentifyColor and
                    // GetPacketRAWDataString take their reset paths. PacketObjectNum and MessageID
                    // are left at 0.
                    IsHardResetMessage = true;
                    IsDataMessage = false;
                    MessageType = PDMessageType.PD_HARDRESET;
                    Revision = PDMessageHeaderRevision.Unknown;
                    InitiatorPowerRole = PDMessagePowerRole.Unknown;
                    InitiatorDataRole = PDMessageDataRole.Unknown;
                }
                else if((MessageHeader & 0x8000) > 0)
                {
                    // Reaching here means the header is not 0xFFFE but has bit 15 set. Because
                    // 0xFFFE also has bit 15 set, the hard-reset test above must stay first or
                    // resets would be labelled extended. For example, 0x8000 lands here and 0xFFFE
                    // does not.
                    PacketLength = 0;
                    // Extended messages get no object count, type code or roles. With PacketLength
                    // 0 the raw dump is empty.
                    IsExtendedMessage = true;
                    IsDataMessage = false;
                    MessageType = PDMessageType.PD_EXTENDED;
                    Revision = PDMessageHeaderRevision.Unknown;
                    InitiatorPowerRole = PDMessagePowerRole.Unknown;
                    InitiatorDataRole = PDMessageDataRole.Unknown;
                }
                else
                {
                    // On this path bit 15 is clear, so the header describes an ordinary data or
                    // control message.
                    IsHardResetMessage = false;
                    // Bits 12..14 hold the data object count, and a nonzero count is what makes
                    // this a data message. The mask 0xF000 also takes in bit 15, but extended
                    // messages have already been handled above, so the shift gives 0..7.
                    if ((MessageHeader & 0xF000) > 0)
                    {
                        // Example: header 0x1161 masks to 0x1000, and shifting right by 12 gives
                        // one data object, so the message is treated as data.
                        PacketObjectNum = (UInt16)((MessageHeader & 0xF000) >> 12);
                        IsDataMessage = true;
                    }
                    else
                    {
                        // A zero count marks a control message, which has only the two header
                        // bytes.
                        PacketObjectNum = 0;
                        IsDataMessage = false;
                    }
                    // Two header bytes plus four bytes per data object. For example, a header of
                    // 0x61A1 has 6 objects, giving 2 + 6*4 = 26 bytes.
                    PacketLength = 2 + (PacketObjectNum * 4);

                    if (IsDataMessage)
                    {
                        // Data message types are matched on the low four bits only. Control
                        // messages use five bits below, so types 0x10..0x16 can only be recognised
                        // there.
                        switch (MessageHeader & 0x0F)
                        {
                            case 4:
                                MessageType = PDMessageType.PD_DATA_MESSAGE_TYPE_SINK_CAPABILITY;
                                break;
                            case 2:
                                MessageType = PDMessageType.PD_DATA_MESSAGE_TYPE_REQUEST;
                                break;
                            case 15:
                                MessageType = PDMessageType.PD_DATA_MESSAGE_VENDOR_DEFINED;
                                break;
                            case 1:
                                MessageType = PDMessageType.PD_DATA_MESSAGE_SOURCE_CAPABILITY;
                                break;
                            default:
                                MessageType = PDMessageType.UNKNOWN;
                                break;
                        }
                    }
                    else
                    {
                        // Example: a header of 0x0166 masks to 6, which decodes as PS_READY. Codes
                        // 0, 2, 5, 14, 15 and 0x17..0x1F have no case and become UNKNOWN.
                        switch (MessageHeader & 0x1F)
                        {
                            case 12:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_WAIT;
                                break;
                            case 3:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_ACCEPT;
                                break;
                            case 7:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY;
                                break;
                            case 8:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY;
                                break;
                            case 9:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_DR_SWAP;
                                break;
                            case 11:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_VCONN_SWAP;
                                break;
                            case 13:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_SOFT_RESET;
                                break;
                            case 4:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_REJECT;
                                break;
                            case 1:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GOODCRC;
                                break;
                            case 6:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_PS_READY;
                                break;
                            case 10:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_PR_SWAP;
                                break;

                            case 0x10:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_NOT_SUPPORTED;
                                break;
                            case 0x11:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY_EXTENDED;
                                break;
                            case 0x12:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_STATUS;
                                break;
                            case 0x13:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_FR_SWAP;
                                break;
                            case 0x14:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_PPS_STATUS;
                                break;
                            case 0x15:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_COUNTRY_CODES;
                                break;
                            case 0x16:
                                MessageType = PDMessageType.PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY_EXTENDED;
                                break;
                            default:
                                MessageType = PDMessageType.UNKNOWN;
                                break;
                        }
                    }
                    // Bits 6..7 hold the spec revision. The value 3 falls through to Unknown.
                    switch ((MessageHeader & 0xC0) >> 6)
                    {
                        case 0:
                            Revision = PDMessageHeaderRevision.Rev1;
                            break;
                        case 1:
                            Revision = PDMessageHeaderRevision.Rev2;
                            break;
                        case 2:
                            Revision = PDMessageHeaderRevision.Rev3;
                            break;
                        default:
                            Revision = PDMessageHeaderRevision.Unknown;
                            break;
                    }

                    // Bit 8 is read as power role and bit 5 as data role for every non-reset
                    // packet, including SOP'/SOP'' traffic where those bits mean something else.
                    // The header breakdown below interprets them by IsSOPPrimeMessage instead.
                    if ((MessageHeader & 0x100) > 0)
                        InitiatorPowerRole = PDMessagePowerRole.Source;
                    else
                        InitiatorPowerRole = PDMessagePowerRole.Sink;
                    // For 0x61A1, bit 8 and bit 5 are both set, which gives Source and DFP.
                    if ((MessageHeader & 0x20) > 0)
                        InitiatorDataRole = PDMessageDataRole.DFP;
                    else
                        InitiatorDataRole = PDMessageDataRole.UFP;

                    // Bits 9..11 hold the message ID, a counter from 0 to 7.
                    MessageID = (UInt16)((MessageHeader & 0xE00) >> 9);
                }
            }
        }
        #endregion
        #region Helper Functions
        /// <summary>
        /// Extended and hard-reset flags take priority here. Otherwise the label depends on both
        /// IsDataMessage and MessageType, because a decoded type only counts as valid within its
        /// own branch.
        /// </summary>
        public string MessageTypeString
        {
            get
            {
                // The extended and hard-reset branches never set each other's flag, so the check
                // order only matters if both flags were somehow true.
                if (IsExtendedMessage)
                {
                    return "Extended";
                }
                else if (IsHardResetMessage)
                {
                    return "Hard Reset";
                }
                else
                {
                    if (IsDataMessage)
                    {
                        // The data names here match the four codes that AnalysisMessageHeader
                        // decodes for data messages; any other MessageType value gives "Unknown".
                        switch (MessageType)
                        {
                            case PDMessageType.PD_DATA_MESSAGE_TYPE_SINK_CAPABILITY:
                                return "Data: Sink Capability";
                            case PDMessageType.PD_DATA_MESSAGE_TYPE_REQUEST:
                                return "Data: Request";
                            case PDMessageType.PD_DATA_MESSAGE_VENDOR_DEFINED:
                                return "Data: Vendor Defined";
                            case PDMessageType.PD_DATA_MESSAGE_SOURCE_CAPABILITY:
                                return "Data: Source Capability";
                            default:
                                return "Unknown";
                        }
                    }
                    else
                    {
                        // All seventeen control types decoded from the five-bit code have a label
                        // here, unlike MessageBrief, which leaves the newer ones empty.
                        switch (MessageType)
                        {
                            case PDMessageType.PD_CONTROL_MESSAGE_WAIT:
                                return "Control: Wait";
                            case PDMessageType.PD_CONTROL_MESSAGE_VCONN_SWAP:
                                return "Control: Vconn_Swap";
                            case PDMessageType.PD_CONTROL_MESSAGE_DR_SWAP:
                                return "Control: DR_Swap";
                            case PDMessageType.PD_CONTROL_MESSAGE_ACCEPT:
                                return "Control: Accept";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY:
                                return "Control: Get Source_Cap";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY:
                                return "Control: Get Sink_Cap";
                            case PDMessageType.PD_CONTROL_MESSAGE_SOFT_RESET:
                                return "Control: SoftReset";
                            case PDMessageType.PD_CONTROL_MESSAGE_REJECT:
                                return "Control: Reject";
                            case PDMessageType.PD_CONTROL_MESSAGE_GOODCRC:
                                return "Control: GoodCRC";
                            case PDMessageType.PD_CONTROL_MESSAGE_PS_READY:
                                return "Control: PS_Ready";
                            case PDMessageType.PD_CONTROL_MESSAGE_PR_SWAP:
                                return "Control: PR_Swap";
                            case PDMessageType.PD_CONTROL_MESSAGE_NOT_SUPPORTED:
                                return "Control: Not_Supported";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY_EXTENDED:
                                return "Control: Source_Cap_Extended";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_STATUS:
                                return "Control: Get_Status";
                            case PDMessageType.PD_CONTROL_MESSAGE_FR_SWAP:
                                return "Control: FR_Swap";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_PPS_STATUS:
                                return "Control: Get_PPS_Status";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_COUNTRY_CODES:
                                return "Control: Get_Country_Codes";
                            case PDMessageType.PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY_EXTENDED:
                                return "Control: Get Sink_Cap_Extended";
                            default:
                                return "Unknown";
                        }    
                    }
                }
            }
        }

        public string BusInfoString
        {
            get
            {
                // Each value is shown with three decimals; for example, 5.12345 and 0.5 print as
                // "5.123V 0.500A". string.Format without a provider uses the current culture, so
                // the decimal separator can differ.
                return string.Format("{0:0.000}V {1:0.000}A", BusInfo.Voltage, BusInfo.Current);
            }
        }
        /// <summary>
        /// These are ARGB strings with alpha 0x80. Extended, hard reset and data messages are
        /// checked in that order. Among control messages, type 1 (GoodCRC) gets its own colour.
        /// </summary>
        public string MessageIdentifyColor
        {
            get
            {
                // Colour strings are "#AARRGGBB", and every branch keeps alpha at 0x80 so the rows
                // stay half transparent.
                if (IsExtendedMessage)
                {
                    return "#80000000";
                }else if(IsHardResetMessage)
                {
                    return "#80800000";
                }
                else if (IsDataMessage)
                {
                    return "#80000080";
                }
                else if ((MessageHeader & 0x1F) == 0x1)
                {
                    // Data messages returned already, so this test on the five-bit type only picks
                    // out control GoodCRC. Non-packet events have MessageHeader 0 and get the last
                    // colour.
                    return "#80008000";
                }
                else 
                {
                    return "#80808000";
                }
            }
        }
        public string NonMessageEvent_Brief
        {
            get
            {
                // Uses the enum member name as the text, so renaming a PDEventType member changes
                // what is shown.
                return EventType.ToString();
            }
        }
        /// <summary>
        /// Packet, Attached, Dettached and any unlisted event type all get the same colour as the
        /// default case.
        /// </summary>
        public string NonMessageEvent_Color
        {
            get
            {
                // USBError and KeepAlive share one colour; every other event type shares the
                // other.
                switch (EventType)
                {
                    case PDEventType.USBError:
                    case PDEventType.KeepAlive:
                        return "#80008000";
                    case PDEventType.Packet:
                    case PDEventType.Attached:
                    case PDEventType.Dettached:
                        return "#80800000";
                    default:
                        return "#80800000";
                }
            }
        }

        /// <summary>
        /// The prefix is SOP1/SOP2 for cable traffic. Otherwise it is built from the power and data
        /// roles, starting from null; "+=" on null yields the appended text. Types without a case
        /// here return an empty string rather than a label.
        /// </summary>
        public string MessageBrief
        {
            get
            {
                string prefix = null;
                if (IsHardResetMessage)
                {
                    // A hard reset returns the resource text with no role or SOP prefix.
                    return Resources.PDPacketText.SomeOneRequestedAHardReset;
                }
                else
                {
                    // SOP1 and SOP2 replace the role prefix because role bits are not decoded for
                    // cable traffic. Plain SOP, and any other InitiatorSOP value, builds the
                    // prefix from roles.
                    if (InitiatorSOP == PDMessageSOP.SOP1)
                        prefix = "SOP1";
                    else if (InitiatorSOP == PDMessageSOP.SOP2)
                        prefix = "SOP2";
                    else
                    {
                        // The two appends always run together, so the prefix becomes one of
                        // "Src/DFP", "Src/UFP", "Sink/DFP" or "Sink/UFP".
                        if (InitiatorPowerRole == PDMessagePowerRole.Source)
                            prefix += "Src";
                        else
                            prefix += "Sink";
                        if (InitiatorDataRole == PDMessageDataRole.DFP)
                            prefix += "/DFP";
                        else
                            prefix += "/UFP";
                    }
                    if (IsExtendedMessage)
                    {
                        // Extended messages keep the prefix and skip the type switch, because
                        // MessageType then holds PD_EXTENDED, which is in neither list.
                        return prefix + ": Extended Message";
                    }
                    else
                    {
                        if (IsDataMessage)
                        {
                            switch (MessageType)
                            {
                                case PDMessageType.PD_DATA_MESSAGE_TYPE_SINK_CAPABILITY:
                                    // The format item receives PacketObjectNum, which is the
                                    // number of PDOs in the message.
                                    return prefix + string.Format(Resources.PDPacketText.SentSinkCapabityIncludingxCapabilities, PacketObjectNum);
                                case PDMessageType.PD_DATA_MESSAGE_TYPE_REQUEST:
                                    // Byte 5 is the top byte of the first data object. Its high
                                    // nibble is read as the RDO object position, so bit 31 is
                                    // included as well.
                                    UInt16 objectPosition = (UInt16)(Packet[2 + 3] >> 4);
                                    // If byte 5 is 0x23, objectPosition is 2, which is passed to
                                    // the format string.
                                    return prefix + string.Format(Resources.PDPacketText.RequestToUseThexthCapability, objectPosition);
                                case PDMessageType.PD_DATA_MESSAGE_VENDOR_DEFINED:
                                    // Vendor-defined messages get fixed text with no detail;
                                    // GetVDODescription decodes their objects separately.
                                    return prefix + Resources.PDPacketText.VendorDefined;
                                case PDMessageType.PD_DATA_MESSAGE_SOURCE_CAPABILITY:
                                    return prefix + string.Format(Resources.PDPacketText.SentSourceCapabityIncludingxCapabilities, PacketObjectNum);
                                default:
                                    return "";
                            }
                        }
                        else
                        {
                            switch (MessageType)
                            {
                                case PDMessageType.PD_CONTROL_MESSAGE_WAIT:
                                    return prefix + Resources.PDPacketText.Wait;
                                case PDMessageType.PD_CONTROL_MESSAGE_VCONN_SWAP:
                                    return prefix + Resources.PDPacketText.Vconn_Swap;
                                case PDMessageType.PD_CONTROL_MESSAGE_DR_SWAP:
                                    return prefix + Resources.PDPacketText.DR_Swap;
                                case PDMessageType.PD_CONTROL_MESSAGE_ACCEPT:
                                    return prefix + Resources.PDPacketText.RequestAccepted;
                                case PDMessageType.PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY:
                                    return prefix + Resources.PDPacketText.GetSourceCapability;
                                case PDMessageType.PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY:
                                    return prefix + Resources.PDPacketText.GetSinkCapability;
                                case PDMessageType.PD_CONTROL_MESSAGE_SOFT_RESET:
                                    return prefix + Resources.PDPacketText.RequestSoftReset;
                                case PDMessageType.PD_CONTROL_MESSAGE_REJECT:
                                    return prefix + Resources.PDPacketText.RequestRejected;
                                case PDMessageType.PD_CONTROL_MESSAGE_GOODCRC:
                                    return prefix + Resources.PDPacketText.PacketWithGoodCRCReceived;
                                case PDMessageType.PD_CONTROL_MESSAGE_PS_READY:
                                    return prefix + Resources.PDPacketText.PowerSourceReady;
                                case PDMessageType.PD_CONTROL_MESSAGE_PR_SWAP:
                                    return prefix + Resources.PDPacketText.RequestSwapPowerRole;
                                
                                // Not_Supported and the other control types from 0x10 up have no
                                // case, so they return an empty string here even though
                                // MessageTypeString names them.
                                default:
                                    return "";
                            }
                        }
                    }
                }
            }
        }

        public string MessageTime
        {
            get
            {
                // MilliSec is a 32-bit value, so a value of 1000 or more prints with more than
                // three digits.
                return string.Format("{0:00}:{1:00}:{2:00}.{3:000}", PacketTime.Hour, PacketTime.Min, PacketTime.Sec, PacketTime.MilliSec);
            }
        }

        /// <summary>
        /// Prints PacketLength bytes in hex, header included. For example, a 6-object message
        /// prints 26 bytes, each followed by a space.
        /// </summary>
        public string GetPacketRAWDataString()
        {
            string output = "";
            // Reset and extended messages return an empty dump here, before PacketLength is
            // consulted.
            if (IsHardResetMessage || IsExtendedMessage)
            {
                return "";
            }

            // The dump starts at byte 0, so the two header bytes come first, low byte first.
            // Non-packet events have PacketLength 0 and give an empty string.
            for (int i = 0; i < PacketLength; i++)
            {
                // Each byte is two uppercase hex digits plus a trailing space, so the string has a
                // space at the end.
                output += string.Format("{0:X2} ", Packet[i]);
            }
            return output;
        }

        #endregion

        /// <summary>
        /// Assembles a little-endian 32-bit value. The caller must ensure offset+3 is within
        /// Packet.
        /// </summary>
        private UInt32 ReadU32FromBuff(Int32 offset)
        {
            // Example: bytes 2C 91 01 00 at offset..offset+3 give 0x0001912C, the lowest byte
            // first.
            UInt32 retval = Packet[offset];
            retval |= (UInt32)Packet[offset + 1]<<8;
            retval |= (UInt32)Packet[offset + 2] << 16;
            retval |= (UInt32)Packet[offset + 3] << 24;
            return retval;
        }
        /// <summary>
        /// Data objects begin after the two-byte header. Object 0 is at byte 2 and object n at
        /// 2+4n. Nothing checks n against PacketObjectNum.
        /// </summary>
        public UInt32 GetDataObject(int no)
        {
            // Example: no = 1 reads bytes 6..9, which is the second object. The bytes come from
            // this event's Packet, so a source-capability event passed elsewhere supplies its own
            // objects.
            return ReadU32FromBuff(2 + (no * 4));
        }

        /// <summary>
        /// The top two bits give the PDO type. Since the field can only be 0..3, the Unknown case
        /// is not reachable from here.
        /// </summary>
        private PDOType GetPDOType(UInt32 pdo)
        {
            //2 Bit
            uint field = (pdo & 0xC0000000) >> 30;
            // Example: 0x0001912C has top bits 00 and maps to Fixed; any PDO with both top bits
            // set maps to Augmented.
            switch (field)
            {
                case 0:
                    return PDOType.Fixed;
                case 1:
                    return PDOType.Battery;
                case 2:
                    return PDOType.Variable;
                case 3:
                    return PDOType.Augmented;
                default:
                    return PDOType.Unknown;

            }
        }

        /// <summary>
        /// Command type is held in bits 6..7 of the VDM header. Values outside the enum are cast
        /// as-is.
        /// </summary>
        public static VDOCommandType GetVDOCommandType(UInt32 Header)
        {
            // Example: header 0x12348041 masks to 0x40, and shifting by 6 gives 1, which is ACK.
            return (VDOCommandType)((Header & 0xC0) >> 6);
        }
        /// <summary>
        /// Command is held in bits 0..4. Commands other than 1 and 2 become unnamed enum values
        /// rather than Unknown.
        /// </summary>
        public static VDOCommand GetVDOCommand(UInt32 Header)
        {
            // Example: header 0x12348041 masks to 1, which is Discover_Identity.
            return (VDOCommand)(Header & 0x1F);
        }

        /// <summary>
        /// Bits 27..29 of the ID header VDO hold the product type.
        /// </summary>
        public static VDOCableProductType GetCableProductType(UInt32 idHeaderVDO)
        {
            // Example: 0x18000000 shifted right by 27 gives 3, Passive_Cable; 0x20000000 gives 4,
            // Active_Cable.
            return (VDOCableProductType)((idHeaderVDO & 0x38000000) >> 27);
        }

        public static VDOCableMaximumVoltage GetCableMaximumVoltage(UInt32 cableVDO)
        {
            // Bits 9..10. Example: a VDO with only 0x200 set gives 1, which is MaxVolt_30V.
            return (VDOCableMaximumVoltage)((cableVDO & 0x600) >> 9);
        }

        public static VDOCableMaximumCurrent GetCableMaximumCurrent(UInt32 cableVDO)
        {
            // Bits 5..6. Example: 0x40 gives 2, which is MaxCurrent_5A.
            return (VDOCableMaximumCurrent)((cableVDO & 0x60) >> 5);
        }

        public static VDOCableUSBDataVersion GetCableDataVersion(UInt32 cableVDO)
        {
            // Bits 0..2 are returned unshifted; for example 0x1 gives USB3_1_Gen1.
            return (VDOCableUSBDataVersion)(cableVDO & 0x7);
        }

        #region Bit operation function
        /// <summary>
        /// Returns 0 or 1 for one bit. Every caller in this class passes a position from 0 to 31.
        /// </summary>
        private static UInt32 GetBit(UInt32 data, int bitPos)
        {
            // With length 32 at position 0, this reaches bit 31. The expression 1<<31 is
            // int.MinValue, which casts to 0x80000000, so bit 31 still reads correctly.
            UInt32 mask = (UInt32)(1 << bitPos);
            if ((mask & data) != 0)
                return 1;
            else
                return 0;
        }
        /// <summary>
        /// Extracts `length` bits starting at baseBitPos, most significant bit first. For example,
        /// GetBitField(0x61A1, 12, 3) gives 6.
        /// </summary>
        private static UInt32 GetBitField(UInt32 data, int baseBitPos, int length)
        {
            UInt32 retval=0;
            // Bit i=0 is the field's highest bit and each step shifts the result left by one, so
            // the result equals (data >> baseBitPos) masked to length bits. For length 32 at base
            // 0 it returns data unchanged.
            for (int i = 0; i < length; i++)
            {
                retval <<= 1;
                retval |= GetBit(data, baseBitPos + length - i - 1);
            }
            return retval;
        }
        #endregion

        #region For PD header Breakdown
        /// <summary>
        /// Returns seven rows describing the header. For non-packet events the array is returned
        /// with all entries null.
        /// </summary>
        public PDListenerPage.DataObjectDetailListViewItem[] GetMessageHeaderDataObjectListViewItems(UInt32 header)
        {
            // Header bits come from the header argument, but the Spec Rev and Message Type
            // analysis text and the SOP-dependent role labels come from this instance. The
            // argument should therefore be this event's MessageHeader, or the rows can disagree.
            PDListenerPage.DataObjectDetailListViewItem[] retval = new PDListenerPage.DataObjectDetailListViewItem[7];
            if(EventType != PDEventType.Packet)
            {
                return retval;
            }
            retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[0].Field = "Extended";
            UInt32 field = GetBitField(header, 15, 1);
            // Single-bit fields print as "0b" or "1b"; multi-bit fields use "0x" plus hex.
            retval[0].Value = $"{field}b";
            if (field != 0)
                retval[0].Analysis = "True";
            else
                retval[0].Analysis = "False";

            retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[1].Field = "Num Of Data Obj";
            field = GetBitField(header, 12, 3);
            // X0 means hex with no minimum width, so 6 prints as "0x6". X00, X000 and X0000
            // elsewhere also mean a precision of 0 and add no zero padding.
            retval[1].Value = $"0x{field:X0}";
            retval[1].Analysis = $"{field}";

            retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[2].Field = "MessageID";
            field = GetBitField(header, 9, 3);
            retval[2].Value = $"0x{field:X0}";
            retval[2].Analysis = $"{field}";

            retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[3].Field = "Port Power Role";
            field = GetBitField(header, 8, 1);
            retval[3].Value = $"{field}b";

            // The interpretation flips on IsSOPPrimeMessage, which is true for cable (SOP'/SOP'')
            // traffic. There, bit 8 marks a cable plug and bit 5 is reserved.
            if (!IsSOPPrimeMessage)
            {
                if (field != 0)
                    retval[3].Analysis = "Source";
                else
                    retval[3].Analysis = "Sink";
            }
            else
            {
                if (field != 0)
                    retval[3].Analysis = "Cable Plug";
                else
                    retval[3].Analysis = "N/A";
            }

            retval[4] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[4].Field = "Spec Rev";
            field = GetBitField(header, 6, 2);
            retval[4].Value = $"0x{field:X0}";
            // The Analysis text uses the stored Revision, not the field read from the header
            // argument, so 3 shows as Unknown.
            retval[4].Analysis = $"{Revision}";

            retval[5] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[5].Field = "Port Data Role";
            field = GetBitField(header, 5, 1);
            retval[5].Value = $"{field}b";
            
            if(!IsSOPPrimeMessage)
            {
                if (field != 0)
                    retval[5].Analysis = "DFP";
                else
                    retval[5].Analysis = "UFP";
            }
            else
            {
                retval[5].Analysis = "Reserved";
            }

            retval[6] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[6].Field = "Message Type";
            field = GetBitField(header, 0, 5);
            // Five bits are shown even for data messages, whose type AnalysisMessageHeader decodes
            // from four bits; MessageTypeString supplies the matching label.
            retval[6].Value = $"0x{field:X00}";
            retval[6].Analysis = $"{MessageTypeString}";
            return retval;
        }

        /// <summary>
        /// Unused rows stay null. Only the row layout for the decoded PDO type is filled in; for
        /// augmented subtypes other than 0, only rows 0 and 1 are set.
        /// </summary>
        public PDListenerPage.DataObjectDetailListViewItem[] GetCapabilityMessageDataObjectListViewItems(UInt32 pdo)
        {
            // Up to ten rows: Fixed uses 0..9, Battery and Variable use 0..3, and programmable
            // Augmented uses 0..4.
            PDListenerPage.DataObjectDetailListViewItem[] retval = new PDListenerPage.DataObjectDetailListViewItem[10];
            retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[0].Field = "Type";
            // These are the same two bits that GetPDOType reads, so the switch below mirrors
            // PDOType values 0..3.
            UInt32 field = GetBitField(pdo, 30, 2);
            retval[0].Value = $"0x{field:X0}";
            switch (field)
            {
                case 0:
                    retval[0].Analysis = "Fixed";
                    retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[1].Field = "Dual-Role Power";
                    UInt32 subfield = GetBitField(pdo, 29, 1);
                    retval[1].Value = $"{subfield}b";
                    if (subfield != 0)
                    {
                        retval[1].Analysis = "True";
                    }
                    else
                    {
                        retval[1].Analysis = "False";
                    }

                    retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[2].Field = "USB Suspend Supported";
                    subfield = GetBitField(pdo, 28, 1);
                    retval[2].Value = $"{subfield}b";
                    if (subfield != 0)
                    {
                        retval[2].Analysis = "True";
                    }
                    else
                    {
                        retval[2].Analysis = "False";
                    }

                    retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[3].Field = "Unconstrained Power";
                    subfield = GetBitField(pdo, 27, 1);
                    retval[3].Value = $"{subfield}b";
                    if (subfield != 0)
                    {
                        retval[3].Analysis = "True";
                    }
                    else
                    {
                        retval[3].Analysis = "False";
                    }

                    retval[4] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[4].Field = "USB Communications Capable";
                    subfield = GetBitField(pdo, 26, 1);
                    retval[4].Value = $"{subfield}b";
                    if (subfield != 0)
                    {
                        retval[4].Analysis = "True";
                    }
                    else
                    {
                        retval[4].Analysis = "False";
                    }

                    retval[5] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[5].Field = "Dual-Role Data";
                    subfield = GetBitField(pdo, 25, 1);
                    retval[5].Value = $"{subfield}b";
                    if (subfield != 0)
                    {
                        retval[5].Analysis = "True";
                    }
                    else
                    {
                        retval[5].Analysis = "False";
                    }

                    retval[6] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[6].Field = "Unchunked Extended Messages Supported";
                    subfield = GetBitField(pdo, 24, 1);
                    retval[6].Value = $"{subfield}b";
                    if (subfield != 0)
                    {
                        retval[6].Analysis = "True";
                    }
                    else
                    {
                        retval[6].Analysis = "False";
                    }

                    retval[7] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[7].Field = "Peak Current";
                    // Bits 20..21. All four values have a label, so this row's Analysis is always
                    // set.
                    subfield = GetBitField(pdo, 20, 2);
                    retval[7].Value = $"0x{subfield:X0}";
                    switch (subfield)
                    {
                        case 0:
                            retval[7].Analysis = "100% Ioc";
                            break;
                        case 1:
                            retval[7].Analysis = "110% Ioc";
                            break;
                        case 2:
                            retval[7].Analysis = "125% Ioc";
                            break;
                        case 3:
                            retval[7].Analysis = "150% Ioc";
                            break;
                    }
                    
                    retval[8] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[8].Field = "Voltage";
                    subfield = GetBitField(pdo, 10, 10);
                    // Example: a field of 100 prints as "0x64", since X000 applies no padding, and
                    // as "5000mV".
                    retval[8].Value = $"0x{subfield:X000}";
                    // Fixed voltage is in 50 mV units and current in 10 mA units. For example, 100
                    // gives 5000 mV and 300 gives 3000 mA.
                    retval[8].Analysis = $"{subfield*50}mV";

                    retval[9] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[9].Field = "Max Current";
                    subfield = GetBitField(pdo, 0, 10);
                    retval[9].Value = $"0x{subfield:X000}";
                    retval[9].Analysis = $"{subfield*10}mA";
                    break;
                case 1:
                    retval[0].Analysis = "Battery";
                    retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[1].Field = "Max Voltage";
                    // Battery and Variable share bits 20..29 for the maximum and bits 10..19 for
                    // the minimum, both in 50 mV units. For example, 420 gives 21000mV.
                    subfield = GetBitField(pdo, 20, 10);
                    retval[1].Value = $"0x{subfield:X000}";
                    retval[1].Analysis = $"{subfield * 50}mV";

                    
                    retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[2].Field = "Min Voltage";
                    subfield = GetBitField(pdo, 10, 10);
                    retval[2].Value = $"0x{subfield:X000}";
                    retval[2].Analysis = $"{subfield * 50}mV";

                    retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[3].Field = "Max Power";
                    subfield = GetBitField(pdo, 0, 10);
                    retval[3].Value = $"0x{subfield:X000}";
                    // Battery power is in 250 mW units; for example 60 gives 15000mW.
                    retval[3].Analysis = $"{subfield * 250}mW";
                    break;
                case 2:
                    retval[0].Analysis = "Variable";
                    retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[1].Field = "Max Voltage";
                    subfield = GetBitField(pdo, 20, 10);
                    retval[1].Value = $"0x{subfield:X000}";
                    retval[1].Analysis = $"{subfield * 50}mV";


                    retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[2].Field = "Min Voltage";
                    subfield = GetBitField(pdo, 10, 10);
                    retval[2].Value = $"0x{subfield:X000}";
                    retval[2].Analysis = $"{subfield * 50}mV";

                    retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[3].Field = "Max Current";
                    subfield = GetBitField(pdo, 0, 10);
                    retval[3].Value = $"0x{subfield:X000}";
                    // Variable current uses the same 10 mA units as Fixed, so 300 gives 3000mA.
                    retval[3].Analysis = $"{subfield * 10}mA";
                    break;
                case 3:
                    retval[0].Analysis = "Augmented";
                    retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[1].Field = "Augmented Type";
                    // Rows 2..4 follow the programmable supply layout. Voltages are in 100 mV
                    // units and current in 50 mA units; for example, 210 gives 21000 mV.
                    subfield = GetBitField(pdo, 28, 2);
                    // Bits 28..29 select the augmented subtype. Only subtype 0 has a layout here.
                    retval[1].Value = $"0x{subfield:X}";
                    switch (subfield)
                    {
                        case 0:
                            retval[1].Analysis = "Programmable Power Supply";

                            retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[2].Field = "Max Voltage";
                            // This reads 8 bits from 17, while GetPDODescription masks 0x1FE0000,
                            // which is the same bits 17..24.
                            subfield = GetBitField(pdo, 17, 8);
                            retval[2].Value = $"0x{subfield:X}";
                            retval[2].Analysis = $"{subfield * 100}mV";

                            retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[3].Field = "Min Voltage";
                            subfield = GetBitField(pdo, 8, 8);
                            retval[3].Value = $"0x{subfield:X}";
                            retval[3].Analysis = $"{subfield * 100}mV";

                            retval[4] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[4].Field = "Max Current";
                            subfield = GetBitField(pdo, 0, 7);
                            retval[4].Value = $"0x{subfield:X}";
                            // Bits 0..6. For example, 60 gives 3000mA.
                            retval[4].Analysis = $"{subfield * 50}mA";

                            break;
                        default:
                            break;
                    }
                    break;
            }
            return retval;
        }

        /// <summary>
        /// The layout of the RDO rows depends on the PDO that it points to in src_Cap. With no
        /// source capability event given, every row is left null.
        /// </summary>
        public PDListenerPage.DataObjectDetailListViewItem[] GetRequestMessageDataObjectListViewItems(UInt32 rdo, PDEvent src_Cap)
        {
            // Rows 8 and 9 are not filled by any branch, so at most rows 0..7 are set.
            PDListenerPage.DataObjectDetailListViewItem[] retval = new PDListenerPage.DataObjectDetailListViewItem[10];
            if (src_Cap == null)
                return retval;

            retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[0].Field = "Object Position";
            // Bits 28..30 are shown as the PDO number the request refers to.
            UInt32 field = GetBitField(rdo, 28, 3);
            retval[0].Value = $"0x{field:X0}";
            retval[0].Analysis = $"Object(PDO) {field}";

            retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[1].Field = "GiveBackFlag";
            field = GetBitField(rdo, 27, 1);
            retval[1].Value = $"{field}b";
            if (field != 0)
            {
                retval[1].Analysis = "True";
            }
            else
            {
                retval[1].Analysis = "False";
            }

            retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[2].Field = "Capability Mismatch";
            field = GetBitField(rdo, 26, 1);
            retval[2].Value = $"{field}b";
            if (field != 0)
            {
                retval[2].Analysis = "True";
            }
            else
            {
                retval[2].Analysis = "False";
            }

            retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[3].Field = "USB Communications Capable";
            field = GetBitField(rdo, 25, 1);
            retval[3].Value = $"{field}b";
            if (field != 0)
            {
                retval[3].Analysis = "True";
            }
            else
            {
                retval[3].Analysis = "False";
            }

            retval[4] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[4].Field = "No USB Suspend";
            field = GetBitField(rdo, 24, 1);
            retval[4].Value = $"{field}b";
            if (field != 0)
            {
                retval[4].Analysis = "True";
            }
            else
            {
                retval[4].Analysis = "False";
            }

            retval[5] = new PDListenerPage.DataObjectDetailListViewItem();
            retval[5].Field = "Unchunked Extended Messages Supported";
            field = GetBitField(rdo, 23, 1);
            retval[5].Value = $"{field}b";
            if (field != 0)
            {
                retval[5].Analysis = "True";
            }
            else
            {
                retval[5].Analysis = "False";
            }

            // The object position is 1-based, so subtract one to get the index into src_Cap. A
            // position of 0 gives index -1, and GetDataObject would then read from byte -2.
            PDOType pdoType = GetPDOType(src_Cap.GetDataObject((int)GetBitField(rdo, 28, 3) - 1));
            // The PDO type comes from src_Cap's object, not from the RDO. Battery and Variable
            // PDOs leave rows 6 and 7 null.
            switch (pdoType)
            {
                case PDOType.Fixed:
                    retval[6] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[6].Field = "Operating Current";
                    UInt32 subfield = GetBitField(rdo, 10, 10);
                    retval[6].Value = $"0x{subfield:X0}";
                    // Both Fixed current fields use 10 mA units; for example, 300 gives 3000mA and
                    // 150 gives 1500mA.
                    retval[6].Analysis = $"{subfield * 10}mA";

                    retval[7] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[7].Field = "Maximum Operating Current";
                    subfield = GetBitField(rdo, 0, 10);
                    retval[7].Value = $"0x{subfield:X0}";
                    retval[7].Analysis = $"{subfield * 10}mA";
                    break;
                case PDOType.Augmented:
                    retval[6] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[6].Field = "Output Voltage";
                    // Augmented requests carry output voltage in 20 mV units (bits 9..19) and
                    // current in 50 mA units (bits 0..6). For example, 250 gives 5000 mV.
                    subfield = GetBitField(rdo, 9, 11);
                    retval[6].Value = $"0x{subfield:X0}";
                    retval[6].Analysis = $"{subfield * 20}mV";

                    retval[7] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[7].Field = "Operating Current";
                    subfield = GetBitField(rdo, 0, 7);
                    retval[7].Value = $"0x{subfield:X0}";
                    retval[7].Analysis = $"{subfield * 50}mA";
                    break;
            }
            return retval;
        }

        /// <summary>
        /// objectPos 0 is the VDM header itself. Later positions are decoded only for ACKs to
        /// Discover Identity or Discover SVIDs, using vdmHeader to tell which.
        /// </summary>
        public string GetVDODescription(uint vdo,uint vdmHeader,int objectPos)
        {
            // The result is built by appending; unhandled positions or commands return an empty
            // string.
            string retval = "";
            if(objectPos == 0)
            {
                if (GetBitField(vdo, 15, 1) != 0)
                {
                    retval += "Structured ";
                    // Example: vdo 0x12348041 has bit 15 set, SVID 0x1234, version bits 0, command
                    // type 1 and command 1, giving "Structured V1 SVID:1234 Cmd:ACK
                    // Discover_Identity".
                    uint svid = (vdo & 0xFFFF0000) >> 16;
                    uint ver = (vdo & 0x6000) >> 13;
                    uint cmdType = ((vdo & 0xC0) >> 6);
                    uint command = (vdo & 0x1F);
                    // The two version bits are shown plus one, so a field of 0 prints as V1 and 1
                    // as V2.
                    retval += $"V{ver+1} ";
                    retval += $"SVID:{svid:X4} ";
                    retval += "Cmd:";
                    switch (cmdType)
                    {
                        case 0:
                            retval += "REQ ";
                            break;
                        case 1:
                            retval += "ACK ";
                            break;
                        case 2:
                            retval += "NAK ";
                            break;
                        case 3:
                            retval += "BUSY ";
                            break;
                        default:
                            retval += "Unknown ";
                            break;
                    }
                    // Commands 1..6 have names. Command 0 and codes 7..31 print "Unknown ".
                    switch(command)
                    {
                        case 1:
                            retval += "Discover_Identity";
                            break;
                        case 2:
                            retval += "Discover_SVIDs";
                            break;
                        case 3:
                            retval += "Discover_Modes";
                            break;
                        case 4:
                            retval += "Enter_Mode";
                            break;
                        case 5:
                            retval += "Exit_Mode";
                            break;
                        case 6:
                            retval += "Attention";
                            break;
                        default:
                            retval += "Unknown ";
                            break;
                    }
                }
                else
                {
                    // Unstructured headers get no further fields, since their lower bits are not
                    // decoded here.
                    retval += "Unstructured ";
                }


            }
            else
            {
                // Only ACKs are decoded, because responder data only appears in an ACK. Positions
                // 1..4 are the ID header, cert stat, product and cable VDOs.
                if(GetVDOCommand(vdmHeader) == VDOCommand.Discover_Identity && GetVDOCommandType(vdmHeader) == VDOCommandType.ACK)
                {
                    if (objectPos == 1)
                    {
                        // This is the same non-plain-SOP test used by AnalysisSOP, so cable
                        // product type and cable VDO fields are shown only for SOP'/SOP'' traffic.
                        if((StartOfPacket &0xE0) != 0xE0)
                        {
                            VDOCableProductType ptype = GetCableProductType(vdo);
                            retval += $"{ptype} ";
                        }
                        // The vendor ID is the low 16 bits and prints as four hex digits; for
                        // example 0x18001234 on cable traffic gives "Passive_Cable VID:1234 ".
                        uint vid = (vdo & 0xFFFF);
                        retval += $"VID:{vid:X4} ";
                    }else if(objectPos == 2)
                    {
                        // The whole 32-bit value is printed, padded to eight hex digits.
                        retval += $"XID:{vdo:X8} ";
                    }else if(objectPos == 3)
                    {
                        // Example: 0xABCD0102 prints as "PID:ABCD bcd:0102".
                        retval += $"PID:{(vdo & 0xFFFF0000) >> 16:X4} bcd:{(vdo & 0xFFFF):X4}";
                    }
                    else if(objectPos == 4)
                    {
                        // On plain SOP this position adds nothing, so the returned text is empty.
                        if ((StartOfPacket & 0xE0) != 0xE0)
                        {
                            VDOCableMaximumVoltage vmax = GetCableMaximumVoltage(vdo);
                            VDOCableMaximumCurrent cmax = GetCableMaximumCurrent(vdo);
                            VDOCableUSBDataVersion sver = GetCableDataVersion(vdo);
                            switch(vmax)
                            {
                                case VDOCableMaximumVoltage.MaxVolt_20V:
                                    retval += "20V ";
                                    break;
                                case VDOCableMaximumVoltage.MaxVolt_30V:
                                    retval += "30V ";
                                    break;
                                case VDOCableMaximumVoltage.MaxVolt_40V:
                                    retval += "40V ";
                                    break;
                                case VDOCableMaximumVoltage.MaxVolt_50V:
                                    retval += "50V ";
                                    break;
                            }
                            switch(cmax)
                            {
                                case VDOCableMaximumCurrent.MaxCurrent_3A:
                                    retval += "3A ";
                                    break;
                                case VDOCableMaximumCurrent.MaxCurrent_5A:
                                    retval += "5A ";
                                    break;
                            }
                            switch(sver)
                            {
                                case VDOCableUSBDataVersion.USB2_Only:
                                    retval += "USB2.0 ";
                                    break;
                                case VDOCableUSBDataVersion.USB3_1_Gen1:
                                    retval += "USB3.1 Gen1 ";
                                    break;
                                case VDOCableUSBDataVersion.USB3_1_Gen2:
                                    retval += "USB3.1 Gen2 ";
                                    break;
                            }
                        }
                        
                    }

                }else if(GetVDOCommand(vdmHeader) == VDOCommand.Discover_SVIDs && GetVDOCommandType(vdmHeader) == VDOCommandType.ACK){
                    // Each Discover SVIDs VDO packs two 16-bit SVIDs, upper half first. A zero
                    // SVID is shown as the end of the list.
                    UInt16 svid = (UInt16)((vdo & 0xFFFF0000) >> 16);
                    // Example: 0x12340000 gives "SVID:1234 SVID:End ".
                    if(svid == 0)
                        retval += "SVID:End ";
                    else
                        retval += $"SVID:{svid:X4} ";
                    svid = (UInt16)(vdo & 0xFFFF);
                    if (svid == 0)
                        retval += "SVID:End ";
                    else
                        retval += $"SVID:{svid:X4} ";
                }
            }
            return retval;
        }
        /// <summary>
        /// In this method objectPos is 1-based (1 is the VDM header), unlike GetVDODescription,
        /// where 0 is the header. object2 must be the ID header VDO, because its product type
        /// selects the cable VDO layout.
        /// </summary>
        public PDListenerPage.DataObjectDetailListViewItem[] GetVendorDefinedMessageDataObjectListViewItems(uint vdo, uint vdmHeader, uint objectPos,PDMessageDataRole datarole, PDMessageSOP sop,uint object2)
        {
            // Fifteen slots are allocated; the cable VDO layout for an active cable is the largest
            // user, reaching index 10.
            PDListenerPage.DataObjectDetailListViewItem[] retval = new PDListenerPage.DataObjectDetailListViewItem[15];
            // Position 1 is the VDM header. Rows 2..5 are added only when the structured bit is
            // set; for unstructured headers only SVID and the structured flag are filled.
            if (objectPos == 1)
            {
                retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
                retval[0].Field = "SVID";
                uint field = GetBitField(vdo, 16, 16);
                // No zero padding applies here, so SVID 0x00FF prints as "0xFF" in both Value and
                // Analysis.
                retval[0].Value = $"0x{field:X0000}";
                retval[0].Analysis = $"SVID:0x{field:X0000}";

                retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                retval[1].Field = "Structured VDM";
                field = GetBitField(vdo, 15, 1);
                retval[1].Value = $"{field}b";
                if (field != 0)
                {
                    retval[1].Analysis = "True";
                }
                else
                {
                    retval[1].Analysis = "False";
                }

                if (field != 0)
                {
                    retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[2].Field = "Structured VDM Version";
                    field = GetBitField(vdo, 13, 2);
                    retval[2].Value = $"0x{field:X0}";
                    switch (field)
                    {
                        case 0:
                            retval[2].Analysis = "Version 1.0";
                            break;
                        case 1:
                            retval[2].Analysis = "Version 2.0";
                            break;
                        default:
                            retval[2].Analysis = "Reserved";
                            break;
                    }

                    retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[3].Field = "Object Position";
                    // Bits 8..10 are the object position carried by the header.
                    field = GetBitField(vdo, 8, 3);
                    retval[3].Value = $"0x{field:X0}";
                    retval[3].Analysis = $"Object{field} referred";

                    retval[4] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[4].Field = "Command Type";
                    field = GetBitField(vdo, 6, 2);
                    retval[4].Value = $"0x{field:X0}";
                    // All four values of the two-bit command type have labels, so this row's
                    // Analysis is always set.
                    switch (field)
                    {
                        case 0:
                            retval[4].Analysis = "REQ";
                            break;
                        case 1:
                            retval[4].Analysis = "ACK";
                            break;
                        case 2:
                            retval[4].Analysis = "NAK";
                            break;
                        case 3:
                            retval[4].Analysis = "BUSY";
                            break;
                    }

                    retval[5] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[5].Field = "Command";
                    field = GetBitField(vdo, 0, 5);
                    retval[5].Value = $"0x{field:X00}";
                    switch (field)
                    {
                        case 0:
                            retval[5].Analysis = "Reserved";
                            break;
                        case 1:
                            retval[5].Analysis = "Discover_Identity";
                            break;
                        case 2:
                            retval[5].Analysis = "Discover_SVIDs";
                            break;
                        case 3:
                            retval[5].Analysis = "Discover_Modes";
                            break;
                        case 4:
                            retval[5].Analysis = "Enter_Mode";
                            break;
                        case 5:
                            retval[5].Analysis = "Exit_Mode";
                            break;
                        case 6:
                            retval[5].Analysis = "Attention";
                            break;

                        default:
                            // The five-bit field is at most 0x1F, so the two ranges cover every
                            // command above 6.
                            if ((field >= 0x07) && (field <= 0x0F))
                            {
                                retval[5].Analysis = "Reserved";
                            }
                            else if ((field >= 0x10) && (field <= 0x1F))
                            {
                                retval[5].Analysis = "SVID Specific Commands";
                            }
                            break;
                    }
                }
            }
            else
            {
                // Later positions are decoded only for ACKs, as in GetVDODescription, but here
                // objectPos 2 is the ID header. datarole and sop come from the arguments, not from
                // this instance.
                if (GetVDOCommand(vdmHeader) == VDOCommand.Discover_Identity && GetVDOCommandType(vdmHeader) == VDOCommandType.ACK)
                {
                    if (objectPos == 2)
                    {
                        retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[0].Field = "USB Host Capable";
                        uint field = GetBitField(vdo, 31, 1);
                        retval[0].Value = $"{field}b";
                        if (field != 0)
                        {
                            retval[0].Analysis = "True";
                        }
                        else
                        {
                            retval[0].Analysis = "False";
                        }

                        retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[1].Field = "USB Device Capable";
                        field = GetBitField(vdo, 30, 1);
                        retval[1].Value = $"{field}b";
                        if (field != 0)
                        {
                            retval[1].Analysis = "True";
                        }
                        else
                        {
                            retval[1].Analysis = "False";
                        }

                        retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[2].Field = "Product Type";
                        field = GetBitField(vdo, 27, 3);
                        retval[2].Value = $"0x{field:X0}";
                        // Product type meanings depend on the context. A UFP sender on SOP gets
                        // the product list, and a cable SOP gets the cable list. Any other case
                        // leaves the analysis text empty.
                        if (datarole == PDMessageDataRole.UFP && sop == PDMessageSOP.SOP)
                        {
                            switch (field)
                            {
                                case 0:
                                    retval[2].Analysis = "Undefined";
                                    break;
                                case 1:
                                    retval[2].Analysis = "PDUSB Hub";
                                    break;
                                case 2:
                                    retval[2].Analysis = "PDUSB Peripheral";
                                    break;
                                case 5:
                                    retval[2].Analysis = "AMA";
                                    break;
                                default:
                                    retval[2].Analysis = "Reserved";
                                    break;

                            }
                        }
                        else if(sop == PDMessageSOP.SOP1 || sop == PDMessageSOP.SOP2)
                        {
                            switch (field)
                            {
                                case 0:
                                    retval[2].Analysis = "Undefined";
                                    break;
                                case 3:
                                    retval[2].Analysis = "Passive Cable";
                                    break;
                                case 4:
                                    retval[2].Analysis = "Active Cable";
                                    break;
                                default:
                                    retval[2].Analysis = "Reserved";
                                    break;

                            }
                        }
                        retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[3].Field = "SVID";
                        field = GetBitField(vdo, 0, 16);
                        retval[3].Value = $"0x{field:X4}";
                        retval[3].Analysis = $"SVID:0x{field:X4}";

                    }else if(objectPos == 3)
                    {
                        retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[0].Field = "XID";
                        // Length 32 from bit 0 returns the whole VDO unchanged.
                        uint field = GetBitField(vdo, 0, 32);
                        retval[0].Value = $"0x{field:X8}";
                        retval[0].Analysis = $"XID:0x{field:X8}";
                    }else if(objectPos == 4)
                    {
                        retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[0].Field = "USB Product ID";
                        uint field = GetBitField(vdo, 16, 16);
                        retval[0].Value = $"0x{field:X4}";
                        retval[0].Analysis = $"PID:0x{field:X4}";

                        retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                        retval[1].Field = "bcdDevice";
                        field = GetBitField(vdo, 0, 16);
                        retval[1].Value = $"0x{field:X4}";
                        retval[1].Analysis = $"bcdDevice:0x{field:X4}";
                    }else if(objectPos == 5)
                    {
                        // The cable VDO is decoded only for SOP1 or SOP2; otherwise the array
                        // comes back with all rows null.
                        if (sop == PDMessageSOP.SOP1 || sop == PDMessageSOP.SOP2)
                        {
                            // object2 must be the ID header VDO; its bits 27..29 give 3 for a
                            // passive cable and 4 for an active cable.
                            uint productType = GetBitField(object2, 27, 3);

                            retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[0].Field = "HW Version";
                            uint field = GetBitField(vdo, 28, 4);
                            retval[0].Value = $"0x{field:X1}";
                            retval[0].Analysis = $"HW Version:0x{field:X1}";

                            retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[1].Field = "FW Version";
                            field = GetBitField(vdo, 24, 4);
                            retval[1].Value = $"0x{field:X1}";
                            retval[1].Analysis = $"FW Version:0x{field:X1}";

                            retval[2] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[2].Field = "VDO Version";
                            field = GetBitField(vdo, 21, 3);
                            retval[2].Value = $"0x{field:X1}";
                            switch (field)
                            {
                                case 0:
                                    retval[2].Analysis = "VDO Version:1.0";
                                    break;
                                default:
                                    retval[2].Analysis = "Reserved";
                                    break;
                            }
                            retval[3] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[3].Field = "USB C-C/Captive";
                            field = GetBitField(vdo, 18, 2);
                            // X2 pads to two hex digits, so 2 prints as "0x02", unlike the
                            // one-digit rows around it.
                            retval[3].Value = $"0x{field:X2}";
                            switch (field)
                            {
                                case 2:
                                    retval[3].Analysis = "USB Type-C";
                                    break;
                                case 3:
                                    retval[3].Analysis = "Captive";
                                    break;
                                default:
                                    retval[3].Analysis = "Reserved";
                                    break;
                            }
                            retval[4] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[4].Field = "Cable Latency";
                            // Four bits from 13 cover bits 13..16. Codes 1..8 map to latency
                            // ranges and 0 or 9..15 to Reserved.
                            field = GetBitField(vdo, 13, 4);
                            retval[4].Value = $"0x{field:X1}";
                            switch (field)
                            {
                                case 1:
                                    retval[4].Analysis = "<10ns(0~1m)";
                                    break;
                                case 2:
                                    retval[4].Analysis = "10ns~20ns(1m~2m)";
                                    break;
                                case 3:
                                    retval[4].Analysis = "20ns~30ns(2m~3m)";
                                    break;
                                case 4:
                                    retval[4].Analysis = "30ns~40ns(3m~4m)";
                                    break;
                                case 5:
                                    retval[4].Analysis = "40ns~50ns(4m~5m)";
                                    break;
                                case 6:
                                    retval[4].Analysis = "50ns~60ns(5m~6m)";
                                    break;
                                case 7:
                                    retval[4].Analysis = "60ns~70ns(6m~7m)";
                                    break;
                                case 8:
                                    retval[4].Analysis = ">70ns(>7m)";
                                    break;

                                default:
                                    retval[4].Analysis = "Reserved";
                                    break;

                            }

                            retval[5] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[5].Field = "Cable Termination Type";
                            field = GetBitField(vdo, 11, 2);
                            retval[5].Value = $"0x{field:X1}";
                            switch (field)
                            {
                                case 0:
                                    retval[5].Analysis = "Vconn not required";
                                    break;
                                case 1:
                                    retval[5].Analysis = "Vconn required";
                                    break;
                                default:
                                    retval[5].Analysis = "Reserved";
                                    break;
                            }

                            retval[6] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[6].Field = "Maximum VBUS Voltage";
                            field = GetBitField(vdo, 9, 2);
                            retval[6].Value = $"0x{field:X1}";
                            // Both VBUS voltage bits are covered by the four cases, so this row
                            // always gets an Analysis.
                            switch (field)
                            {
                                case 0:
                                    retval[6].Analysis = "20V";
                                    break;
                                case 1:
                                    retval[6].Analysis = "30V";
                                    break;
                                case 2:
                                    retval[6].Analysis = "40V";
                                    break;
                                case 3:
                                    retval[6].Analysis = "50V";
                                    break;
                            }

                            retval[7] = new PDListenerPage.DataObjectDetailListViewItem();
                            retval[7].Field = "Maximum VBUS Current";
                            field = GetBitField(vdo, 5, 2);
                            retval[7].Value = $"0x{field:X1}";
                            switch (field)
                            {
                                case 1:
                                    retval[7].Analysis = "3A";
                                    break;
                                case 2:
                                    retval[7].Analysis = "5A";
                                    break;
                                default:
                                    retval[7].Analysis = "Reserved";
                                    break;
                            }

                            // The active layout adds VBUS-through and SOP'' controller bits.
                            if (productType == (uint)VDOCableProductType.Passive_Cable)
                            {
                                retval[8] = new PDListenerPage.DataObjectDetailListViewItem();
                                retval[8].Field = "USB SuperSpeed Support";
                                field = GetBitField(vdo, 0, 3);
                                retval[8].Value = $"0x{field:X1}";
                                switch (field)
                                {
                                    case 0:
                                        retval[8].Analysis = "USB2.0 Only";
                                        break;
                                    case 1:
                                        retval[8].Analysis = "USB3.1 Gen1";
                                        break;
                                    case 2:
                                        retval[8].Analysis = "USB3.1 Gen1 and Gen2";
                                        break;
                                    default:
                                        retval[8].Analysis = "Reserved";
                                        break;
                                }
                            }
                            else if (productType == (uint)VDOCableProductType.Active_Cable)
                            {
                                retval[8] = new PDListenerPage.DataObjectDetailListViewItem();
                                retval[8].Field = "VBUS Through Cable";
                                field = GetBitField(vdo, 4, 1);
                                retval[8].Value = $"{field}b";
                                if (field != 0)
                                {
                                    retval[8].Analysis = "True";
                                }
                                else
                                {
                                    retval[8].Analysis = "False";
                                }

                                retval[9] = new PDListenerPage.DataObjectDetailListViewItem();
                                retval[9].Field = "SOP\" Controller present";
                                field = GetBitField(vdo, 3, 1);
                                retval[9].Value = $"{field}b";
                                if (field != 0)
                                {
                                    retval[9].Analysis = "True";
                                }
                                else
                                {
                                    retval[9].Analysis = "False";
                                }

                                retval[10] = new PDListenerPage.DataObjectDetailListViewItem();
                                retval[10].Field = "USB SuperSpeed Support";
                                field = GetBitField(vdo, 0, 3);
                                retval[10].Value = $"0x{field:X1}";
                                switch (field)
                                {
                                    case 0:
                                        retval[10].Analysis = "USB2.0 Only";
                                        break;
                                    case 1:
                                        retval[10].Analysis = "USB3.2 Gen1";
                                        break;
                                    case 2:
                                        retval[10].Analysis = "USB3.2 Gen2";
                                        break;
                                    case 3:
                                        retval[10].Analysis = "USB4.0 Gen3";
                                        break;
                                    default:
                                        retval[10].Analysis = "Reserved";
                                        break;
                                }
                            }

                        }
                    }
                }else if(GetVDOCommand(vdmHeader) == VDOCommand.Discover_SVIDs && GetVDOCommandType(vdmHeader) == VDOCommandType.ACK)
                {

                    // Any position after the header is treated as a pair of SVIDs, upper half
                    // first. A zero half shows as "End".
                    retval[0] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[0].Field = "SVID";
                    uint field = GetBitField(vdo, 16, 16);
                    retval[0].Value = $"0x{field:X4}";
                    if(field!=0)
                        retval[0].Analysis = $"SVID:0x{field:X4}";
                    else
                        retval[0].Analysis = "End";

                    retval[1] = new PDListenerPage.DataObjectDetailListViewItem();
                    retval[1].Field = "SVID";
                    field = GetBitField(vdo, 0, 16);
                    retval[1].Value = $"0x{field:X4}";
                    if(field!=0)
                        retval[1].Analysis = $"SVID:0x{field:X4}";
                    else
                        retval[1].Analysis = $"End";

                }
            }
            return retval;
        }
        public string GetPDODescription(UInt32 pdo)
        {
            // Each branch turns its raw fields into volts, amps or watts using doubles and prints
            // two decimals.
            PDOType pdoType = GetPDOType(pdo);
            if (pdoType == PDOType.Fixed)
            {
                // Bits 10..19 hold voltage in 50 mV units and bits 0..9 current in 10 mA units.
                // For example, 0x0001912C gives 100*0.05 = 5.00V and 300*0.01 = 3.00A.
                double voltage = ((pdo & 0xFFC00) >> 10) * 0.05;
                double current = (pdo & 0x3FF) * 0.010;
                return string.Format("Fixed {0:0.00}V @ {1:0.00}A", voltage, current);
            }
            else if (pdoType == PDOType.Battery)
            {
                // Example: max 420, min 100 and power 60 give "Battery 5.00V-21.00V 15.00W"; the
                // minimum is printed first.
                double MaxVoltage = ((pdo & 0x3FF00000) >> 20) * 0.05;
                double MinVoltage = ((pdo & 0xFFC00) >> 10) * 0.05;
                double PMax = (pdo & 0x3FF) * 0.25;
                return String.Format("Battery {0:0.00}V-{1:0.00}V {2:0.00}W", MinVoltage, MaxVoltage, PMax);
            }
            else if (pdoType == PDOType.Variable)
            {
                double MaxVoltage = ((pdo & 0x3FF00000) >> 20) * 0.05;
                double MinVoltage = ((pdo & 0xFFC00) >> 10) * 0.05;
                // Variable uses the Battery voltage bits with current in 10 mA units; max 420, min
                // 100 and 300 give "Variable 5.00V-21.00V 3.00A".
                double Imax = (pdo & 0x3FF) * 0.010;
                return String.Format("Variable {0:0.00}V-{1:0.00}V {2:0.00}A", MinVoltage, MaxVoltage, Imax);
            }
            else if (pdoType == PDOType.Augmented)
            {
                // For programmable supply PDOs, voltage is in 100 mV units and current in 50 mA
                // units. For example, max voltage 210 gives 21.00V and current 60 gives 3.00A.
                double MaxVoltage = ((pdo & 0x1FE0000) >> 17) * 0.1;
                // Minimum voltage is bits 8..15 and current bits 0..6. Every augmented PDO is
                // printed with this layout and the "PPS" label, whatever its subtype bits.
                double MinVoltage = ((pdo & 0xFF00) >> 8) * 0.1;
                double Imax = (pdo & 0x7F) *0.05;
                return String.Format("PPS {0:0.00}V-{1:0.00}V {2:0.00}A", MinVoltage, MaxVoltage, Imax);
            }

            return "Unknown";
        }

        public string GetRDODescription(UInt32 rdo, PDEvent srcCap)
        {
            // The object position is the top four bits; it is 1-based, so the index into srcCap is
            // objPos-1. Battery and Variable PDOs fall through to "Not supported".
            int objPos = (int)(rdo >> 28);
            if (srcCap == null)
                return "Unknown(No known src_cap)";

            // The PDO comes from srcCap's own packet, at byte 2 + 4*(objPos-1). For example,
            // objPos 2 reads bytes 6..9 of srcCap.
            PDOType pdoType = GetPDOType(srcCap.GetDataObject(objPos - 1));
            switch (pdoType)
            {
                case PDOType.Fixed:
                    // The operating current field (bits 10..19) is in 10 mA units. For example,
                    // 300 gives 3.00A.
                    double operatingI = ((rdo & 0xFFC00) >> 10) * 0.010;
                    return string.Format(Resources.PDPacketText.RequestThexthPDOOperatingCurrentx, objPos, operatingI);
                
                case PDOType.Augmented:
                    // Bits 0..6 in 50 mA units; for example, 60 gives 3.00A. The format receives
                    // position, current and voltage in that order.
                    double maxI = (rdo & 0x7F) * 0.05;
                    // The output voltage field (bits 9..19) is in 20 mV units. For example, 450
                    // gives 9.00V.
                    double opV = ((rdo & 0xFFE00) >> 9) * 0.020;
                    return String.Format(Resources.PDPacketText.RequestThexthPDOOperatingCurrentxVoltagex, objPos, maxI, opV);

            }
            return "Unknown(Not supported)";
        }
        #endregion
    }
}
