/*
 * Broadcasts each published ambient reaction to every current subscriber of a static event,
 * passing a null sender.
 */
namespace SolvaVia.UI.DesignSystem;

public static class AmbientFeedbackHub
{
    public static event EventHandler<AmbientReaction>? Feedback;

    public static void Publish(AmbientReaction reaction)
    {
        Feedback?.Invoke(null, reaction);
    }
}
