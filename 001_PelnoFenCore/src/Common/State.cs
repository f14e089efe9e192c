/*
 * Observable state and event types. IState holds a current value and tells each new subscriber
 * that value at once, then every change. MutableState is the writable one: a write that its
 * comparer finds equal to the current value notifies no one. EventStream only passes on what is
 * emitted after a subscriber joins.
 */
using System.Reactive.Subjects;

namespace PelnoFen.Core.Common
{
    public interface IState<out T> : IObservable<T>
    {
        T Value { get; }
    }

    public sealed class MutableState<T>(T initial = default!, IEqualityComparer<T>? comparer = null) : IState<T>
    {
        private readonly BehaviorSubject<T> _subject = new(initial);
        private readonly IEqualityComparer<T> _comparer = comparer ?? EqualityComparer<T>.Default;
        private readonly Lock _gate = new();

        public T Value
        {
            get => _subject.Value;
            set => Set(value);
        }

        public void Set(T value)
        {
            using (_gate.EnterScope())
            {
                if (_comparer.Equals(_subject.Value, value)) return;
                _subject.OnNext(value);
            }
        }

        public void Update(Func<T, T> change)
        {
            using (_gate.EnterScope())
            {
                var next = change(_subject.Value);
                if (_comparer.Equals(_subject.Value, next)) return;
                _subject.OnNext(next);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer) => _subject.Subscribe(observer);
    }

    public sealed class EventStream<T> : IObservable<T>
    {
        private readonly Subject<T> _subject = new();

        public void Emit(T value) => _subject.OnNext(value);

        public IDisposable Subscribe(IObserver<T> observer) => _subject.Subscribe(observer);
    }
}
