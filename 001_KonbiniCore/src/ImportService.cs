namespace Konbini.Core;

// SKELETON (issue 8): replace with the real implementation.
public sealed record ImportPhoto(string RelativePath, long Length, DateTime ModifiedUtc);

public sealed class ImportService
{
    public object Scan(string root, CancellationToken token, IProgress<TransferProgress>? progress = null) => throw new NotImplementedException();
    public Task<object> CopyAsync(string root, IReadOnlyList<ImportPhoto> photos, string destination, CancellationToken token, IProgress<TransferProgress>? progress = null) => throw new NotImplementedException();
}
