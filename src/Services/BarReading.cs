namespace RepTracker.Services;

/// <summary>
/// Result of one bar reading; the sentinel fields use -1 for "not found" and 0 for "no shift".
/// </summary>
public struct BarReading
{
    /// <summary>
    /// When false, Reason carries the diagnostic text.
    /// </summary>
    public bool Ok;
    public float Percent;          // 0..100 within current tier
    public string? Reason;         // diagnostics: why Ok=false
    public int ArrowX;             // X of detected arrow tip (-1 if not found)
    public int TierShift;          // total x-shift detected (0 = no tier-up)
    public int BandY;              // y of the chosen fill band (-1 if no arrow)
}
