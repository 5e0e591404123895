/*
 * Immutable progress snapshot whose last four values default to zero when omitted.
 */
namespace DownloadsDetective.Services;

public sealed record ScanProgress(
    string Phase,
    string CurrentPath,
    long Files,
    long Folders,
    long Bytes,
    int Processed = 0,
    int Total = 0,
    long CacheHits = 0,
    TimeSpan Elapsed = default);
