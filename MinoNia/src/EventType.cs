/// <summary>
/// Two-value enum naming an insertion or a removal event.
/// </summary>
public enum EventType {
    Insertion,
    Removal,
}
