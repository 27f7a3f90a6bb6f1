/*
 * Declares the license and activation contracts: an interface for a product's license state, an
 * interface for activation request fields, endpoint constants, and enums for phases, actions and
 * process exit codes. It holds only declarations and has no logic.
 */
using System;

/// <summary>
/// TProduct is only returned, by Product, so the interface stays covariant.
/// </summary>
internal interface ILicenseInfo<out TProduct> where TProduct : ProductInfo, new()
{
    TProduct Product { get; }
    string ProductCode { get; }
    Phase Status { get; }
    string StatusMessage { get; }
    bool IsBlocked { get; }
    /// <summary>
    /// DaysRemaining is the one member declared as a method rather than a property.
    /// </summary>
    int DaysRemaining();
    string LicenseName { get; }
    string LicenseKey { get; }
    string Edition { get; }
    string Version { get; }
    bool IsTrial { get; }
    /// <summary>
    /// IsActivated is the only member with a setter, so callers can change activation state through
    /// the interface while every other value stays read-only.
    /// </summary>
    bool IsActivated { get; set; }
    bool IsExpired { get; }
    DateTime ExpiryDate { get; }
}

internal enum Phase
{
    None = 0,
    Started = 1,
    Running = 2,
    Paused = 3,
    Stopping = 4,
    Failed = 5,
}

internal interface IActivationData
{
    string ProductName { get; set; }
    string Key { get; set; }
    string AuthenticationNumber { get; set; }
    string ActivationCode { get; set; }
}

internal static class VerificationEndpoints
{
    internal const string PrimaryUrl = "https://verification.example/";
    internal const string BackupUrl = "https://verification.example/";
}

internal enum Kind
{
    Low = 0,
    Medium = 1,
    High = 2,
}

namespace C1LicenseActivation
{
    public enum ActivationAction
    {
        Unknown = 0,
        Activate = 1,
        ActivateByPhone = 2,
        ActivateByEmail = 3,
        Deactivate = 4,
        DeactivateSilently = 5,
        ActivateSilently = 6,
        ActivateCommandLine = 7,
    }

    /// <summary>
    ///     exit codes of the application
    /// </summary>
    public enum ApplicationExitCode
    {
        /// <summary>
        /// Unknown is 0, the default value of an unset ApplicationExitCode.
        /// </summary>
        Unknown = 0,
        Cancel = 1,
        BadOrMissingParameters = 2,
        FailedToActivate = 3,
        FailedToDeactivate = 4,
        LicenseActivated = 5,
        LicenseDeactivated = 6,
        OutOfMemory = 7,
        WininetError = 8,
        ActivationServerError = 9,
        InvalidSerialNumber = 10,
        ActivationDenied = 11,
        EvalLicenseActivated = 12,
        EvalLicenseFailed = 13,
    }
}
