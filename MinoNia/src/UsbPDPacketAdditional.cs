/*
 * Enums describing USB Power Delivery message roles, revision and SOP target, plus event kinds;
 * the four attribute enums each end with Unknown.
 */
namespace MinoNia {
    public enum PDMessageDataRole {
        UFP,
        DFP,
        Unknown
    }

    public enum PDMessageHeaderRevision {
        Rev1,
        Rev2,
        Rev3,
        Unknown
    }

    public enum PDMessagePowerRole {
        Source,
        Sink,
        Unknown
    }

    public enum PDMessageSOP {
        SOP,
        SOP1,
        SOP2,
        Unknown
    }

    public enum PDEventType {
        Packet,
        CC1_Attach,
        CC2_Attach,
        Dettached,
        USBError,
        KeepAlive,
        /// <summary>
        /// Declared last, so its implicit value is 6.
        /// </summary>
        Attached
    }
}
