using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObbeDor;

/// <summary>Result of pairing this device with a user account.</summary>
public sealed record PairResult(string Token, string DeviceId, PairUser User);

/// <summary>The user block of a pair response.</summary>
public sealed record PairUser(string Email, string Name, string? Locale);

/// <summary>One item of a claimed signing job.</summary>
public sealed record JobItem(
    string Id,
    string Op,
    JsonElement Label,
    string PayloadBase64,
    string PayloadSha256);

/// <summary>A claimed signing job.</summary>
public sealed record SigningJob(
    string Id,
    string Kind,
    JsonElement Summary,
    DateTimeOffset ExpiresAt,
    List<JobItem> Items,
    bool Confirmed = false,
    string? CertSerial = null);

/// <summary>One error of a report outcome.</summary>
public sealed record UjpError(string Code, string Message);

/// <summary>The outcome of a completed job.</summary>
public sealed record Outcome(
    string Kind,
    string? Euid,
    string? Reason,
    string? Message,
    List<UjpError> Errors);

/// <summary>Result of completing a job.</summary>
public sealed record CompleteResult(bool Ok, Outcome Outcome, string Error);
