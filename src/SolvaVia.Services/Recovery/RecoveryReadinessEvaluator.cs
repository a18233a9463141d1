/*
 * Turns a recovery readiness input into a report with one of four statuses, using only the input
 * and the injected clock. A failed evaluation short-circuits to NotVerified. Missing family
 * coverage, an absent password fallback or an unsatisfiable policy give ActionRequired. Recovery
 * that has not been tested recently or completely gives Attention; otherwise the status is Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaVia.Core.Enums;
using SolvaVia.Core.Interfaces;
using SolvaVia.Core.Models;

namespace SolvaVia.Services.Recovery;

/// <summary>
/// Pure recovery readiness calculation. It has no storage, hardware, network or
/// process access.
/// </summary>
public sealed class RecoveryReadinessEvaluator : IRecoveryReadinessEvaluator
{
    /// <summary>
    /// A successful test counts as recent if it is at most 90 days old, boundary included.
    /// </summary>
    private static readonly TimeSpan RecentTestWindow = TimeSpan.FromDays(90);
    private readonly IClock _clock;

    public RecoveryReadinessEvaluator(IClock clock)
    {
        _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
    }

    public RecoveryReadinessReport Evaluate(RecoveryReadinessInput input)
    {
        System.ArgumentNullException.ThrowIfNull(input);

        var critical = new List<string>();
        // Caller warnings are copied into a new list, so adding to it never changes the input; a
        // null list becomes empty.
        var warnings = input.Warnings?.ToList() ?? new List<string>();
        if (!input.EvaluationSucceeded)
        {
            return new RecoveryReadinessReport(RecoveryReadinessStatus.NotVerified, false, false,
                _clock.UtcNow, new[] { "Le controle de recuperation n'a pas pu etre execute." }, warnings);
        }

        // A required count below 1 is also treated as a policy fault. For example, required 2 and
        // registered 1 adds a critical entry.
        if (input.RequiredDistinctFamilies < 1 ||
            input.RegisteredDistinctFamilies < input.RequiredDistinctFamilies)
        {
            critical.Add("La politique exige plus de familles que celles enregistrees.");
        }

        if (!input.PasswordFallbackAvailable)
        {
            critical.Add("La methode locale de secours est absente.");
        }

        // This compares against families available now rather than registered ones; for example, 3
        // registered, 1 available and 2 required fails here.
        var policyCanBeSatisfied = input.CurrentlyAvailableDistinctFamilies >=
            input.RequiredDistinctFamilies;
        if (!policyCanBeSatisfied)
        {
            critical.Add("La politique ne peut pas etre satisfaite maintenant.");
        }

        // A recovery path exists when the password fallback is available or at least one recovery
        // medium exists.
        var hasRecoveryPath = input.PasswordFallbackAvailable || input.RecoveryMediaCount > 0;
        var recentSuccessfulTest = input.LastSuccessfulRecoveryTestUtc is { } testedAt &&
            _clock.UtcNow - testedAt <= RecentTestWindow;
        if (critical.Count > 0 || !hasRecoveryPath)
        {
            return new RecoveryReadinessReport(RecoveryReadinessStatus.ActionRequired,
                policyCanBeSatisfied, hasRecoveryPath, _clock.UtcNow, critical, warnings);
        }

        // Attention applies when the last test is missing or too old, or when fewer media were
        // tested than exist. For example, 3 media with 2 tested gives Attention even after a fresh
        // test.
        if (!recentSuccessfulTest || input.TestedRecoveryMediaCount < input.RecoveryMediaCount)
        {
            warnings.Add("La recuperation est possible mais doit etre testee ou retestee.");
            return new RecoveryReadinessReport(RecoveryReadinessStatus.Attention,
                policyCanBeSatisfied, hasRecoveryPath, _clock.UtcNow, System.Array.Empty<string>(), warnings);
        }

        // Reaching this point means there are no critical entries and a recent, complete test, so
        // both flags are true.
        return new RecoveryReadinessReport(RecoveryReadinessStatus.Ready, true, true,
            _clock.UtcNow, System.Array.Empty<string>(), warnings);
    }
}
