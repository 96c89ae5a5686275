using AlmeLio.SQL;

namespace AlmeLio.RealTime;

/// <summary>
/// Orders events oldest first by UTC tick count; null events are not handled.
/// </summary>
public class TimelineEventComparer : IComparer<AgentFileTimelineEvent>
{
   public int Compare(AgentFileTimelineEvent? x, AgentFileTimelineEvent? y)
      // Orders events by creation time.
      => x.CreatedDateTicksUTC.CompareTo(y.CreatedDateTicksUTC);
}

public class AgentFileTimelineEvent
{
   public AgentFileTimelineEvent()
   {
   }

   public AgentFileTimelineEvent(AgentFile f)
   {
      Id = f.ID;
      ObjectId = f.ObjectId;
      ObjectTypeId = f.ObjectTypeId;
      CreatedDateTicksUTC = f.CreatedDateTicksUTC;
      DurationSeconds = f.DurationSeconds;
      Filename = f.Filename;
      AgentFile = f;
   }

   public int Id { get; set; }
   public int ObjectId { get; set; }
   public int ObjectTypeId { get; set; }
   public long CreatedDateTicksUTC { get; set; }

   /// <summary>
   ///    Duration of the attached AgentFile when there is one; otherwise the stored value.
   /// </summary>
   private int _durationSeconds;

   /// <summary>
   /// An attached AgentFile takes precedence, so setting this property has no visible effect while
   /// one is attached.
   /// </summary>
   public int DurationSeconds
   {
      get => AgentFile?.DurationSeconds ?? _durationSeconds;
      set => _durationSeconds = value;
   }

   public string? Filename { get; set; }
   public bool HasFaulted { get; set; } // Tracks if the file errored out
   public AgentFile? AgentFile { get; set; }
}
