namespace RhinoPropertySync.Licensing
{
    /// <summary>Unchecked → Licensed / Locked.</summary>
    internal enum LicenseState
    {
        /// <summary>
        /// Releasing a seat returns to Unchecked, not Locked, so the next script open activates
        /// again.
        /// </summary>
        Unchecked = 0,
        Licensed = 1,
        Locked = 2
    }

    /// <summary>Normalized Keygen outcome so callers never parse status strings.</summary>
    internal enum ActivationResult
    {
        Approved,
        DeniedMachine,    // policy machine limit reached / this machine not registered
        DeniedSeats,      // all seats in use (machine/process cap reached)
        InvalidKey,       // unknown key, or key belongs to another account/policy
        /// <summary>
        /// Like UnknownError, treated as transient: the heartbeat and activation flow keep the
        /// cached key.
        /// </summary>
        ConnectionError,  // no internet / no DNS / timeout — the cached key is kept
        UnknownError      // unexpected server response — the cached key is kept
    }
}
