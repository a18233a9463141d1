/*
 * Pairs each trust duration with a label looked up through UiStrings and offers a fixed list of
 * ten choices, running from a single session to permanent.
 */
using SolreVan.TrustedDeviceProtocol.DeviceIdentity;

namespace SolvaVia.UI.Pairing;

/// <summary>Localized trust duration choice.</summary>
public sealed record TrustDurationOption(TrustDuration Duration, string Label)
{
    /// <summary>
    /// Labels are looked up once when the type is initialized and kept afterwards; the list runs
    /// from the shortest duration to Permanent.
    /// </summary>
    public static readonly IReadOnlyList<TrustDurationOption> All = new[]
    {
        new TrustDurationOption(TrustDuration.SingleSession, SolvaVia.Core.Localization.UiStrings.Get("Duration_SingleSession")),
        new TrustDurationOption(TrustDuration.Minutes5, SolvaVia.Core.Localization.UiStrings.Get("Delay_5Minutes")),
        new TrustDurationOption(TrustDuration.Minutes15, SolvaVia.Core.Localization.UiStrings.Get("Delay_15Minutes")),
        new TrustDurationOption(TrustDuration.Minutes30, SolvaVia.Core.Localization.UiStrings.Get("Delay_30Minutes")),
        new TrustDurationOption(TrustDuration.Hour1, SolvaVia.Core.Localization.UiStrings.Get("Duration_1Hour")),
        new TrustDurationOption(TrustDuration.Hours4, SolvaVia.Core.Localization.UiStrings.Get("Duration_4Hours")),
        new TrustDurationOption(TrustDuration.Hours12, SolvaVia.Core.Localization.UiStrings.Get("Duration_12Hours")),
        new TrustDurationOption(TrustDuration.Hours24, SolvaVia.Core.Localization.UiStrings.Get("Duration_24Hours")),
        new TrustDurationOption(TrustDuration.Hours72, SolvaVia.Core.Localization.UiStrings.Get("Duration_72Hours")),
        new TrustDurationOption(TrustDuration.Permanent, SolvaVia.Core.Localization.UiStrings.Get("Duration_Permanent"))
    };

    /// <summary>
    /// Returning the label means any control that shows an item through ToString displays the
    /// localized name.
    /// </summary>
    public override string ToString() => Label;
}
