using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace QuaveRex.Helper
{
    /// <summary>
    /// Coordinates an update with the running BELNERIX service through named events.
    ///
    /// The service advertises whether it is running a job, and the updater asks it to
    /// drain and waits for the idle signal.
    /// Every handle is created accessible to the system account, administrators and
    /// service processes so the two accounts can rendezvous;
    /// all calls are best-effort and a missing handle simply means "do not update".
    /// </summary>
    public static class UpdateCoordinator
    {
        /// <summary>
        /// Names are bare; EnsureHandles puts a Global\ or Local\ prefix in front, so both
        /// processes must build the same full name to meet.
        /// </summary>
        private const string DrainEventName = "BELNERIX.Update.Drain";
        private const string IdleEventName = "BELNERIX.Job.Idle";

        private static readonly object Gate = new object();
        private static EventWaitHandle _drain;
        private static EventWaitHandle _idle;
        /// <summary>
        /// This is set once even when both creation attempts fail. A null handle is then cached for
        /// the life of the process and never retried.
        /// </summary>
        private static bool _resolved;

        private static EventWaitHandle Drain
        {
            get { EnsureHandles(); return _drain; }
        }

        private static EventWaitHandle Idle
        {
            get { EnsureHandles(); return _idle; }
        }

        /// <summary>True while the updater has asked the service to finish and idle.</summary>
        public static bool DrainRequested
        {
            get
            {
                var handle = Drain;
                if (handle == null)
                {
                    return false;
                }

                // A zero timeout only polls the state. The event is manual-reset, so it stays
                // signalled until ClearDrain resets it.
                try { return handle.WaitOne(0); }
                catch { return false; }
            }
        }

        /// <summary>Service side: a job is now active.</summary>
        public static void MarkJobRunning()
        {
            // Resetting Idle makes any WaitForIdle in the updater block until MarkJobIdle sets it
            // again.
            TrySignal(Idle, signalled: false);
        }

        /// <summary>Service side: no job is active; safe to apply an update.</summary>
        public static void MarkJobIdle()
        {
            TrySignal(Idle, signalled: true);
        }

        /// <summary>Updater side: ask the service to drain and idle before updating.</summary>
        public static bool RequestDrain()
        {
            return TrySignal(Drain, signalled: true);
        }

        /// <summary>Clears the drain request.</summary>
        public static void ClearDrain()
        {
            TrySignal(Drain, signalled: false);
        }

        /// <summary>
        /// Waits for the service to report that no job is active.
        ///
        /// Returns false when the handle is unavailable or the wait fails or times out.
        /// </summary>
        public static bool WaitForIdle(TimeSpan timeout)
        {
            var handle = Idle;
            if (handle == null)
            {
                return false;
            }

            // This returns true as soon as Idle is set, or false once the timeout passes.
            try { return handle.WaitOne(timeout); }
            catch { return false; }
        }

        private static bool TrySignal(EventWaitHandle handle, bool signalled)
        {
            if (handle == null)
            {
                return false;
            }

            try
            {
                if (signalled)
                {
                    handle.Set();
                }
                else
                {
                    handle.Reset();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureHandles()
        {
            // This is an unlocked fast path. Once _resolved is true, both fields are already
            // assigned.
            if (_resolved)
            {
                return;
            }

            lock (Gate)
            {
                if (_resolved)
                {
                    return;
                }

                // Global\ comes first so a service in another session and an interactive updater
                // share one event. Local\ is the fallback when creating a global object is
                // refused, but then the two sides may not meet.
                _drain = TryCreate(@"Global\" + DrainEventName, initialState: false)
                    ?? TryCreateLocal(DrainEventName, initialState: false);

                // Idle starts signalled, so an updater that creates the event before any service
                // has marked a job does not wait. The initial state only applies to whichever
                // process creates the event; an existing event keeps its current state.
                _idle = TryCreate(@"Global\" + IdleEventName, initialState: true)
                    ?? TryCreateLocal(IdleEventName, initialState: true);

                _resolved = true;
            }
        }

        /// <summary>
        /// The Local\ fallback, only when no global event of that name exists. One that exists
        /// but may not be opened is the service's: a local event in its place would never meet
        /// it, so the handle stays null.
        /// </summary>
        private static EventWaitHandle TryCreateLocal(string name, bool initialState)
        {
            try
            {
                EventWaitHandle existing;
                if (EventWaitHandle.TryOpenExisting(@"Global\" + name, EventWaitHandleRights.Synchronize, out existing))
                {
                    existing.Dispose();
                    return null;
                }
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (Exception)
            {
            }

            return TryCreate(@"Local\" + name, initialState);
        }

        private static EventWaitHandle TryCreate(string name, bool initialState)
        {
            try
            {
                var security = new EventWaitHandleSecurity();
                // The ACL is applied only when this call creates the object. An existing event
                // keeps the security it was created with.
                foreach (var sidType in new[]
                {
                    WellKnownSidType.LocalSystemSid,
                    WellKnownSidType.BuiltinAdministratorsSid,
                    WellKnownSidType.ServiceSid
                })
                {
                    security.AddAccessRule(new EventWaitHandleAccessRule(
                        new SecurityIdentifier(sidType, null),
                        EventWaitHandleRights.FullControl,
                        AccessControlType.Allow));
                }

                bool created;
                // Manual reset keeps a Set visible to every waiter and to zero-timeout polls until
                // Reset. Whether this call created the event or opened an existing one is ignored.
                return new EventWaitHandle(initialState, EventResetMode.ManualReset, name, out created, security);
            }
            catch (Exception)
            {
                // Any failure, such as access denied or a name clash with another object type,
                // becomes null. Callers treat null as "do not update".
                return null;
            }
        }
    }
}
