/*
 * Tests application transactions that add queued actions to System.Transactions. Pre-commit
 * actions run when the outermost scope completes. Post-commit actions run when that completed
 * scope is disposed. Finalizers run at dispose whether or not the scope completed. A scope given
 * ApplicationTransaction.Options has a physical transaction in Transaction.Current. cTx is the one
 * shared instance, and its TransactionState throws NotInTransactionException when no scope is
 * open. Several tests carry a transaction to a worker thread through the independent, dependent or
 * marshalled forms and check which state, actions and principal cross over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.Threading;
using System.Transactions;
using Common.Threading;
using Common.Transactions;
using Common.Transactions.Exceptions;
using Xunit;

namespace Common.Tests
{
    public class TransactionTests
    {
        private static readonly ApplicationTransaction cTx = ApplicationTransaction.GetInstance();

        /// <summary>
        /// A principal that also serves as a principal context, so ThreadPrincipalGuard can install
        /// it. Its Clone hides the base Clone and copies only the name.
        /// </summary>
        private class TestPrincipal : GenericPrincipal, IPrincipalContext
        {
            public TestPrincipal(string pName) : base(new GenericIdentity(pName), null) { }
            public bool IsFullyAuthorized() { return true; }
            public IDisposable ConstructThreadGuard() { return new ThreadPrincipalGuard(this); }
            public new object Clone() { return new TestPrincipal(Identity.Name); }
        }

        /// <summary>
        /// Runs the work on a new thread and waits up to a minute. An exception on the worker is
        /// caught and rethrown here, so asserts made inside the worker fail the test.
        /// </summary>
        private static void RunOnThread(ThreadStart pWork)
        {
            Exception lError = null;
            var lThread = new Thread(() => { try { pWork(); } catch (Exception e) { lError = e; } });
            lThread.Start();
            Assert.True(lThread.Join(TimeSpan.FromMinutes(1)));
            if (lError != null) { throw new Exception("worker failed", lError); }
        }

        [Fact]
        public void NestedScopesRunPreCommitAtOuterCompleteAndPostCommitAfter()
        {
            var lLog = new List<string>();
            using (var lOuter = new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                Guid lUid = cTx.TransactionState.TransactionUid;
                cTx.SetApplicationState("k", "v");
                Assert.True(cTx.EnqueuePreCommitAction("pre", s => lLog.Add("pre:" + s.GetApplicationTransactionState<string>("k"))));
                // A second pre-commit action with the same key is refused, so only the first one
                // runs.
                Assert.False(cTx.EnqueuePreCommitAction("pre", s => lLog.Add("duplicate")));
                // A null key is accepted. This action records whether an ambient transaction still
                // exists when it runs.
                cTx.EnqueuePostCommitAction(null, s => lLog.Add("post:" + (Transaction.Current == null)));
                cTx.AddFinalizer("f", () => lLog.Add("finalizer"));
                using (var lInner = new ApplicationTransactionScope(new ApplicationTransaction.Options()))
                {
                    // The inner scope joins the outer one: it has the same TransactionUid, and
                    // completing it runs nothing.
                    Assert.Equal(lUid, cTx.TransactionState.TransactionUid);
                    lInner.Complete();
                }
                Assert.Empty(lLog);
                lOuter.Complete();
                // Completing the outer scope runs the pre-commit action at once, and it reads the
                // state set above. The post-commit action and the finalizer wait for dispose.
                Assert.Equal(new[] { "pre:v" }, lLog);
            }
            // After dispose the post-commit action runs with no ambient transaction left, and the
            // finalizer runs after it.
            Assert.Equal(new[] { "pre:v", "post:True", "finalizer" }, lLog);
        }

        [Fact]
        public void PostCommitActionsSeeWhatIsLeftOfTheirOwnCategory()
        {
            var lSeen = new List<bool>();
            using (var lScope = new ApplicationTransactionScope())
            {
                for (int i = 0; i < 3; i++)
                { cTx.EnqueuePostCommitAction(null, "c", s => lSeen.Add(s.ThisDelegateCategory.MorePostCommitsPending)); }
                cTx.EnqueuePostCommitAction(null, s => lSeen.Add(s.ThisDelegateCategory.MorePostCommitsPending));
                lScope.Complete();
            }
            // Each action sees whether more of its own category remain. The first two "c" actions
            // see true and the third sees false. The default-category action sees false because it
            // is the only one in its category.
            Assert.Equal(new[] { true, true, false, false }, lSeen);
        }

        [Fact]
        public void AbandonedScopeDropsPostCommitButRunsFinalizersInSlotOrder()
        {
            var lLog = new List<string>();
            using (new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                cTx.EnqueuePostCommitAction(null, s => lLog.Add("post"));
                Assert.True(cTx.AddFinalizer("a", () => lLog.Add("a1")));
                // A null key is accepted without replace. This finalizer throws, yet "b" still
                // runs after it and the dispose raises nothing.
                Assert.True(cTx.AddFinalizer(null, () => { throw new InvalidOperationException(); }));
                Assert.True(cTx.AddFinalizer("b", () => lLog.Add("b")));
                // Adding "a" again without replace returns false and keeps "a1". With replace set
                // to true, "a3" takes the slot "a" already holds, so it runs first.
                Assert.False(cTx.AddFinalizer("a", () => lLog.Add("a2")));
                Assert.True(cTx.AddFinalizer("a", () => lLog.Add("a3"), true));
                // Replacing needs a key, so a null key with true throws.
                Assert.Throws<ArgumentNullException>(() => cTx.AddFinalizer(null, () => { }, true));
                Assert.True(cTx.HasFinalizer("b"));
            }
            // The scope was not completed, so the post-commit action is dropped while the
            // finalizers still run.
            Assert.Equal(new[] { "a3", "b" }, lLog);
        }

        [Fact]
        public void FailingPostCommitActionsAreGatheredAfterTheOthersRan()
        {
            int lRan = 0;
            // All three post-commit actions run even though the first throws; lRan being 1 shows
            // the middle one ran. Both failures are gathered into one exception thrown from the
            // dispose.
            var lEx = Assert.Throws<ApplicationTransactionPostCommitActionsException>(() =>
            {
                using (var lScope = new ApplicationTransactionScope())
                {
                    cTx.EnqueuePostCommitAction(null, s => { throw new InvalidOperationException("first"); });
                    cTx.EnqueuePostCommitAction(null, s => lRan++);
                    cTx.EnqueuePostCommitAction(null, s => { throw new InvalidOperationException("second"); });
                    lScope.Complete();
                }
            });
            Assert.Equal(1, lRan);

            // A BinaryFormatter round trip checks that the gathered exception can be serialized
            // and still carries both inner messages in its text.
            var lFormatter = new BinaryFormatter();
            var lStream = new MemoryStream();
            lFormatter.Serialize(lStream, lEx);
            lStream.Position = 0;
            string lText = lFormatter.Deserialize(lStream).ToString();
            Assert.Contains("first", lText);
            Assert.Contains("second", lText);
        }

        [Fact]
        public void PreCommitFailureRollsBackAndLeftoverPreCommitFails()
        {
            var lLog = new List<string>();
            TransactionStatus lStatus = TransactionStatus.Active;
            using (var lScope = new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                // Hooked on the physical transaction so its final status can be read after the
                // scope ends.
                Transaction.Current.TransactionCompleted += (s, e) => lStatus = e.Transaction.TransactionInformation.Status;
                cTx.EnqueuePreCommitAction(null, s => { throw new InvalidOperationException("pre"); });
                cTx.EnqueuePostCommitAction(null, s => lLog.Add("post"));
                cTx.AddFinalizer("f", () => lLog.Add("finalizer"));
                // A throwing pre-commit action makes Complete throw and the transaction abort. The
                // post-commit action is dropped, but the finalizer still runs.
                Assert.Throws<ApplicationTransactionPreCommitActionsException>(() => lScope.Complete());
            }
            Assert.Equal(TransactionStatus.Aborted, lStatus);
            Assert.Equal(new[] { "finalizer" }, lLog);

            // Without a physical transaction nothing prepares, so queued pre-commit work is left over.
            var lEx = Assert.Throws<ApplicationTransactionPreCommitActionsException>(() =>
            {
                using (var lScope = new ApplicationTransactionScope())
                {
                    cTx.EnqueuePreCommitAction(null, s => { });
                    lScope.Complete();
                }
            });
            // The message counts the left-over actions: one was queued, so it reads "1
            // outstanding".
            Assert.Contains("1 outstanding", lEx.Message);
            using (var lNext = new ApplicationTransactionScope())
            {
                // The failed scope's queue is not carried into the next scope.
                Assert.False(cTx.HasPendingPreCommitEvents);
                lNext.Complete();
            }
        }

        [Fact]
        public void OutsideATransactionActionsRunAtOnceAndStateIsRefused()
        {
            int lRan = 0;
            Assert.Null(ApplicationTransaction.Current);
            Assert.Null(new AmbientTransactionQuery().Current);
            // With no scope open, each Execute call runs its action at once. Three calls bring
            // lRan to 3, and the pre and post calls return true.
            Assert.True(cTx.ExecutePostCommitAction("k", s => lRan++));
            Assert.True(cTx.ExecutePreCommitAction("k", s => lRan++));
            cTx.ExecuteFinalizer("k", () => lRan++);
            Assert.Equal(3, lRan);
            Assert.Throws<NotInTransactionException>(() => cTx.TransactionState);

            using (new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                // Inside a scope, the query wraps the same physical transaction that
                // Transaction.Current holds.
                Assert.Same(Transaction.Current, new AmbientTransactionQuery().Current.Transaction);
                // Inside a scope this action is queued rather than run, so lRan stays 3. The scope
                // is never completed.
                Assert.True(cTx.ExecutePostCommitAction(null, s => lRan++));
                Assert.Equal(3, lRan);
            }
        }

        [Fact]
        public void TransactionStateNumbersStepsAndReadsTheUserDefinedIdOnce()
        {
            using (new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                ITransactionState lState = cTx.TransactionState;
                // NextSequence returns the current number and then advances it. Two reads give 0
                // and 1 and leave CurrentSequence at 2.
                Assert.Equal(0, lState.NextSequence);
                Assert.Equal(1, lState.NextSequence);
                Assert.Equal(2, lState.CurrentSequence);

                var lUser = (IUserDefinedTransactionState)lState;
                int lCalls = 0;
                lUser.SetUserDefinedTransactionIdGetter(() => ++lCalls);
                // The getter is called once and its result kept, so lCalls stays 1 across both
                // reads.
                Assert.Equal(1, lUser.UserDefinedTransactionId);
                Assert.Equal(1, lUser.UserDefinedTransactionId);
            }
        }

        [Fact]
        public void IndependentTransactionSharesStateWithAnotherThread()
        {
            var lLog = new List<string>();
            using (var lScope = new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                Guid lUid = cTx.TransactionState.TransactionUid;
                cTx.SetApplicationState("k", "v");
                // The worker enters this independent transaction with its own scope and shares the
                // application state of the outer one.
                var lIndependent = cTx.CreateIndependentTransaction();
                RunOnThread(() =>
                {
                    using (var lWorker = new ApplicationTransactionScope(lIndependent, new ApplicationTransaction.Options()))
                    {
                        // The worker reads state set on the test thread and writes state that the
                        // test thread reads back after the join.
                        lLog.Add(cTx.GetApplicationState<string>("k"));
                        cTx.SetApplicationState("w", "x");
                        cTx.EnqueuePostCommitAction(null, s => lLog.Add("worker post"));
                        // A nested scope inside the worker still reports the outer TransactionUid.
                        using (var lNested = new ApplicationTransactionScope())
                        {
                            Assert.Equal(lUid, cTx.TransactionState.TransactionUid);
                            lNested.Complete();
                        }
                        lLog.Add("nested ended");
                        // Completing and disposing the worker's scope runs its post-commit action
                        // before the thread ends, so none is left pending on the outer scope.
                        lWorker.Complete();
                    }
                });
                Assert.Equal("x", cTx.GetApplicationState<string>("w"));
                Assert.False(cTx.HasPendingPostCommitEvents);
                // A scope without a physical one of its own prepares through the outer scope of
                // the independent transaction.
                var lUnphysical = cTx.CreateIndependentTransaction();
                RunOnThread(() =>
                {
                    // The worker opens an ordinary TransactionScope around an application scope
                    // given null options, and calls PrepareCommit before completing either one.
                    using (var lPhysical = new TransactionScope())
                    using (var lWorker = new ApplicationTransactionScope(lUnphysical, null))
                    {
                        cTx.EnqueuePreCommitAction(null, s => lLog.Add("worker pre"));
                        cTx.PrepareCommit();
                        lWorker.Complete();
                        lPhysical.Complete();
                    }
                });
                lScope.Complete();
            }
            // The order is: "v" read by the first worker, the end of its nested scope, its
            // post-commit action at dispose, then the second worker's pre-commit action.
            Assert.Equal(new[] { "v", "nested ended", "worker post", "worker pre" }, lLog);
        }

        [Fact]
        public void DependentTransactionJoinsTheOuterOneOnAnotherThread()
        {
            // Nothing completes the DependentTransaction; Mono's commit does not wait for it.
            var lLog = new List<string>();
            TransactionStatus lStatus = TransactionStatus.Active;
            using (var lScope = new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                Guid lUid = cTx.TransactionState.TransactionUid;
                Transaction.Current.TransactionCompleted += (s, e) => lStatus = e.Transaction.TransactionInformation.Status;
                // The dependent transaction carries the outer transaction to the worker, whose
                // scope reports the same TransactionUid.
                var lDependent = cTx.CreateDependentTransaction();
                RunOnThread(() =>
                {
                    using (var lWorker = new ApplicationTransactionScope(lDependent))
                    {
                        Assert.Equal(lUid, cTx.TransactionState.TransactionUid);
                        cTx.EnqueuePreCommitAction(null, s => lLog.Add("pre"));
                        cTx.EnqueuePostCommitAction(null, s => lLog.Add("post"));
                        lWorker.Complete();
                        // Completing the worker's scope runs its pre-commit action at once, while
                        // the post-commit action waits for that scope's dispose.
                        Assert.Equal(new[] { "pre" }, lLog);
                    }
                });
                // Both actions ran on the worker before it ended, and the outer transaction still
                // commits afterwards.
                Assert.Equal(new[] { "pre", "post" }, lLog);
                lScope.Complete();
            }
            Assert.Equal(TransactionStatus.Committed, lStatus);
        }

        [Fact]
        public void ComSTAScopeEntersAMarshalledScope()
        {
            var lLog = new List<string>();
            var lCaller = new TestPrincipal("caller");
            using (var lScope = new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                IMarshalledTransactionScope lMarshalled;
                // State, the post-commit action and the marshalled scope are all created while the
                // caller principal is in place on this thread.
                using (new ThreadPrincipalGuard(lCaller, false))
                {
                    cTx.SetApplicationState("k", "v");
                    cTx.EnqueuePostCommitAction(null, s => lLog.Add("caller post as " + Thread.CurrentPrincipal.Identity.Name));
                    lMarshalled = cTx.CreateMarshalledTransactionScope();
                }
                Assert.Same(Transaction.Current, lMarshalled.Current);
                RunOnThread(() =>
                {
                    IComSTATransactionScope lCom = new ComSTATransactionScope();
                    IPrincipal lBefore = Thread.CurrentPrincipal;
                    // Enter brings the marshalled transaction, its application state and the
                    // caller principal onto the worker. Exit later restores the worker's own
                    // principal.
                    lCom.Enter(lMarshalled);
                    lLog.Add(Thread.CurrentPrincipal.Identity.Name + " " + cTx.GetApplicationState<string>("k"));
                    Assert.Equal(lMarshalled.Current, Transaction.Current);
                    cTx.EnqueuePreCommitAction(null, s => lLog.Add("pre marshalled " + MarshalledTransactionScope.IsMarshalledDependentTransaction));
                    cTx.EnqueuePostCommitAction(null, s => lLog.Add("worker post"));
                    lCom.Complete();
                    lCom.Exit();
                    Assert.Same(lBefore, Thread.CurrentPrincipal);
                });
                lScope.Complete();
            }
            // The order is: the worker runs as caller and reads "v", its pre-commit action runs
            // inside a marshalled dependent transaction, and its post-commit action runs before
            // the worker ends. The outer post-commit action runs last under the principal current
            // when it was queued.
            Assert.Equal(new[] { "caller v", "pre marshalled True", "worker post", "caller post as caller" }, lLog);
        }

        [Fact]
        public void ComSTAScopeExitsEveryScopeWhenThePhysicalOneFailsToDispose()
        {
            using (new ApplicationTransactionScope(new ApplicationTransaction.Options()))
            {
                IMarshalledTransactionScope lMarshalled;
                using (new ThreadPrincipalGuard(new TestPrincipal("caller"), false))
                {
                    lMarshalled = cTx.CreateMarshalledTransactionScope();
                }
                RunOnThread(() =>
                {
                    IComSTATransactionScope lCom = new ComSTATransactionScope();
                    IPrincipal lBefore = Thread.CurrentPrincipal;
                    lCom.Enter(lMarshalled);
                    // A scope left open inside makes disposing the marshalled one throw.
                    new TransactionScope(TransactionScopeOption.RequiresNew);
                    // Exit throws while disposing the marshalled scope, yet the worker's own
                    // principal is still restored.
                    Assert.Throws<InvalidOperationException>(() => lCom.Exit());
                    Assert.Same(lBefore, Thread.CurrentPrincipal);
                });
            }
        }
    }
}
