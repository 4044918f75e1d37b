namespace BelviDor.License;

/// <summary>
/// Answer of the online licence check. Only Invalid revokes a key; Unreachable covers every
/// request that got no usable answer (network failure, non-success status, refused URL).
/// </summary>
public enum OnlineCheck { Valid, Invalid, Unreachable }
