/*
 * Models an immutable overlay session made of an id, a start time, a presentation snapshot and a
 * non-empty display list whose ids are unique ignoring case. Create assigns a new Guid and
 * defaults the presentation to VisibleDefault. WithDisplays keeps the id, start time and
 * presentation but puts the new list through the same checks. The event args pair a visibility
 * flag with a session, and a session is required whenever the flag is visible.
 */
namespace SolvaVia.Core.Models;

public sealed class OverlaySession
{
    private readonly DisplayDescriptor[] _displays;

    private OverlaySession(
        Guid id,
        DateTimeOffset startedAt,
        IEnumerable<DisplayDescriptor> displays,
        OverlayPresentationSnapshot presentation)
    {
        // Validation runs before any property is set, so an invalid display list throws and no
        // session object is produced.
        _displays = ValidateDisplays(displays);
        Presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        Id = id;
        StartedAt = startedAt;
    }

    public Guid Id { get; }

    public DateTimeOffset StartedAt { get; }

    public IReadOnlyList<DisplayDescriptor> Displays => _displays;

    public OverlayPresentationSnapshot Presentation { get; }

    public static OverlaySession Create(IEnumerable<DisplayDescriptor> displays, DateTimeOffset startedAt) =>
        Create(displays, startedAt, OverlayPresentationSnapshot.VisibleDefault);

    public static OverlaySession Create(
        IEnumerable<DisplayDescriptor> displays,
        DateTimeOffset startedAt,
        OverlayPresentationSnapshot presentation) =>
        new(Guid.NewGuid(), startedAt, displays, presentation);

    /// <summary>
    /// Keeps Id, StartedAt and Presentation, so the same logical session continues with a different
    /// set of screens.
    /// </summary>
    public OverlaySession WithDisplays(IEnumerable<DisplayDescriptor> displays) =>
        new(Id, StartedAt, displays, Presentation);

    private static DisplayDescriptor[] ValidateDisplays(
        IEnumerable<DisplayDescriptor> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);

        // Materialises the sequence once, so every check below and the stored array see the same
        // items, even when the input is lazy.
        var result = displays.ToArray();
        if (result.Length == 0)
        {
            throw new ArgumentException(
                "Une session overlay requiert au moins un ecran.",
                nameof(displays));
        }

        if (result.Any(display => display is null))
        {
            throw new ArgumentException(
                "Un descripteur d'ecran ne peut pas etre nul.",
                nameof(displays));
        }

        // Ids are compared ignoring case, so "DisplayA" and "displaya" count as a duplicate and
        // throw.
        if (result.GroupBy(
                display => display.Id,
                StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            throw new ArgumentException(
                "Les identifiants d'ecran doivent etre uniques.",
                nameof(displays));
        }

        return result;
    }
}

public sealed class OverlaySessionChangedEventArgs : EventArgs
{
    public OverlaySessionChangedEventArgs(bool isVisible, OverlaySession? session)
    {
        // A hidden notification may carry a null session, but a visible one must carry a session.
        if (isVisible && session is null)
        {
            throw new ArgumentException(
                "Une session visible doit etre fournie.",
                nameof(session));
        }

        IsVisible = isVisible;
        Session = session;
    }

    public bool IsVisible { get; }

    public OverlaySession? Session { get; }
}
