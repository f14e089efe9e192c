using Microsoft.UI.Xaml;
using PelnoFen.Core.Common;

namespace PelnoFen.App.Ui;

/// <summary>Keeps an element in step with a stream while the element is loaded.</summary>
public static class Binding
{
    /// <summary>Subscribes on Loaded (and now, when already loaded) and unsubscribes on Unloaded;
    /// <paramref name="apply"/> runs on the element's thread.</summary>
    public static void Bind<T>(FrameworkElement element, IObservable<T> source, Action<T> apply)
    {
        IDisposable? subscription = null;
        void Start()
        {
            subscription?.Dispose();
            var context = SynchronizationContext.Current;
            subscription = (context is null ? source : ReactiveExtensions.On(source, context))
                .Subscribe(apply, e => AppLog.E("Binding", "", e));
        }
        element.Loaded += (_, _) => Start();
        element.Unloaded += (_, _) => { subscription?.Dispose(); subscription = null; };
        if (element.IsLoaded) Start();
    }
}
