/*
 * Adds extension operators over Rx observables. ToState keeps the latest value of a stream in a
 * MutableState. Coalesce limits a stream to at most one emission per window, and the last value
 * skipped in a window still arrives at the window's end. SelectLatest and SelectLatestAsync map
 * each value to inner work and use Switch, so only the newest inner work reaches the output.
 * Coalesce keeps its state inside Observable.Create, so each subscriber gets its own flags and
 * timer, guarded by one Lock.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace PelnoFen.Core.Common
{
    /// Pomoćnici za Rx.
    public static class ReactiveExtensions
    {
        /// Izvorni observable u IState<T> (početna vrijednost odmah).
        public static IState<T> ToState<T>(this IObservable<T> source, T initial, IEqualityComparer<T>? comparer = null)
        {
            // The subscription handle is not kept. On a source error no value is written; the
            // error only goes to AppLog.E.
            var state = new MutableState<T>(initial, comparer);
            source.Subscribe(
                v => state.Value = v,
                e => AppLog.E("State", "Izvor stanja je prekinut", e));
            return state;
        }

        /// Uniforman razmak: emitira na početku svakog prozora najviše jednom.
        /// Na kraju uvijek isprazni zadnju vrijednost.
        public static IObservable<T> Coalesce<T>(this IObservable<T> source, TimeSpan window)
        {
            return Observable.Create<T>(rawObserver =>
            {
                // OnNext can come from the source thread or the timer thread, so the observer is
                // synchronized to keep calls from overlapping.
                var observer = Observer.Synchronize(rawObserver);
                var gate = new Lock();
                // windowOpen means a window is open. hasPending means a value arrived inside that
                // window and still waits to be flushed.
                var windowOpen = false;
                var hasPending = false;
                var latest = default(T)!;
                var timer = new SerialDisposable();
                var completed = false;

                void ScheduleFlush()
                {
                    // Assigning to the SerialDisposable disposes the previous timer, so at most
                    // one flush timer is live.
                    timer.Disposable = Observable.Timer(window)
                        .Subscribe(_ =>
                        {
                            T? next = default;
                            bool over;
                            using (gate.EnterScope())
                            {
                                // At window end a held value is emitted and a new window opens.
                                // With window 100 ms and values at 0, 30 and 60, the value from 0
                                // goes out at once, the value from 60 goes out at 100, and the
                                // window that closes at 200 clears windowOpen.
                                over = hasPending;
                                if (over) { next = latest; hasPending = false; }
                                else windowOpen = false;
                            }
                            if (over)
                            {
                                observer.OnNext(next!);
                                ScheduleFlush();
                                return;
                            }
                            // A deferred completion is delivered only once a window ends with
                            // nothing held.
                            if (completed) observer.OnCompleted();
                        });
                }
                var sub = source.Subscribe(
                    value =>
                    {
                        var emit = false;
                        using (gate.EnterScope())
                        {
                            // The first value in a closed window goes out immediately. Later
                            // values in the same window overwrite latest, so only the newest
                            // survives.
                            if (!windowOpen) { windowOpen = true; emit = true; }
                            else { latest = value; hasPending = true; }
                        }
                        if (emit)
                        {
                            observer.OnNext(value);
                            ScheduleFlush();
                        }
                    },
                    observer.OnError,
                    () =>
                    {
                        bool none;
                        using (gate.EnterScope())
                        {
                            // Ne završava se dok prozor ne istekne kako bi zadnji unos svejedno stigao.
                            completed = true;
                            none = !windowOpen;
                        }
                        // If no window is open the sequence completes now. Otherwise the timer
                        // callback completes it after the last flush.
                        if (none) observer.OnCompleted();
                    });
                // Disposing the subscription stops both the source subscription and any pending
                // flush timer.
                return new CompositeDisposable(sub, timer);
            });
        }

        /// Kao SelectLatest, ali s CancellationToken-om i Taskom umjesto Observable-om.
        /// Async work prestaje odmah nakon što pristigne nova vrijednost.
        public static IObservable<TR> SelectLatestAsync<T, TR>(
            this IObservable<T> source,
            Func<T, CancellationToken, Task<TR>> selector)
        {
            // When Switch moves to a newer value it disposes the previous FromAsync subscription,
            // which cancels the token given to that selector call.
            return source.Select(value => Observable.FromAsync(ct => selector(value, ct))).Switch();
        }

        /// Pri svakom novom izvoru, projektora i ostatak starog gasi.
        /// "Zadnji rezultat pobjeđuje" tvrdo, bez isteka vremena.
        public static IObservable<TR> SelectLatest<T, TR>(this IObservable<T> source, Func<T, IObservable<TR>> selector)
        {
            // Switch unsubscribes from the previous inner observable as soon as the selector
            // returns a new one.
            return source.Select(selector).Switch();
        }

        /// Kratica za await PRVE vrijednosti uz uvjet: source.Where(p).Take(1).ToTask(ct).
        public static Task<T> FirstMatchAsync<T>(this IObservable<T> source, Func<T, bool> predicate, CancellationToken ct = default)
            => source.Where(predicate).Take(1).ToTask(ct);

        /// Pretvaranje svake vrijednosti u "samo je došla" (Unit).
        public static IObservable<Unit> AsUnit<T>(this IObservable<T> source) => source.Select(_ => Unit.Default);

        /// Isporučuje vrijednosti na zadani SynchronizationContext (npr. UI nit).
        public static IObservable<T> On<T>(this IObservable<T> source, SynchronizationContext context)
            => source.ObserveOn(context);
    }
}
