/*
 * Holds one immutable application log event. The constructor rejects a null, empty or whitespace
 * event name, component or outcome with an ArgumentException. Every optional field is stored as
 * given and defaults to null.
 */
using SolvaVia.Core.Enums;
using System;
using System.Collections.Generic;

namespace SolvaVia.Core.Models;

public sealed record ApplicationEvent
{
    public ApplicationEvent(
        DateTimeOffset timestampUtc,
        ApplicationEventLevel level,
        string eventName,
        string component,
        string outcome,
        string? exceptionType = null,
        string? correlationId = null,
        IReadOnlyDictionary<string, string>? technicalDetails = null,
        string? technicalException = null)
    {
        // The checks run before any property is set, so an invalid event is never built. If
        // several values are missing, the event name is reported first.
        if (string.IsNullOrWhiteSpace(eventName)) throw new ArgumentException("Le nom de l'événement est obligatoire.", nameof(eventName));
        if (string.IsNullOrWhiteSpace(component)) throw new ArgumentException("Le composant est obligatoire.", nameof(component));
        if (string.IsNullOrWhiteSpace(outcome)) throw new ArgumentException("Le résultat est obligatoire.", nameof(outcome));

        TimestampUtc = timestampUtc;
        Level = level;
        EventName = eventName;
        Component = component;
        Outcome = outcome;
        ExceptionType = exceptionType;
        CorrelationId = correlationId;
        TechnicalDetails = technicalDetails;
        TechnicalException = technicalException;
    }

    public DateTimeOffset TimestampUtc { get; }

    public ApplicationEventLevel Level { get; }

    public string EventName { get; }

    public string Component { get; }

    public string Outcome { get; }

    public string? ExceptionType { get; }

    public string? CorrelationId { get; }

    /// <summary>
    /// Record equality compares this dictionary by reference, so two events with equal but separate
    /// dictionaries are not equal.
    /// </summary>
    public IReadOnlyDictionary<string, string>? TechnicalDetails { get; }

    public string? TechnicalException { get; }
}
