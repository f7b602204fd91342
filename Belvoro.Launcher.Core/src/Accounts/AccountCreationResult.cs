/*
 * Represents an account creation outcome as a success flag plus message.
 */
namespace Belvoro.Launcher.Core.Accounts;

/// <summary>
/// As a record, instances compare equal when both values match.
/// </summary>
public sealed record AccountCreationResult(bool Success, string Message);
