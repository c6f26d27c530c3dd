using System;

namespace RenveNex.Desktop.Connections.Ftp;

/// <summary>What the certificate dialog shows, on any thread.</summary>
public sealed record CertificateQuestion(
    string Address,
    string Subject,
    string Issuer,
    string Fingerprint,
    DateTime Expires,
    string Problem,
    bool Changed);
