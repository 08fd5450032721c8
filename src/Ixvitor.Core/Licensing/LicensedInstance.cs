namespace Ixvitor.Core.Licensing;

/// <summary>One row of the fingerprint-to-name table the licence key is generated from.</summary>
public sealed record LicensedInstance(string Fingerprint, string Label);
