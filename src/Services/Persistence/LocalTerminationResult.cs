namespace ElreRo.Desktop.Services.Persistence

{
    /// <summary>

    /// What a local logout achieved.  It records how the logout finished, what the delete reported,
    /// and how many marker channels were written out of how many.

    ///

    /// The marker counts are a TALLY of a primitive's own bool.  They are NOT a balance verdict.

    /// </summary>

    public sealed record LocalTerminationResult(

        LocalTerminationOutcome Outcome,

        DeleteResult Delete,

        int MarkerChannelsWritten,

        int MarkerChannelsTotal)
    {
    }
}
