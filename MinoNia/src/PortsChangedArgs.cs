using System;

/// <summary>
/// Encapsulates event details when serial ports are altered.
/// </summary>
public class PortsChangedArgs : EventArgs {
    private readonly EventType _eventType;
    private readonly String[] _serialPorts;
    public PortsChangedArgs(EventType eventType, String[] serialPorts) {
        _eventType = eventType;
        // The array reference is kept as passed, so later changes by the caller show through
        // SerialPorts.
        _serialPorts = serialPorts;
    }

    public String[] SerialPorts {
        get { return _serialPorts; }
    }

    public EventType EventType {
        get { return _eventType; }
    }
}
