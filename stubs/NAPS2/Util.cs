// Stands in for NAPS2.Sdk, which is not served here: how long work reports its progress and
// learns that it is cancelled.
namespace NAPS2.Util;

public delegate void ProgressCallback(int current, int max);

/// <summary>Whom to tell how far the work is, and the token that cancels it.</summary>
public readonly struct ProgressHandler(ProgressCallback? callback, CancellationToken cancelToken)
{
    internal CancellationToken CancelToken => cancelToken;

    internal void Report(int current, int max) => callback?.Invoke(current, max);
}
