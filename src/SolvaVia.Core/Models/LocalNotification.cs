namespace SolvaVia.Core.Models;

/// <summary>
/// Plain title and message pair; it carries no severity or timing.
/// </summary>
public sealed record LocalNotification(string Title, string Message);
