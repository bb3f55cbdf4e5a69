/*
 * Small value types of a tractor work session: the stage it is in, and how an attempt to start
 * the vehicle's pather turned out.
 */
namespace AutoTractorAI
{
    /// <summary>
    /// Saved with the session, so a loaded session resumes the stage it was in.
    /// </summary>
    public enum TractorSessionStage
    {
        ToWorkCell,
        Working,
        Parking
    }

    public enum TractorPathStartResult
    {
        Started,
        NotReady,
        Failed,
        InvalidTarget
    }
}
