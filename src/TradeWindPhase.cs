namespace TradeWind;

/// <summary>
/// Member names reach the page through ToString. The page shows an ETA only for Outbound and
/// Returning, so renaming those changes it.
/// </summary>
public enum TradeWindPhase
{
    Idle,

    /// <summary>Ship undocking from the origin wharf.</summary>
    Departing,

    /// <summary>Sailing origin to destination, wall-clock ETA.</summary>
    Outbound,

    /// <summary>Arriving at the destination dock.</summary>
    ArrivingDest,

    /// <summary>Moving cargo from ship to destination unload container.</summary>
    UnloadingDest,

    /// <summary>Moving cargo from destination load container to ship.</summary>
    LoadingDest,

    /// <summary>Sailing destination to origin, wall-clock ETA.</summary>
    Returning,

    /// <summary>Arriving back at the origin dock.</summary>
    ArrivingOrigin,

    /// <summary>Moving cargo from ship to origin unload container.</summary>
    UnloadingOrigin,

    Waiting
}
