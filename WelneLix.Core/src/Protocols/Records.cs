/*
 * Immutable records describing a server host key, a server certificate with its validation errors
 * and raw bytes, and a provider setting.
 */
using System;
using System.Collections.Generic;

namespace WelneLix.Core.Protocols;

public sealed record HostKeyInfo(
    string Host,
    int Port,
    string KeyType,
    string FingerprintSha256,
    string FingerprintMd5,
    int KeyBits);

public sealed record CertificateInfo(
    string Host,
    int Port,
    string Subject,
    string Issuer,
    string Thumbprint,
    string Sha256,
    DateTime NotBefore,
    DateTime NotAfter,
    string PolicyErrors,
    byte[] RawData);

/// <summary>
/// Key matches the name looked up in a site's Extra map, as with "root" in LocalFileProvider.
/// </summary>
public sealed record ProviderSetting(
    string Key,
    string Label,
    string DefaultValue,
    string? Help = null,
    IReadOnlyList<string>? Choices = null);
