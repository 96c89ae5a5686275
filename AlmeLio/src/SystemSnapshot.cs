/// <summary>
/// Immutable point-in-time view of system resources.
/// </summary>
public record SystemSnapshot
{
    public DateTimeOffset Timestamp { get; init; }
    public double CpuUsagePercent { get; init; }
    public long TotalMemoryBytes { get; init; }
    public long AvailableMemoryBytes { get; init; }
    /// <summary>
    /// Stored on its own rather than computed from TotalMemoryBytes minus AvailableMemoryBytes, so
    /// the two values need not agree.
    /// </summary>
    public long UsedMemoryBytes { get; init; }
    /// <summary>
    /// Starts as a default-constructed DriveStorageInfo, so ToString has an instance to read unless
    /// one is supplied.
    /// </summary>
    public DriveStorageInfo PrimaryDrive { get; init; } = new();
    public bool IsContainer { get; init; }

    /// <summary>
    /// Divides bytes by 2^30 to get GB, for example 4294967296 / 8589934592 prints 4.0 / 8.0 GB
    /// (50.0%); a zero total shows 0% instead of dividing by zero.
    /// </summary>
    public override string ToString()
        => $"""
            System Metrics @ {Timestamp:HH:mm:ss UTC}{(IsContainer ? " [Container]" : "")}
            ─────────────────────────────────
            CPU Usage:    {CpuUsagePercent:F1}%
            Memory:       {UsedMemoryBytes / 1.073741824e9:F1} / {TotalMemoryBytes / 1.073741824e9:F1} GB ({(TotalMemoryBytes > 0 ? (double)UsedMemoryBytes / TotalMemoryBytes * 100 : 0):F1}%)
            Disk ({PrimaryDrive.DriveName}): {PrimaryDrive.UsedGB:F1} / {PrimaryDrive.TotalGB:F1} GB ({PrimaryDrive.UsagePercent:F1}%)
            """;
}
