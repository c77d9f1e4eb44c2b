/*
 * Tests thread and scope helpers: OperationScopeGuard's exit actions, per-key locking in
 * ObjectLockDictionary and FileLockDictionary, ReaderWriterLockGuard's acquire and release,
 * ThreadPrincipalGuard's principal swap and flow suppression, and ApplicationWaiter's waits before
 * and after shutdown. The cross-thread tests coordinate through ManualResetEvents with bounded
 * waits, so a lock that never frees fails the test instead of hanging it. Shutdown is tested
 * inside a separate AppDomain through ShutdownRunner, so the waiter returned by GetInstance in the
 * test domain is never shut down.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using Common.Threading;
using Common.Utility;
using Xunit;

namespace Common.Tests
{
    public class OperationScopeGuardTests
    {
        [Fact]
        public void Guard_RunsEnterAtOnceAndEachExitActionOnceOnDispose()
        {
            var calls = new List<string>();
            // The constructor runs the enter action at once. The expected list shows that the
            // throwing ExitAction never runs once a second action is assigned, and that assigning
            // null to ExitActionDisposable leaves the earlier disposable in place.
            var guard = new OperationScopeGuard(() => calls.Add("enter"), () => calls.Add("exit"));
            guard.ExitAction = () => { throw new InvalidOperationException(); };
            guard.ExitAction = () => calls.Add("added");
            guard.ExitActionDisposable = new OperationScopeGuard(() => calls.Add("disposed"));
            guard.ExitActionDisposable = null;
            Assert.Equal(new[] { "enter" }, calls);

            guard.Dispose();
            // The second Dispose must run nothing, so each action appears only once.
            guard.Dispose();

            Assert.Equal(new[] { "enter", "exit", "added", "disposed" }, calls);
        }

        [Fact]
        public void DisableExitAction_SkipsExitActionsUntilEnabled()
        {
            var calls = new List<string>();
            // The single-argument constructor takes only the exit action, which Dispose runs.
            var disabled = new OperationScopeGuard(() => calls.Add("disabled"));
            disabled.DisableExitAction();
            // A Dispose while disabled uses up the guard: enabling it afterwards and disposing
            // again still runs nothing, so "disabled" never appears.
            disabled.Dispose();
            disabled.EnableExitAction();
            disabled.Dispose();

            // Enabling again before the first Dispose restores the exit action.
            var enabledAgain = new OperationScopeGuard(() => calls.Add("enabled"));
            enabledAgain.DisableExitAction();
            enabledAgain.EnableExitAction();
            enabledAgain.Dispose();

            Assert.Equal(new[] { "enabled" }, calls);
        }
    }

    public class LockDictionaryTests
    {
        [Fact]
        public void Lock_CountsHoldersPerKey_AndStartsAfreshAfterTheLastUnlock()
        {
            // Lock returns the number of holders of its key after the call, and Unlock returns how
            // many remain. The same thread can lock a key twice without blocking. At zero the
            // entry is gone, so the next Lock starts at 1 again, and an Unlock with no holder
            // throws KeyNotFoundException.
            var locks = new ObjectLockDictionary<string, object>();
            Assert.Equal(1, locks.Lock("a"));
            Assert.Equal(2, locks.Lock("a"));
            Assert.Equal(1, locks.Lock("b"));
            Assert.Equal(1, locks.Unlock("a"));
            Assert.Equal(0, locks.Unlock("a"));
            Assert.Equal(0, locks.Unlock("b"));
            Assert.Equal(1, locks.Lock("a"));
            Assert.Equal(0, locks.Unlock("a"));
            Assert.Throws<KeyNotFoundException>(() => locks.Unlock("a"));
        }

        [Fact]
        public void ObjectLock_BlocksOtherThreadsOnTheSameKeyOnly()
        {
            AssertLocksPerKey(new ObjectLockDictionary<string, object>(), "a", "a", "b");
        }

        [Fact]
        public void FileLock_BlocksOtherThreadsOnTheSamePathInAnySpelling()
        {
            // A fresh directory name keeps these keys apart from other runs. The second key spells
            // the same file in lower case with forward slashes and an upper-case name, and
            // FileLockDictionary must treat it as the same path.
            string dir = "C:\\T" + Guid.NewGuid().ToString("N");
            AssertLocksPerKey(new FileLockDictionary(), dir + "\\Data\\a.txt", dir.ToLower() + "/data/A.TXT", dir + "\\Data\\b.txt");
            // A new dictionary has no holder for the path, so Unlock throws.
            Assert.Throws<KeyNotFoundException>(() => new FileLockDictionary().Unlock(dir + "\\Data\\a.txt"));
        }

        /// <summary>
        /// Holds pHeld on the test thread, then checks two things: a thread locking pOther gets
        /// through, and a thread locking pSame blocks until pHeld is released. The 30-second waits
        /// bound steps that should succeed. The 300 ms wait only gives the blocked thread time to
        /// show that it is stuck. Background threads keep a stuck thread from holding the test
        /// process open.
        /// </summary>
        private static void AssertLocksPerKey<L>(ObjectLockDictionary<string, L> pLocks, string pHeld, string pSame, string pOther)
            where L : class
        {
            using (var otherLocked = new ManualResetEvent(false))
            using (var sameLocked = new ManualResetEvent(false))
            {
                pLocks.Lock(pHeld);
                var other = new Thread(() => { pLocks.Lock(pOther); pLocks.Unlock(pOther); otherLocked.Set(); }) { IsBackground = true };
                // This thread sets its event while it holds the lock, so the event can only be set
                // after the lock is granted.
                var same = new Thread(() => { pLocks.Lock(pSame); sameLocked.Set(); pLocks.Unlock(pSame); }) { IsBackground = true };
                other.Start();
                same.Start();

                Assert.True(otherLocked.WaitOne(30000));
                // False here means the thread is still waiting on the key this thread holds.
                Assert.False(sameLocked.WaitOne(300));
                pLocks.Unlock(pHeld);
                Assert.True(sameLocked.WaitOne(30000));
                // Both threads must finish once their locks are freed.
                Assert.True(same.Join(30000) && other.Join(30000));
            }
        }
    }

    public class ReaderWriterLockGuardTests
    {
        [Fact]
        public void Guards_HoldTheRequestedLockUntilDisposed()
        {
            var rwLock = new ReaderWriterLock();
            using (new ReaderWriterLockGuard(rwLock, ReaderWriterLockGuard.LockType.ForReading))
            {
                Assert.True(rwLock.IsReaderLockHeld);
                Assert.False(rwLock.IsWriterLockHeld);
            }
            // Disposing the guard releases the reader lock it took.
            Assert.False(rwLock.IsReaderLockHeld);
            using (new ReaderWriterLockGuard(rwLock, ReaderWriterLockGuard.LockType.ForWriting))
            {
                Assert.True(rwLock.IsWriterLockHeld);
            }
            Assert.False(rwLock.IsWriterLockHeld);
        }

        [Fact]
        public void WriteGuardInsideReadGuard_UpgradesThenDowngradesOnce()
        {
            var rwLock = new ReaderWriterLock();
            using (new ReaderWriterLockGuard(rwLock, ReaderWriterLockGuard.LockType.ForReading))
            {
                // Asking for writing while this thread holds the reader lock must upgrade it.
                // Dispose must then downgrade back to the reader lock, not release everything, and
                // the second Dispose must not downgrade again.
                var write = new ReaderWriterLockGuard(rwLock, ReaderWriterLockGuard.LockType.ForWriting);
                Assert.True(rwLock.IsWriterLockHeld);
                write.Dispose();
                write.Dispose();
                Assert.False(rwLock.IsWriterLockHeld);
                Assert.True(rwLock.IsReaderLockHeld);
            }
            Assert.False(rwLock.IsReaderLockHeld);
        }
    }

    public class ThreadPrincipalGuardTests
    {
        /// <summary>
        /// A minimal principal for the guards. ConstructThreadGuard wraps itself in a
        /// ThreadPrincipalGuard.
        /// </summary>
        private class TestPrincipal : GenericPrincipal, IPrincipalContext
        {
            public TestPrincipal() : base(new GenericIdentity("tester"), new string[0]) { }
            public bool IsFullyAuthorized() { return true; }
            public IDisposable ConstructThreadGuard() { return new ThreadPrincipalGuard(this); }
            object ICloneable.Clone() { return new TestPrincipal(); }
        }

        // Each test runs on its own thread, so a principal or flow suppression left behind by a
        // fault cannot reach other tests.
        private static void OnOwnThread(Action pTest)
        {
            // An assertion failing on the worker thread is caught there and rethrown on the test
            // thread as the inner exception, so the test itself fails.
            Exception failure = null;
            var thread = new Thread(() => { try { pTest(); } catch (Exception e) { failure = e; } });
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception("failed on its thread", failure);
        }

        [Fact]
        public void Guard_SwapsPrincipalAndSuppressesFlowUntilDisposed()
        {
            OnOwnThread(() =>
            {
                IPrincipal before = Thread.CurrentPrincipal;
                var outer = new TestPrincipal();
                // The one-argument constructor both sets Thread.CurrentPrincipal and suppresses
                // execution-context flow.
                using (new ThreadPrincipalGuard(outer))
                {
                    Assert.Same(outer, Thread.CurrentPrincipal);
                    Assert.True(ExecutionContext.IsFlowSuppressed());
                    var inner = new TestPrincipal();
                    // The nested guard from ConstructGuard restores the outer principal when
                    // disposed, and flow stays suppressed until the outer guard ends.
                    using (ThreadPrincipalGuard.ConstructGuard(inner))
                    {
                        Assert.Same(inner, Thread.CurrentPrincipal);
                    }
                    Assert.Same(outer, Thread.CurrentPrincipal);
                    Assert.True(ExecutionContext.IsFlowSuppressed());
                }
                Assert.Same(before, Thread.CurrentPrincipal);
                // Flow is given back in any AppDomain (xunit runs tests in one that is not the default).
                Assert.False(ExecutionContext.IsFlowSuppressed());
            });
        }

        [Fact]
        public void Guard_WithoutSuppressFlow_OnlySwapsPrincipal_AndRefusesNull()
        {
            OnOwnThread(() =>
            {
                var principal = new TestPrincipal();
                // Passing false swaps the principal but leaves context flow alone.
                using (new ThreadPrincipalGuard(principal, false))
                {
                    Assert.Same(principal, Thread.CurrentPrincipal);
                    Assert.False(ExecutionContext.IsFlowSuppressed());
                }
                Assert.NotSame(principal, Thread.CurrentPrincipal);
                // Null is refused with InvalidOperationException from the constructor and with
                // NullReferenceException from ConstructGuard.
                Assert.Throws<InvalidOperationException>(() => new ThreadPrincipalGuard(null));
                Assert.Throws<NullReferenceException>(() => ThreadPrincipalGuard.ConstructGuard(null));
            });
        }
    }

    public class ApplicationWaiterTests
    {
        [Fact]
        public void Waits_ReportSignaledOrTimeout_WhileRunning()
        {
            // This waiter is never shut down, so every wait ends by signal or timeout.
            var waiter = ApplicationWaiter.GetInstance();
            using (var set = new ManualResetEvent(true))
            using (var unset = new ManualResetEvent(false))
            {
                // A set event yields Signaled. An unset event with a 50 ms timeout yields Timeout,
                // for both the plain and the throwing variants.
                Assert.Equal(ApplicationWaitState.Signaled, waiter.WaitOne(set));
                Assert.Equal(ApplicationWaitState.Signaled, waiter.WaitOneAndThrowOnShutdown(set, 30000));
                Assert.Equal(ApplicationWaitState.Timeout, waiter.WaitOne(unset, 50));
                Assert.Equal(ApplicationWaitState.Timeout, waiter.WaitOneAndThrowOnShutdown(unset, 50));
                // While running, CurrentThreadSleep returns false; ShutdownRunner expects true
                // once the waiter is shut down.
                Assert.False(waiter.CurrentThreadSleep(50));
                Assert.False(waiter.IsShuttingDown);
                waiter.ThrowOnShutDown();
            }
        }

        [Fact]
        public void ApplicationShuttingDown_WakesWaitersAndEndsEveryWait()
        {
            // The new domain shares the base directory, so the test assembly can be loaded there.
            var domain = AppDomain.CreateDomain("ApplicationWaiterTests", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory
            });
            try
            {
                // CreateInstanceAndUnwrap builds ShutdownRunner inside the new domain and returns
                // a proxy, because the class derives from MarshalByRefObject. Run therefore
                // executes against that domain's waiter.
                var runner = (ShutdownRunner)domain.CreateInstanceAndUnwrap(
                    typeof(ShutdownRunner).Assembly.FullName, typeof(ShutdownRunner).FullName);
                // In order: the blocked wait woke with Shutdown; IsShuttingDown is True; the sleep
                // reports True; WaitOne on an already set event still reports Shutdown; then three
                // calls each throw ApplicationShuttingDownException.
                Assert.Equal("Shutdown|True|True|Shutdown|ApplicationShuttingDownException"
                    + "|ApplicationShuttingDownException|ApplicationShuttingDownException", runner.Run());
            }
            finally
            {
                // Unloading in finally discards the shut-down waiter even when the assertion
                // fails.
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>
    /// Shuts down the ApplicationWaiter of the AppDomain it is created in and reports what waits do.
    /// </summary>
    public class ShutdownRunner : MarshalByRefObject
    {
        public string Run()
        {
            var waiter = ApplicationWaiter.GetInstance();
            var results = new List<string>();
            using (var never = new ManualResetEvent(false))
            using (var set = new ManualResetEvent(true))
            {
                // The thread waits on an event that is never set, so only shutdown can end it. Its
                // result is added first, which puts it at the front of the string.
                var blocked = new Thread(() => results.Add(waiter.WaitOne(never).ToString())) { IsBackground = true };
                blocked.Start();
                waiter.ApplicationShuttingDown();
                if (!blocked.Join(30000))
                {
                    // A sentinel that cannot equal the expected string, so the test fails instead
                    // of hanging.
                    return "waiter not woken";
                }
                results.Add(waiter.IsShuttingDown.ToString());
                results.Add(waiter.CurrentThreadSleep(60000).ToString());
                results.Add(waiter.WaitOne(set, 60000).ToString());
                results.Add(ExceptionName(() => waiter.ThrowOnShutDown()));
                results.Add(ExceptionName(() => waiter.WaitOneAndThrowOnShutdown(set)));
                results.Add(ExceptionName(() => waiter.WaitOneAndThrowOnShutdown(never, 60000)));
            }
            return string.Join("|", results);
        }

        /// <summary>
        /// Returns "none" if the action completes, otherwise the short type name of what it threw.
        /// </summary>
        private static string ExceptionName(Action pAction)
        {
            try
            {
                pAction();
                return "none";
            }
            catch (Exception e)
            {
                return e.GetType().Name;
            }
        }
    }
}
