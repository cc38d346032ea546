namespace ElleLix.Historian.Models
{
    /// <summary>
    /// Which state statistics a summary holds: both, states cut at the interval edges, or only
    /// states wholly inside an interval.
    /// </summary>
    public enum SummaryOption
    {
        All,
        Split,
        Contained
    }
}
