/*
 * Carries a result as a success flag with optional error details.
 */
namespace ZentaRio.Bridge;

/// <summary>
/// Error defaults to null when only Ok is given.
/// </summary>
public sealed record MailReply(bool Ok, ErrorInfo? Error = null);
