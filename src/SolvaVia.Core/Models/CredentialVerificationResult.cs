/*
 * Carries a verification status, message and retry delay; IsSuccess tests for Success, and Create
 * turns a null retry delay into TimeSpan.Zero.
 */
using System;
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record CredentialVerificationResult(
    CredentialVerificationStatus Status,
    string Message,
    TimeSpan RetryAfter)
{
    public bool IsSuccess => Status == CredentialVerificationStatus.Success;

    public static CredentialVerificationResult Create(
        CredentialVerificationStatus status,
        string message,
        TimeSpan? retryAfter = null)
        => new(status, message, retryAfter ?? TimeSpan.Zero);
}
