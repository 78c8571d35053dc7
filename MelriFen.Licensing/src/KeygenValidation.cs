namespace MelriFen.Licensing;

/// <param name="Code"><c>VALID</c>, or Keygen's code for why not.</param>
/// <param name="Detail">Keygen's human-readable reason for a non-valid result.</param>
/// <remarks>
/// Only successful responses are reported; non-success answers surface as
/// <see cref="KeygenException"/> so callers can tell them apart from an invalid license.
/// </remarks>
public sealed record KeygenValidation(
    bool Valid, string Code, string Detail, string? LicenseId, string? PolicyId);
