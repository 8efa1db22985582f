/*
 * Lets a later launch ask the running instance of the same user to show its window, through a
 * named Windows event. The listener creates an auto-reset event and registers a thread-pool wait
 * that runs the callback on each signal. The signaling side opens that event if it exists and sets
 * it. Neither side throws on failure: it returns false or null instead.
 */
using System.Security.Principal;
using System.Threading;

namespace ProxySwitcher.Core;

/// <summary>Именованное Windows event для текущего пользователя, только сигнал показать окно.</summary>
public static class SingleInstanceActivation
{
    public static string EventName
    {
        get
        {
            // The user's SID keeps the name apart per user; if the SID is null or the lookup
            // throws, the user name is used instead.
            string sid;
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                sid = identity.User?.Value ?? Environment.UserName;
            }
            catch
            {
                sid = Environment.UserName;
            }
            // The Local\ prefix keeps the event in the current session's namespace.
            return @"Local\ProxySwitcher.ShowWindow." + sid;
        }
    }

    public static bool TrySignalExistingWindow()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // This returns false when no running instance has created the event, and the method
            // then returns false.
            if (EventWaitHandle.TryOpenExisting(EventName, out var evt))
            {
                using (evt)
                {
                    // An auto-reset event wakes one waiter and then resets itself, so each Set
                    // triggers one activation.
                    evt.Set();
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    public static IDisposable? StartListener(Action onActivate)
    {
        ArgumentNullException.ThrowIfNull(onActivate);
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var evt = new EventWaitHandle(
                false, EventResetMode.AutoReset, EventName);
            // With executeOnlyOnce set to false, the wait re-arms after every signal. With an
            // infinite timeout, timedOut is never true in practice.
            var reg = ThreadPool.RegisterWaitForSingleObject(
                evt,
                (_, timedOut) =>
                {
                    if (!timedOut)
                    {
                        // Callback exceptions are swallowed so they do not escape onto a
                        // thread-pool thread.
                        try { onActivate(); } catch { }
                    }
                },
                null,
                Timeout.Infinite,
                false);
            return new Subscription(evt, reg);
        }
        catch
        {
            return null;
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly EventWaitHandle handle;
        private readonly RegisteredWaitHandle registration;
        private int disposed;

        public Subscription(
            EventWaitHandle handle, RegisteredWaitHandle registration)
        {
            this.handle = handle;
            this.registration = registration;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose run once, even when it is called concurrently or
            // repeatedly.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // The wait is unregistered before the handle it watches is disposed.
            try { registration.Unregister(null); } catch { }
            try { handle.Dispose(); } catch { }
        }
    }
}
