using System.Linq;

namespace MinoNia {
    /// <summary>
    /// Order matters: members take implicit values 0, 1, 2 and so on, so inserting or reordering
    /// one shifts every value after it.
    /// </summary>
    public enum PDMessageType {
        /// <summary>
        /// The binary codes in the comments count from zero, so each member's value is the code
        /// shown, e.g. 0011 is 3 for ACCEPT.
        /// </summary>
        PD_CONTROL_MESSAGE_WAIT,					// 0000: Received Wait packet! The Sink asks us to retry our last PD_CMD. Note: Not to repeat any command but only the previous one, and only start its execution after tSinkRequest 
        PD_CONTROL_MESSAGE_VCONN_SWAP,				// 0001: Swap the Vconn.
        PD_CONTROL_MESSAGE_DR_SWAP,					// 0010: Swap the data role.
        PD_CONTROL_MESSAGE_ACCEPT,					// 0011: PD_CMD Accepted
        PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY,	// 0100: Need to send capability message!
        PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY,
        PD_CONTROL_MESSAGE_SOFT_RESET,				// 0110: Soft Reset.
        PD_CONTROL_MESSAGE_REJECT,                  // 0111: PD_CMD Rejected.
        PD_CONTROL_MESSAGE_GOODCRC,					// 1000: Our packet has been received correctly 
        /// <summary>
        /// Value 9; the comments on the neighbouring members imply binary 1001.
        /// </summary>
        PD_CONTROL_MESSAGE_PS_READY,
        PD_CONTROL_MESSAGE_PR_SWAP,
        PD_CONTROL_MESSAGE_NOT_SUPPORTED,           // 1011: Sink or Source does not support this command message.
        PD_CONTROL_MESSAGE_GET_SOURCE_CAPABILITY_EXTENDED,
        PD_CONTROL_MESSAGE_GET_STATUS,
        PD_CONTROL_MESSAGE_FR_SWAP,
        PD_CONTROL_MESSAGE_GET_PPS_STATUS,
        PD_CONTROL_MESSAGE_GET_COUNTRY_CODES,
        /// <summary>
        /// Last control type, value 17; data types follow directly and get no gap.
        /// </summary>
        PD_CONTROL_MESSAGE_GET_SINK_CAPABILITY_EXTENDED,
        //Data
        PD_DATA_MESSAGE_TYPE_SINK_CAPABILITY,       // PD Power Sink Capability received!
        /// <summary>
        /// Data types continue the count, so SINK_CAPABILITY is 18 and REQUEST is 19.
        /// </summary>
        PD_DATA_MESSAGE_TYPE_REQUEST,               // Sink requested from us
        PD_DATA_MESSAGE_TYPE_VDO,
        PD_DATA_MESSAGE_SOURCE_CAPABILITY,          // PD Power Source Capability received!
        PD_DATA_MESSAGE_VENDOR_DEFINED,             // UFP sent VDM to us
        //Other
        PD_HARDRESET,                               // PD Received Hard Reset signal
        PD_EXTENDED,                                // Extended Macro Signal Received!
        /// <summary>
        /// Value 25, the highest member; new members added before it change its value.
        /// </summary>
        UNKNOWN,

    }
}
