using System.Net;

namespace Dorvalix.Plugins.Klarna.Api;

/// <summary>
/// A failed call to Klarna.
/// </summary>
/// <remarks>
/// The message names what Klarna answered: the status, the error code and the
/// correlation id. It does not name the request, which carries the payer's data.
/// </remarks>
public sealed class KlarnaApiException : Exception
{
    /// <summary>
    /// Creates an exception for a failed call.
    /// </summary>
    /// <param name="operation">What was being done, named in the message; never null.</param>
    /// <param name="status">The answer's status, or null when there was no usable answer.</param>
    /// <param name="errorCode">Klarna's error code; may be null.</param>
    /// <param name="correlationId">Klarna's correlation id for the call; may be null.</param>
    public KlarnaApiException(string operation, HttpStatusCode? status, string? errorCode, string? correlationId)
        : base(BuildMessage(operation, status, errorCode, correlationId))
    {
        Status = status;
        ErrorCode = errorCode;
        CorrelationId = correlationId;
    }

    /// <summary>The status, or null when there was no usable answer.</summary>
    public HttpStatusCode? Status { get; }

    /// <summary>Klarna's error code, or null.</summary>
    public string? ErrorCode { get; }

    /// <summary>Klarna's correlation id for the call.</summary>
    public string? CorrelationId { get; }

    /// <summary>
    /// True when trying again is reasonable: there was no usable answer, the call
    /// was rate limited, or the server failed.
    /// </summary>
    public bool IsTransient
    {
        get
        {
            // A null status also covers a 2xx answer whose body had the wrong shape, so that case
            // counts as transient too. Any status of 500 or above counts, as does 429.
            return Status is null
                || (int)Status >= 500
                || Status is HttpStatusCode.TooManyRequests;
        }
    }

    /// <summary>Builds a message that names what Klarna answered.</summary>
    private static string BuildMessage(
        string operation,
        HttpStatusCode? status,
        string? errorCode,
        string? correlationId)
    {
        // With no status, the message says "an unreadable answer" instead of a number.
        string answer = status is { } known ? $"status {(int)known}" : "an unreadable answer";

        return $"Klarna {operation} failed with {answer} (error code '{Clean(errorCode)}', "
            + $"correlation id '{Clean(correlationId)}').";
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, hyphens and underscores, at most 64 of
    /// them. Nothing else that was echoed back in an answer reaches a log line.
    /// </summary>
    private static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "none";
        }

        // Characters are filtered first and the result is then cut to 64. For example, "ab c!"
        // becomes "abc".
        string kept = new(value
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            .Take(64)
            .ToArray());

        // A value with nothing left after filtering reads "none", the same as an absent value.
        return kept.Length is 0 ? "none" : kept;
    }
}
