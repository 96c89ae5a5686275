/// <summary>
/// Storage figures of one drive, for the system snapshot.
/// </summary>
public record DriveStorageInfo
{
    public string DriveName { get; init; } = "";
    public long TotalBytes { get; init; }
    public long UsedBytes { get; init; }
    public double TotalGB => TotalBytes / 1.073741824e9;
    public double UsedGB => UsedBytes / 1.073741824e9;
    public double UsagePercent => TotalBytes > 0 ? (double)UsedBytes / TotalBytes * 100 : 0;
}
