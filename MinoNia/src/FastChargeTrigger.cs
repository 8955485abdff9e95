using TorvevanLib;

namespace MinoNia
{
    /// <summary>
    /// The fast-charge trigger's state.
    /// </summary>
    enum FastChargePrimeStatus
    {
        Not_Running,
        Entering,
        Running,
        Exiting,
        ValueUpdating,
    }

    /// <summary>
    /// The trigger's state and the voltage and current last sent.
    /// </summary>
    struct FastChargeTriggerStatus_t
    {
        public FastChargePrimeStatus PrimeStatus;
        /// <summary>
        /// Set when a mode is entered, so the next tick sends the values even if unchanged.
        /// </summary>
        public bool FirstEnterFlag;
        public uint Voltage_mV, Current_mA;
    }

    /// <summary>
    /// One protocol of the trigger's list: its mode, which of the voltage (continuously or in steps)
    /// and the current limit it lets the sliders set, and the sliders' ranges in V and A.
    /// </summary>
    struct FastChargeProtocolInfo
    {
        public TorvevanProtocolFastCharge.FastChargeMode Mode;
        public bool VoltageProgrammable, VoltageStepProgrammable, CurrentProgrammable;
        public double VoltageMin_V, VoltageMax_V, VoltageStep_V, CurrentMin_A, CurrentMax_A;
    }
}
