namespace AlmeLio.Cloud;

/// <summary>Outcome of a single cloud upload. <see cref="PermanentFailure"/>
/// marks a failure that retrying will not fix.</summary>
public sealed class UploadResult{
  /// <summary>
  /// Ok sets only Success, so its Error stays null and PermanentFailure false. Both failure
  /// factories leave Success false.
  /// </summary>
  public bool Success{get;init;}
  public bool PermanentFailure{get;init;}
  public string Error{get;init;}
  public static UploadResult Ok()=>new(){Success=true};
  /// <summary>Failure worth retrying.</summary>
  public static UploadResult Transient(string err)=>new(){Success=false,PermanentFailure=false,Error=err};
  /// <summary>Failure that no amount of retrying will fix.</summary>
  public static UploadResult Permanent(string err)=>new(){Success=false,PermanentFailure=true,Error=err};
}
