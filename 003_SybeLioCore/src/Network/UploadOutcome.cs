/*
 * Classifies an upload attempt's result, separating success from retryable, permanent and
 * authorization failures.
 */
namespace SybeLio.Core.Network;

public enum UploadOutcome
{
    Succeeded,
    RetryableFailure,
    PermanentFailure,
    Unauthorized,
}
