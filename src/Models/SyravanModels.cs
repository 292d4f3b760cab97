namespace FendeDor.Models;

/// <summary>
/// Result of payload sharing across multiple INF copies of one driver payload.
/// </summary>
public sealed record PayloadSharingResult(
    int LinkedFiles,
    long LinkedBytes,
    int SeparateFiles,
    long SeparateBytes,
    int UnmappedFiles)
{
    public bool HasLinks => LinkedFiles > 0;
    /// <summary>
    /// A payload with no files at all is not fully shared.
    /// </summary>
    public bool FullyShared => LinkedFiles > 0 && SeparateFiles == 0 && UnmappedFiles == 0;
}

/// <summary>
/// Progress state of a single INF registration.
/// </summary>
public sealed record InfRegistrationProgress(
    string RelativePath,
    InfRegistrationState State,
    string? StoreInfPath = null,
    string? PublishedName = null,
    bool ExistedBeforeRun = false,
    TimeSpan Elapsed = default,
    PayloadSharingResult? Sharing = null,
    string? Error = null);

/// <summary>
/// Summary of a driver store registration run.
/// </summary>
public sealed record DriverRegistrationResult(
    IReadOnlyList<InfRegistrationProgress> Items,
    bool Cancelled)
{
    /// <summary>
    /// An empty run is never completed; every item must be Registered or Reused.
    /// </summary>
    public bool Completed => !Cancelled && Items.Count > 0 && Items.All(item =>
        item.State is InfRegistrationState.Registered or InfRegistrationState.Reused);

    /// <summary>
    /// Items without a sharing result count as not shared.
    /// </summary>
    public bool AllShared => Completed && Items.All(item => item.Sharing?.FullyShared == true);
}
