/*
 * Holds an account's status, expiry, trial flag, connection limits and allowed formats, and
 * derives from the status text whether the account is active.
 */
using System;
using System.Collections.Generic;

namespace PelnoFen.Core.Domain;

/// <summary>Информация об аккаунте XC (ответ player_api.php без action).</summary>
public sealed record AccountInfo(
    string Username,
    string Status,
    long? ExpiresAt,
    bool IsTrial,
    int? ActiveConnections,
    int? MaxConnections,
    long? CreatedAt,
    IReadOnlyList<string> AllowedFormats,
    string? Message = null)
{
    /// <summary>
    /// The match ignores case, so "active" also counts; any other status, including an empty one,
    /// gives false.
    /// </summary>
    public bool IsActive => Status.Equals("Active", StringComparison.OrdinalIgnoreCase);
}
