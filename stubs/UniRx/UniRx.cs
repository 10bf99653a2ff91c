// Stand-in for UniRx: Subject, ReactiveProperty and Subscribe(Action<T>), handing the work to System.Reactive.
using System;

namespace UniRx
{
    /// <summary>
    /// Hands UniRx subjects and reactive properties to System.Reactive, so a property replays its
    /// current value to each new subscriber and skips unchanged sets.
    /// </summary>
    public class Subject<T> : IObservable<T>, IObserver<T>
    {
        private readonly System.Reactive.Subjects.Subject<T> _inner = new System.Reactive.Subjects.Subject<T>();
        public void OnNext(T value) => _inner.OnNext(value);
        public void OnError(Exception error) => _inner.OnError(error);
        public void OnCompleted() => _inner.OnCompleted();
        public IDisposable Subscribe(IObserver<T> observer) => _inner.Subscribe(observer);
    }

    public class ReactiveProperty<T> : IObservable<T>
    {
        private readonly System.Reactive.Subjects.BehaviorSubject<T> _inner;
        public ReactiveProperty(T initialValue = default) { _inner = new System.Reactive.Subjects.BehaviorSubject<T>(initialValue); }

        public T Value
        {
            get => _inner.Value;
            set { if (!Equals(_inner.Value, value)) _inner.OnNext(value); }
        }

        public IDisposable Subscribe(IObserver<T> observer) => _inner.Subscribe(observer);
    }

    public static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) => System.ObservableExtensions.Subscribe(source, onNext);
    }
}
