namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// Pure arithmetic for the map's progress readout, kept free of game types so it can be
    /// tested on its own.
    /// </summary>
    internal static class ProgressMath
    {
        /// <summary>Sentinel for "not computed yet" / "not computable": callers show an em dash.</summary>
        internal const double Unknown = -1.0;

        /// <summary>
        /// The moon's completion percentage, or <see cref="Unknown"/> when it cannot be computed
        /// honestly: a negative completed count, a denominator of one or less, or more completed
        /// than available.
        /// </summary>
        internal static double MoonPercent(int completed, int available)
        {
            // A single available zone also counts as not computable. Example: 3 of 4 gives 75.0.
            if (completed < 0 || available <= 1 || completed > available) return Unknown; // stale save / undefined ratio
            // Multiplied as double before dividing, so nothing truncates: 1 of 3 gives 33.33...
            return completed * 100.0 / available;
        }

        /// <summary>
        /// Whether a map stats reading is usable: it needs both a percentage text and a real
        /// denominator (the screen reports zero available right after a scene load).
        /// </summary>
        internal static bool MapStatsReady(string percentText, int statAvailable)
            => !string.IsNullOrEmpty(percentText) && statAvailable > 1;

        /// <summary>
        /// The available count derived from the zone total minus the station's ground zones, or -1
        /// when that difference is not meaningful.
        /// </summary>
        internal static int DerivedAvailable(int zones, int stationGround)
        {
            // Example: 40 zones with 6 station ground zones give 34; 0 ground, or 6 of 6, give -1.
            if (zones <= 1 || stationGround <= 0 || stationGround >= zones) return -1;
            return zones - stationGround;
        }

        /// <summary>
        /// Whether a saved available count still applies: it must be real, and the zone and ground
        /// counts it was saved with must match the current ones.
        /// </summary>
        internal static bool SavedAvailableValid(int savedZones, int savedGround, int savedAvailable, int zones, int ground)
            => savedAvailable > 1 && zones > 0 && ground >= 0 && savedZones == zones && savedGround == ground;
    }
}
