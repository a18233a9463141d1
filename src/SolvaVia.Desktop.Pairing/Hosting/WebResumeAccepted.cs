namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Acknowledgement of a successful web secure-channel resume: whether a session was resumed.
/// </summary>
internal sealed record WebResumeAccepted(bool Resumed);
