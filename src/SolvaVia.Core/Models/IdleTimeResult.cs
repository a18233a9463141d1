/*
 * Holds the outcome of one idle-time reading: either a non-negative duration or a non-blank error
 * message. The constructor is private, so Success and Failure are the only way to build a value.
 * The struct's default value skips both and has IsSuccess false with a null Error.
 */
namespace SolvaVia.Core.Models;

public readonly record struct IdleTimeResult
{
    private IdleTimeResult(bool isSuccess, TimeSpan idleTime, string? error)
    {
        IsSuccess = isSuccess;
        IdleTime = idleTime;
        Error = error;
    }

    public bool IsSuccess { get; }

    public TimeSpan IdleTime { get; }

    public string? Error { get; }

    public static IdleTimeResult Success(TimeSpan idleTime)
    {
        if (idleTime < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(idleTime),
                "La duree d'inactivite ne peut pas etre negative.");
        }

        return new IdleTimeResult(isSuccess: true, idleTime, error: null);
    }

    public static IdleTimeResult Failure(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            throw new ArgumentException("Une erreur explicite est obligatoire.", nameof(error));
        }

        // A failure reports TimeSpan.Zero, so callers must check IsSuccess before treating
        // IdleTime as a measured duration.
        return new IdleTimeResult(isSuccess: false, idleTime: TimeSpan.Zero, error);
    }
}
