/*
 * Tests a named thread pool and a dispatcher that queues work onto that pool. A ThreadPoolMgr is
 * created, then sized through Initialize before any work is queued. Shutdown() runs everything
 * still queued before it returns, while Shutdown(true) drops queued work. The dispatcher tests
 * share Dispatch and WaitSeen. They hold the first callback on a gate so that later items pile up,
 * then open the gate and wait on a monitor until a chosen item has been delivered. The waits carry
 * timeouts so that a stuck pool fails a test instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Common.Security;
using Common.Threading;
using Xunit;

namespace Common.Tests
{
    public class ThreadPoolTests
    {
        /// <summary>
        /// This is also the pWaitMS of one InlineData row, where the wait is long enough for the
        /// single thread to come free before any growth.
        /// </summary>
        private const int cTimeout = 20000;

        private static ThreadPoolMgr StartPool(int pMin, int pMax)
        {
            ThreadPoolMgr lPool = new ThreadPoolMgr("test");
            lPool.Initialize(pMin, pMax);
            return lPool;
        }

        [Fact]
        public void RunsQueuedCallbacksWithTheirStateAndDrainsOnShutdown()
        {
            // Two fixed threads handle twenty items, each queued with its loop index as state.
            ThreadPoolMgr lPool = StartPool(2, 2);
            List<object> lSeen = new List<object>();
            bool lQueued = true;
            for (int i = 0; i < 20; i++)
            {
                // The &= keeps lQueued true only if every call accepted its item.
                lQueued &= lPool.QueueUserWorkItem(s => { lock (lSeen) lSeen.Add(s); }, i);
            }
            lPool.Shutdown();

            Assert.True(lQueued);
            Assert.True(lPool.IsShutDown());
            // Threads may finish in any order, so the states seen are sorted before they are
            // compared with 0 to 19.
            Assert.Equal(Enumerable.Range(0, 20).Cast<object>(), lSeen.OrderBy(o => (int) o));
        }

        [Fact]
        public void ShutdownWithCancelDropsQueuedTasksAndLaterQueueCallsFail()
        {
            ThreadPoolMgr lPool = StartPool(1, 1);
            ManualResetEvent lStarted = new ManualResetEvent(false);
            int lRan = 0;
            bool lHeld = false;
            Thread lShutdown = new Thread(() => lPool.Shutdown(true));
            // The one pool thread is held until Shutdown has cleared the queue and is joining it.
            lPool.QueueUserWorkItem(s =>
            {
                lStarted.Set();
                // The result is kept and asserted on the test thread, because a failed assert on a
                // pool thread would not fail the test. The wait ends false if cTimeout runs out
                // first.
                lHeld = SpinWait.SpinUntil(() => lPool.IsShutDown()
                    && (lShutdown.ThreadState & ThreadState.WaitSleepJoin) != 0, cTimeout);
            });
            try
            {
                Assert.True(lStarted.WaitOne(cTimeout));
                // These five items sit behind the held callback, which occupies the pool's only
                // thread, so they are still queued when Shutdown(true) runs.
                for (int i = 0; i < 5; i++)
                {
                    lPool.QueueUserWorkItem(s => Interlocked.Increment(ref lRan));
                }
                lShutdown.Start();
                Assert.True(lShutdown.Join(cTimeout));
                Assert.True(lHeld);
            }
            finally
            {
                // If an assertion above failed, this call releases the pool. After a passing run
                // the pool is already shut down.
                lPool.Shutdown(true);
            }

            // Queueing after shutdown returns false, and lRan being 0 shows that none of the five
            // dropped items ran.
            Assert.False(lPool.QueueUserWorkItem(s => Interlocked.Increment(ref lRan)));
            Assert.Equal(0, lRan);
        }

        [Fact]
        public void MaximumOfZeroSizesThePoolFromTheProcessorCount()
        {
            ThreadPoolMgr lPool = new ThreadPoolMgr();
            // Passing 0 asks for the default maximum. The test expects 25 threads per processor,
            // so 100 on a machine with 4 processors.
            lPool.Initialize(0);
            lPool.Shutdown();
            Assert.Equal(Environment.ProcessorCount * 25, lPool.GetMaxThreads());
        }

        [Theory]
        [InlineData(ThreadPoolMgr.ThreadPoolBehaviour.AutoPoolGrowth, true, 100, 2)]
        [InlineData(ThreadPoolMgr.ThreadPoolBehaviour.AutoPoolGrowth, false, cTimeout, 1)]
        [InlineData(ThreadPoolMgr.ThreadPoolBehaviour.ManualPoolGrowth, true, 100, 1)]
        public void AutoPoolGrowthGrowsWhenNoThreadComesFreeInTime(ThreadPoolMgr.ThreadPoolBehaviour pBehaviour, bool pBlock, int pWaitMS, int pExpected)
        {
            ThreadPoolMgr lPool = new ThreadPoolMgr();
            // Row one keeps the gate shut, so the only thread is held and growth after 100 ms
            // gives 2 active threads. Row two opens the gate, so the thread comes free within the
            // 20000 ms wait and the count stays 1. Row three uses manual growth, so the count
            // stays 1 even while the thread is held.
            lPool.Initialize(1, 2, ThreadPriority.Normal, pBehaviour, pWaitMS);
            ManualResetEvent lGate = new ManualResetEvent(!pBlock);
            try
            {
                lPool.QueueUserWorkItem(s => lGate.WaitOne(cTimeout));
                Assert.Equal(pExpected, lPool.GetActiveThreads());
            }
            finally
            {
                // The gate must open before Shutdown, or the held callback would keep Shutdown
                // waiting until its own timeout.
                lGate.Set();
                lPool.Shutdown();
            }
        }

        [Fact]
        public void CallbackRunsUnderTheDefaultFullAuthorityContext()
        {
            ThreadPoolMgr lPool = StartPool(1, 1);
            IPrincipal lSeen = null;
            // The principal set on the test thread must not reach the callback.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("caller"), new string[0]);
            lPool.QueueUserWorkItem(s => lSeen = Thread.CurrentPrincipal);
            lPool.Shutdown();

            // The callback sees the shared full-authority context, which accepts any role and
            // carries the identity of the process's Windows account.
            IPrincipalContext lContext = Assert.IsType<DefaultFullAuthorityPrincipalContext>(lSeen);
            Assert.Same(DefaultFullAuthorityPrincipalContext.GetInstance(), lContext);
            Assert.True(lContext.IsFullyAuthorized());
            Assert.True(lContext.IsInRole("any role"));
            Assert.Equal(WindowsIdentity.GetCurrent().Name, lContext.Identity.Name);
        }

        /// <summary>On a fresh pool, queues pItems on the dispatcher pMake builds, the rest while the
        /// first run holds; once pLast is seen, queues pThen and waits for it. Returns the batches
        /// the callback saw.</summary>
        private static List<string[]> Dispatch(Func<Action<string[]>, IThreadPool, QueuedAsyncWorkDispatcher<string>> pMake,
            string[] pItems, string pLast, string pThen = null)
        {
            ThreadPoolMgr lPool = StartPool(2, 2);
            List<string[]> lSeen = new List<string[]>();
            ManualResetEvent lGate = new ManualResetEvent(false);
            try
            {
                // The batch is recorded and waiters are pulsed under the lSeen lock. The gate is
                // waited on outside that lock so WaitSeen can still read the list. A batch
                // containing "throw" throws only after it has been recorded.
                QueuedAsyncWorkDispatcher<string> lDispatcher = pMake(pBatch =>
                {
                    lock (lSeen)
                    {
                        lSeen.Add(pBatch);
                        Monitor.PulseAll(lSeen);
                    }
                    lGate.WaitOne(cTimeout);
                    if (pBatch.Contains("throw")) throw new InvalidOperationException();
                }, lPool);
                // The first item goes alone, and its run must start before any other item is
                // queued, so every later item arrives while that run is held.
                lDispatcher.QueueWork(pItems[0]);
                Assert.True(WaitSeen(lSeen, pItems[0]));
                foreach (string lItem in pItems.Skip(1))
                {
                    lDispatcher.QueueWork(lItem);
                }
                // Opening the gate releases the held run and lets every later run pass straight
                // through.
                lGate.Set();
                Assert.True(WaitSeen(lSeen, pLast));
                if (pThen != null)
                {
                    lDispatcher.QueueWork(pThen);
                    Assert.True(WaitSeen(lSeen, pThen));
                }
            }
            finally
            {
                lGate.Set();
                lPool.Shutdown();
            }
            return lSeen;
        }

        private static bool WaitSeen(List<string[]> pSeen, string pItem)
        {
            lock (pSeen)
            {
                // Monitor.Wait releases the lock while it waits and wakes on the callback's
                // PulseAll. False means a full cTimeout passed with no pulse while the item was
                // still unseen.
                while (!pSeen.Any(b => b.Contains(pItem)))
                {
                    if (!Monitor.Wait(pSeen, cTimeout)) return false;
                }
                return true;
            }
        }

        [Fact]
        public void DispatcherDeliversItemsInOrderAndGoesOnAfterACallbackThrows()
        {
            string[] lItems = { "a", "throw", "b", "c", "d" };
            // Each item is wrapped in a one-element batch. The flattened result must match the
            // input order, with "b" to "d" still delivered after "throw" has thrown.
            List<string[]> lSeen = Dispatch((c, p) => new QueuedAsyncWorkDispatcher<string>(o => c(new[] { o }), p), lItems, "d");
            Assert.Equal(lItems, lSeen.SelectMany(b => b));
        }

        [Fact]
        public void DispatcherDeliversBatchesOfAtMostTheStepTotal()
        {
            string[] lItems = Enumerable.Range(0, 25).Select(i => i.ToString()).ToArray();
            // The step total is 10. "0" runs alone, and the other 24 are queued while it is held,
            // so a batch of the full 10 forms, which the Max check confirms.
            List<string[]> lSeen = Dispatch((c, p) => new QueuedAsyncWorkDispatcher<string>(b => c(b), 10, p), lItems, "24");
            Assert.Equal(lItems, lSeen.SelectMany(b => b));
            Assert.Equal(10, lSeen.Max(b => b.Length));
        }

        [Fact]
        public void DispatcherClearedDuringACallbackStartsNoRunBesideIt()
        {
            ThreadPoolMgr lPool = StartPool(2, 2);
            ManualResetEvent lStarted = new ManualResetEvent(false);
            ManualResetEvent lGate = new ManualResetEvent(false);
            ManualResetEvent lSecond = new ManualResetEvent(false);
            try
            {
                QueuedAsyncWorkDispatcher<string> lDispatcher = new QueuedAsyncWorkDispatcher<string>(o =>
                {
                    if (o == "b") { lSecond.Set(); return; }
                    lStarted.Set();
                    lGate.WaitOne(cTimeout);
                }, lPool);
                lDispatcher.QueueWork("a");
                Assert.True(lStarted.WaitOne(cTimeout));
                // Clear arrives while "a" is still running. "b", queued after it, must wait for
                // that run to end rather than start a second run on the pool's other thread.
                lDispatcher.Clear();
                lDispatcher.QueueWork("b");
                // No "b" within 500 ms is taken to mean it did not start alongside "a". Once the
                // gate opens, it must arrive.
                Assert.False(lSecond.WaitOne(500));
                lGate.Set();
                Assert.True(lSecond.WaitOne(cTimeout));
            }
            finally
            {
                lGate.Set();
                lPool.Shutdown();
            }
        }

        [Fact]
        public void SingleDepthDispatcherKeepsOneWaitingItem()
        {
            // "c" and "d" arrive while "b" waits and are dropped; "e" comes after "b" has run.
            List<string[]> lSeen = Dispatch((c, p) => new QueuedAsyncWorkDispatcher<string>(o => c(new[] { o }), p, true),
                new[] { "a", "b", "c", "d" }, "b", "e");
            Assert.Equal(new[] { "a", "b", "e" }, lSeen.SelectMany(b => b));
        }
    }
}
