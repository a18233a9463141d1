/*
 * Turns one verification call to the recovery manager, tagged "PostUpdateHealthCheck", into a
 * three-way verdict. The result is unknown when the call throws, healthy only when the state is
 * coherent with no failed action, and unhealthy otherwise.
 */
using System.Linq;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;
using SolvaVia.Updater.Abstractions;
using SolvaVia.Updater.Models;

namespace SolvaVia.UI.Updates;

/// <summary>
/// Contrôle de santé post-mise-à-jour en lecture seule, fondé sur la vérification
/// du gestionnaire de récupération. Toute incapacité à vérifier donne un résultat
/// inconnu plutôt qu'une erreur.
/// </summary>
public sealed class RecoveryManagerPostUpdateHealthCheck(IRecoveryManager recoveryManager) : IPostUpdateHealthCheck
{
    private readonly IRecoveryManager _recoveryManager = recoveryManager
        ?? throw new ArgumentNullException(nameof(recoveryManager));

    public async Task<PostUpdateHealthResult> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        ApplicationRecoveryState state;
        try
        {
            state = await _recoveryManager.VerifyAsync("PostUpdateHealthCheck", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Only the exception's type name goes into the message. A cancelled token also lands
            // here and is reported as unknown rather than rethrown.
            return PostUpdateHealthResult.Unknown(
                $"Le contrôle de santé n'a pas abouti : {exception.GetType().Name}");
        }

        // Both conditions are required, so a coherent state that lists any failed action is still
        // unhealthy.
        if (state.IsCoherent && state.FailedActions.Count == 0)
        {
            return PostUpdateHealthResult.Healthy(
                $"État cohérent après mise à jour ({state.CompletedActions.Count} vérification(s)).");
        }

        // An incoherent state with no listed failures yields the single entry "Incoherent", so the
        // failure list is never empty.
        var failures = state.FailedActions.Count > 0
            ? state.FailedActions.ToArray()
            : ["Incoherent"];
        // The message names which condition failed: coherent but with failed actions, or
        // incoherent.
        return PostUpdateHealthResult.Unhealthy(
            state.IsCoherent
                ? "Des vérifications post-mise-à-jour ont échoué."
                : "L'état de l'application est incohérent après la mise à jour.",
            failures);
    }
}
