/*
 * Download progress snapshot whose percentage is null without a positive total and is capped at
 * 100.
 */
namespace TalneVio.App.Core;

public sealed record DownloadProgress(long BytesReceived, long? TotalBytes)
{
    public double? Percent => TotalBytes is > 0
        ? Math.Min(100.0, BytesReceived * 100.0 / TotalBytes.Value)
        : null;
}
