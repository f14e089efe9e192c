/*
 * Result of work that can fail with an AppError. Success carries the value, Failure the error.
 */
namespace PelnoFen.Core.Common
{
    public abstract record Outcome<T>
    {
        private Outcome() { }

        public sealed record Success(T Value) : Outcome<T>;
        public sealed record Failure(AppError Error) : Outcome<T>;

        public bool IsSuccess => this is Success;
        public AppError? ErrorOrNull => (this as Failure)?.Error;
        public T? ValueOrDefault => this is Success s ? s.Value : default;

        public Outcome<TR> Map<TR>(Func<T, TR> map) => this switch
        {
            Success s => new Outcome<TR>.Success(map(s.Value)),
            Failure f => new Outcome<TR>.Failure(f.Error),
            _ => throw new InvalidOperationException()
        };
    }

    public static class Outcome
    {
        public static Outcome<T> Ok<T>(T value) => new Outcome<T>.Success(value);
        public static Outcome<T> Fail<T>(AppError error) => new Outcome<T>.Failure(error);
    }
}
