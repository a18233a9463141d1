/*
 * Bundles the outcome of a settings read: a status, an optional record and a message, built
 * through three factories.
 */
using SolvaVia.Core.Enums;

namespace SolvaVia.Core.Models;

public sealed record SettingsRepositoryReadResult(
    SettingsReadStatus Status,
    SettingsRecord? Record,
    string Message)
{
    /// <summary>
    /// Missing and Failure always leave Record null, so this is false for them; FromRecord passes
    /// on any record, null included.
    /// </summary>
    public bool HasRecord => Record is not null;

    public static SettingsRepositoryReadResult Missing() =>
        new(
            SettingsReadStatus.Missing,
            Record: null,
            "Aucun fichier de paramètres n'existe.");

    public static SettingsRepositoryReadResult FromRecord(
        SettingsReadStatus status,
        SettingsRecord? record,
        string message) =>
        new(status, record, message);

    public static SettingsRepositoryReadResult Failure(SettingsReadStatus status, string message) =>
        new(status, Record: null, message);
}
