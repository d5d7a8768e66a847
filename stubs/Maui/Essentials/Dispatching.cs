// Stands in for MAUI's dispatching: IDispatcher/Dispatcher and Essentials' MainThread, posting to DeviceHost.UiContext.
using Microsoft.Maui.Stubs;

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
    }

    public sealed class Dispatcher : IDispatcher
    {
        internal static Dispatcher Main { get; } = new();
        public bool IsDispatchRequired => !ApplicationModel.MainThread.IsMainThread;
        public bool Dispatch(Action action) { ApplicationModel.MainThread.BeginInvokeOnMainThread(action); return true; }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        public static bool IsMainThread
        {
            get
            {
                var ui = DeviceHost.UiContext;
                // With no UiContext set, every thread counts as the main one and actions run
                // inline, unlike MAUI, which checks Android's main looper.
                return ui == null || ReferenceEquals(SynchronizationContext.Current, ui);
            }
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread) action();
            else DeviceHost.UiContext!.Post(_ => action(), null);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
            => InvokeOnMainThreadAsync(() => { action(); return Task.FromResult(true); });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
            => InvokeOnMainThreadAsync(() => Task.FromResult(func()));

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
            => InvokeOnMainThreadAsync(async () => { await funcTask(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread)
            {
                try { return funcTask(); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            DeviceHost.UiContext!.Post(async _ =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }, null);
            return tcs.Task;
        }
    }
}
