/*
 * Keeps per-thread application state alongside System.Transactions: a thread-static collection
 * holds scope depths, queued pre-commit and post-commit delegates with duplicate-key sets and
 * per-category counts, keyed finalizers, a shared user-state dictionary and a transaction
 * identity. One singleton instance serves every thread, because all mutable state lives in that
 * thread-static slot. The collection is reached through Current only while
 * ApplicationTransactionScope reports a transaction; outside one, the Execute methods run
 * delegates at once against an empty SnapshotState. EnterScope and ExitScope track nesting, and
 * PrepareCommitInternal drains pre-commit actions when the physical depth falls below one. When
 * the outermost scope exits, EndTransaction detaches the collection, runs post-commit actions on
 * completion, and then the finalizers run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Transactions;

using Common.Threading;
using Common.Logging;
using Common.Transactions.Exceptions;
using Common.Utility;

namespace Common.Transactions
{
	public class ApplicationTransaction
	{
		/// <summary>
		/// Each thread gets its own slot, which starts null; GetCol creates the collection lazily,
		/// and ClearCol or OverrideCol swap it out.
		/// </summary>
		[ThreadStatic]
		static private ApplicationTransactionSnapshotCol sThreadStaticSnapshot;

		/// <summary>
		/// Only the parameterless constructor sets IsDefault; every other constructor leaves it
		/// false, so callers can tell whether explicit TransactionOptions were supplied.
		/// </summary>
		public class Options
		{
			private TransactionOptions mTxOptions;
			private bool mDefault;

			public Options()
			{
				mDefault = true;
			}

			public Options(TransactionOptions pTxOptions)
			{
				mTxOptions = pTxOptions;
			}

			public Options(IsolationLevel pIsolationLevel, TimeSpan pTimeout)
			{
				mTxOptions = new TransactionOptions();
				mTxOptions.IsolationLevel = pIsolationLevel;
				mTxOptions.Timeout = pTimeout;
			}

			/// <summary>
			/// Timeout is left at the TransactionOptions struct default; the timeout-only
			/// constructor likewise leaves IsolationLevel at its default.
			/// </summary>
			public Options(IsolationLevel pIsolationLevel)
			{
				mTxOptions = new TransactionOptions();
				mTxOptions.IsolationLevel = pIsolationLevel;
			}

			public Options(TimeSpan pTimeout)
			{
				mTxOptions = new TransactionOptions();
				mTxOptions.Timeout = pTimeout;
			}

			internal bool IsDefault
			{
				get { return mDefault; }
			}

			internal TransactionOptions InternalOptions
			{
				get { return mTxOptions; }
			}
		}

		/// <summary>
		/// mId is the delegate category, not the duplicate key; mContext is the principal captured
		/// at enqueue time, or null for pre-commit entries.
		/// </summary>
		internal class PendingDelegateInfo
		{
			public object mId;
			public PerformPendingDel mDel;
			public IPrincipalContext mContext;

			public PendingDelegateInfo(object pId, PerformPendingDel pDel, IPrincipalContext pContext)
			{
				mId = pId;
				mDel = pDel;
				mContext = pContext;
			}
		}

		/// <summary>
		/// Counts the queued entries of one category; the drain loops decrement it and remove the
		/// entry at zero.
		/// </summary>
		internal class PendingDelegateCategoryInfo
		{
			public int mTotal;
		}

		internal class TransactionStateImpl : ITransactionState, 
												IDependentTransactionState,
												IUserDefinedTransactionState
		{
			public Guid mTransactionUid;

			private int mTransactionSequence;
			private bool mIsMarshalledDependentTx;
			private Object mUserDefinedTransactionId;
			private Func<Object> mUserDefinedTransactionIdGetter;

			public TransactionStateImpl(Guid pTransactionUid)
			{
				mTransactionUid = pTransactionUid;
				mTransactionSequence = 0;
				mUserDefinedTransactionId = null;
			}

			public Guid TransactionUid
			{
				get { return mTransactionUid; }
			}

			public Int32 CurrentSequence
			{
				get { return mTransactionSequence; }
			}

			public Int32 NextSequence
			{
				// Increment returns the new value, so subtracting one hands out the old value: the
				// first call returns 0, the next 1. Concurrent callers always receive distinct
				// numbers.
				get { return Interlocked.Increment(ref mTransactionSequence)-1; }
			}

			/// <summary>
			/// Writable only internally; reads go through the explicit IDependentTransactionState
			/// implementation below.
			/// </summary>
			internal Boolean IsMarshalledDependentTransaction
			{
				set { mIsMarshalledDependentTx = value; }
			}

			Boolean IDependentTransactionState.IsMarshalledDependentTransaction 
			{ 
				get { return mIsMarshalledDependentTx; }
			}

			public Object UserDefinedTransactionId
			{
				get 
				{ 
					// The getter runs lazily and its result is cached; if it returns null, it is
					// called again on the next read.
					if (mUserDefinedTransactionId == null && mUserDefinedTransactionIdGetter != null) { mUserDefinedTransactionId = mUserDefinedTransactionIdGetter(); }
					return mUserDefinedTransactionId; 
				}
			}

			public void SetUserDefinedTransactionIdGetter(Func<Object> pGetter)
			{
				mUserDefinedTransactionIdGetter = pGetter;
			}
		}

		private class ApplicationTransactionSnapshotCol
		{
			private const string cDependentTransactionCounter = "ApplicationTransactionSnapshotCol.cDependentTransactionCounter";

			/// <summary>
			/// mScopeDepth counts every EnterScope call. mPhysicalTxScopeDepth counts only scopes
			/// entered while Current is non-null, and PrepareCommitInternal counts it back down.
			/// </summary>
			public int mScopeDepth;
			public int mPhysicalTxScopeDepth;
			public ApplicationTransactionScope mOuterTxScope;
			/// <summary>
			/// Finalizers run in list order. mFinalizerDict maps a key to its index in this list;
			/// both are created by AddFinalizer and nulled by ExitScope.
			/// </summary>
			public List<FinalizerDel> mFinalizerCol;
			public Dictionary<string, int> mFinalizerDict;
			public TransactionStateImpl mTxState;

			/// <summary>
			/// The key dictionaries only record duplicate keys, and their values are always true.
			/// Draining the queues does not remove keys, so a key blocks re-enqueuing for the life
			/// of this collection.
			/// </summary>
			public Queue<PendingDelegateInfo> mPostCommitPendingQueue = new Queue<PendingDelegateInfo>();
			public Dictionary<object, bool> mPostCommitPendingKeyDict = new Dictionary<object, bool>();
			public Queue<PendingDelegateInfo> mPreCommitPendingQueue = new Queue<PendingDelegateInfo>();
			public Dictionary<object, bool> mPreCommitPendingKeyDict = new Dictionary<object, bool>();

			/// <summary>
			/// Every reader and writer shown locks this dictionary on itself, because copies made
			/// by the copy constructor or OverrideThreadStaticSnapshot share the same instance
			/// across threads.
			/// </summary>
			public Dictionary<object, object> mUserStateDict = new Dictionary<object, object>();
			public Dictionary<object, PendingDelegateCategoryInfo> mPostCommitPendingCategoryDict = new Dictionary<object, PendingDelegateCategoryInfo>();
			public Dictionary<object, PendingDelegateCategoryInfo> mPreCommitPendingCategoryDict = new Dictionary<object, PendingDelegateCategoryInfo>();

			public ApplicationTransactionSnapshotCol()
			{
			}

			/// <summary>
			/// Shares only the user state and the transaction identity by reference; queues,
			/// finalizers and depths start empty, so a thread using the copy accumulates its own
			/// actions.
			/// </summary>
			public ApplicationTransactionSnapshotCol(ApplicationTransactionSnapshotCol pCol)
			{
				mUserStateDict = pCol.mUserStateDict;
				mTxState = pCol.mTxState;
			}

			public void Clear()
			{
				mPostCommitPendingQueue.Clear();
				mPostCommitPendingKeyDict.Clear();
				mPreCommitPendingQueue.Clear();
				mPreCommitPendingKeyDict.Clear();
				mOuterTxScope = null;
				mTxState = null;
				mPostCommitPendingCategoryDict.Clear();

				// Locked because the dictionary may be shared with collections on other threads.
				Monitor.Enter(mUserStateDict);
				try { mUserStateDict.Clear(); }
				finally { Monitor.Exit(mUserStateDict); }
			}
		}

		/// <summary>
		/// A view scoped to one category that reports whether more actions of that category remain
		/// queued during a drain.
		/// </summary>
		public class SnapshotDelegateCategoryState
		{
			private SnapshotState mState;
			private Object mDelegateId;

			internal SnapshotDelegateCategoryState(SnapshotState pState, Object pDelegateId)
			{
				mState = pState;
				mDelegateId = pDelegateId;
			}

			protected SnapshotState State
			{
				get { return mState; }
			}

			public Object DelegateId
			{
				get { return mDelegateId; }
			}

			public virtual Boolean MorePostCommitsPending
			{
				get { return mState.MorePostCommitsPendingByCategory(mDelegateId); }
			}

			public virtual Boolean MorePreCommitsPending
			{
				get { return mState.MorePreCommitsPendingByCategory(mDelegateId); }
			}
		}

		/// <summary>
		/// Used when the running delegate has no category; it answers from the whole queues instead
		/// of the per-category counts.
		/// </summary>
		public sealed class SnapshotDelegateGlobalCategoryState : SnapshotDelegateCategoryState
		{
			internal SnapshotDelegateGlobalCategoryState(SnapshotState pState)
				: base(pState, null) { }

			public override Boolean MorePostCommitsPending
			{
				get { return State.MorePostCommitsPending; }
			}
			public override Boolean MorePreCommitsPending
			{
				get { return State.MorePreCommitsPending;}
			}
		}


		/// <summary>
		/// Passed to each pending delegate. It wraps the live queues and category dictionaries of
		/// the collection being drained, so its checks reflect what is still left.
		/// mSnapshotAppStateObj belongs to this instance only, so it carries values between
		/// delegates within one drain and is never locked.
		/// </summary>
		public sealed class SnapshotState
		{
			private Queue<PendingDelegateInfo> mPostCommitPendingQueue;
			private Dictionary<object, object> mUserStateDict;	// <object, object>
			private Dictionary<object, PendingDelegateCategoryInfo> mPostCommitPendingCategoryDict;
			private Queue<PendingDelegateInfo> mPreCommitPendingQueue;
			private Dictionary<object, PendingDelegateCategoryInfo> mPreCommitPendingCategoryDict;
			private Dictionary<object, object> mSnapshotAppStateObj;
			private Object mCurrentDelegateCategory;

			internal SnapshotState(Queue<PendingDelegateInfo> pPostCommitPendingQueue,
									Dictionary<object, PendingDelegateCategoryInfo> pPostCommitPendingCategoryDict,
									Queue<PendingDelegateInfo> pPreCommitPendingQueue,
									Dictionary<object, PendingDelegateCategoryInfo> pPreCommitPendingCategoryDict,
									Dictionary<object, object> pUserStateDict)
			{
				mPostCommitPendingQueue = pPostCommitPendingQueue;
				mPostCommitPendingCategoryDict = pPostCommitPendingCategoryDict;
				mPreCommitPendingQueue = pPreCommitPendingQueue;
				mPreCommitPendingCategoryDict = pPreCommitPendingCategoryDict;
				mUserStateDict = pUserStateDict;
				mSnapshotAppStateObj = new Dictionary<Object, Object>();
			}

			/// <summary>
			/// Everything is empty here. Delegates run outside a transaction therefore see no
			/// pending work and no user state.
			/// </summary>
			internal SnapshotState()
				: this(new Queue<PendingDelegateInfo>(),
						new Dictionary<object, PendingDelegateCategoryInfo>(),
						new Queue<PendingDelegateInfo>(),
						new Dictionary<object, PendingDelegateCategoryInfo>(),
						new Dictionary<object, object>()) 
				{}

			public Boolean MorePostCommitsPending
			{
				get { return (mPostCommitPendingQueue.Count > 0); }
			}

			public Boolean MorePreCommitsPending
			{
				get { return (mPreCommitPendingQueue.Count > 0); }
			}

			public SnapshotDelegateCategoryState ThisDelegateCategory
			{
				get
				{
					// CurrentDelegateCategoryId is set by the drain loops around each delegate
					// call.
					object aDelegateId = CurrentDelegateCategoryId;
					if (aDelegateId == null) { return new SnapshotDelegateGlobalCategoryState(this); }
					return new SnapshotDelegateCategoryState(this, aDelegateId);
				}
			}

			/// <summary>
			/// The drain loops decrement before they invoke the delegate. With three queued in
			/// category X, the first sees a total of 2 and gets true; when the third runs, the
			/// entry has been removed and it gets false.
			/// </summary>
			public Boolean MorePostCommitsPendingByCategory(Object pDelegateId)
			{
				PendingDelegateCategoryInfo aCatInfo = null;
				return mPostCommitPendingCategoryDict.TryGetValue(pDelegateId, out aCatInfo) && (aCatInfo.mTotal > 0);
			}

			public Boolean MorePreCommitsPendingByCategory(Object pDelegateId)
			{
				PendingDelegateCategoryInfo aCatInfo = null;
				return mPreCommitPendingCategoryDict.TryGetValue(pDelegateId, out aCatInfo) && (aCatInfo.mTotal > 0);
			}

			public T GetApplicationSnapshotStateObject<T>(Object pKey)
				where T : class
			{
				Object aState = null;
				// Returns null both for a missing key and, through the as cast, for a stored
				// object of another type.
				if (!mSnapshotAppStateObj.TryGetValue(pKey, out aState)) { return null; }

				return (aState as T);
			}

			public void SetApplicationSnapshotStateObject<T>(Object pKey, T pAppStateObj)
				where T : class
			{
				mSnapshotAppStateObj[pKey] = pAppStateObj;
			}

			/// <summary>
			/// Unlike the snapshot objects above, this uses a direct cast, so a stored value of the
			/// wrong type throws InvalidCastException. The finally block releases the lock even on
			/// the early return.
			/// </summary>
			public T GetApplicationTransactionState<T>(object pKey)
				where T : class
			{
				Monitor.Enter(mUserStateDict);
				object aState;
				try
				{
					if (mUserStateDict.TryGetValue(pKey, out aState))
						return (T)aState;
				}
				finally
				{
					Monitor.Exit(mUserStateDict);
				}
				return null;
			}

			public void SetApplicationTransactionState(object pKey, object pState)
			{
				Monitor.Enter(mUserStateDict);
				try
				{
					mUserStateDict[pKey] = pState;
				}
				finally
				{
					Monitor.Exit(mUserStateDict);
				}
			}

			internal object CurrentDelegateCategoryId
			{
				get { return mCurrentDelegateCategory; }
				set { mCurrentDelegateCategory = value; }
			}
		}

		/// <summary>
		/// Must be constructed inside a transaction: Current is null otherwise, and GetCol is
		/// called on it. The copy shares the user state and identity of the creating thread.
		/// </summary>
		public class IndependentApplicationTransaction
		{
			private ApplicationTransactionSnapshotCol mTxSnapshot;

			internal IndependentApplicationTransaction()
			{
				ApplicationTransaction aCurrent = ApplicationTransaction.Current;
				mTxSnapshot = new ApplicationTransactionSnapshotCol(aCurrent.GetCol());

			}

			/// <summary>
			/// Called on the target thread to replace its collection with the captured copy.
			/// </summary>
			internal virtual void OverrideThreadStatic()
			{
				ApplicationTransaction.GetInstance().OverrideCol(mTxSnapshot);
			}
		}

		public class DependentApplicationTransaction : IndependentApplicationTransaction
		{
			private global::System.Transactions.DependentTransaction mTx;

			internal DependentApplicationTransaction()
			{
				// BlockCommitUntilComplete makes the root transaction's commit wait until this
				// clone completes. Requires an ambient Transaction.Current.
				mTx = Transaction.Current.DependentClone(DependentCloneOption.BlockCommitUntilComplete);
			}

			internal global::System.Transactions.DependentTransaction InternalTransaction
			{
				get { return mTx; }
			}
		}

		private static readonly ILog cLog = LogFactory.GetLogger(typeof(ApplicationTransaction));

		public delegate void PerformPendingDel(SnapshotState pState);
		public delegate void FinalizerDel();

		private static ApplicationTransaction sInstance = new ApplicationTransaction();

		private ApplicationTransaction()
		{ 
		}

		static public ApplicationTransaction GetInstance()
		{
			return sInstance;
		}

		/// <summary>
		/// Returns null outside a transaction, and TransactionState, SetApplicationState and
		/// GetApplicationState use that as their guard.
		/// </summary>
		static public ApplicationTransaction Current
		{
			get
			{
				if (ApplicationTransactionScope.IsInTransaction) 
				{ return ApplicationTransaction.GetInstance(); }
				else
				{ return null; }
			}
		}

		public bool ExecutePostCommitAction(object pKey, PerformPendingDel pDel)
		{
			return ExecutePostCommitAction(pKey, null, pDel);
		}

		/// <summary>
		/// Inside a transaction it returns the enqueue result, which is false for a duplicate key.
		/// Outside, it runs pDel immediately with an empty SnapshotState and always returns true.
		/// </summary>
		public bool ExecutePostCommitAction(object pKey, object pDelegateId, PerformPendingDel pDel)
		{
			if (ApplicationTransactionScope.IsInTransaction) { return EnqueuePostCommitAction(pKey, pDelegateId, pDel); }
			SnapshotState aState = new SnapshotState();

			pDel(aState);

			return true;
		}

		public bool EnqueuePostCommitAction(object pKey, PerformPendingDel pDel)
		{
			return EnqueuePostCommitAction(pKey, null, pDel);
		}

		/// <summary>
		/// Does not check for a transaction itself and writes to the thread's collection
		/// regardless. A null key is never deduplicated; a repeated non-null key returns false and
		/// queues nothing.
		/// </summary>
		public bool EnqueuePostCommitAction(object pKey, object pDelegateId, PerformPendingDel pDel)
		{

			ApplicationTransactionSnapshotCol lCol = GetCol();
			if (pKey != null)
			{
				Boolean lValue = false;
				if (lCol.mPostCommitPendingKeyDict.TryGetValue(pKey, out lValue))
				{ return false; }
				lCol.mPostCommitPendingKeyDict[pKey] = true;
			}

			if (pDelegateId != null)
			{
				PendingDelegateCategoryInfo aCatInfo = null;
				if (!lCol.mPostCommitPendingCategoryDict.TryGetValue(pDelegateId, out aCatInfo))
				{
					aCatInfo = new PendingDelegateCategoryInfo();
					lCol.mPostCommitPendingCategoryDict[pDelegateId] = aCatInfo;
				}
				aCatInfo.mTotal++;
			}
			// The principal is captured now because post-commit delegates run later, possibly
			// under a different Thread.CurrentPrincipal; the drain restores it around the call.
			lCol.mPostCommitPendingQueue.Enqueue(new PendingDelegateInfo(pDelegateId, pDel, Thread.CurrentPrincipal as IPrincipalContext));

			return true;
		}

		public bool ExecutePreCommitAction(object pKey, PerformPendingDel pDel)
		{
			return ExecutePreCommitAction(pKey, null, pDel);
		}

		public bool ExecutePreCommitAction(object pKey, object pDelegateId, PerformPendingDel pDel)
		{
			if (ApplicationTransactionScope.IsInTransaction) { return EnqueuePreCommitAction(pKey, pDelegateId, pDel); }

			SnapshotState aState = new SnapshotState();
			pDel(aState);

			return true;
		}

		public IMarshalledTransactionScope CreateMarshalledTransactionScope()
		{
			return new MarshalledTransactionScope();
		}

		public IndependentApplicationTransaction CreateIndependentTransaction()
		{
			return new IndependentApplicationTransaction();
		}

		public DependentApplicationTransaction CreateDependentTransaction()
		{
			return new DependentApplicationTransaction();
		}

		public bool EnqueuePreCommitAction(object pKey, PerformPendingDel pDel)
		{
			return EnqueuePreCommitAction(pKey, null, pDel);
		}

		public bool EnqueuePreCommitAction(object pKey, object pDelegateId, PerformPendingDel pDel)
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();
			if (pKey != null)
			{
				Boolean lValue = false;
				if (lCol.mPreCommitPendingKeyDict.TryGetValue(pKey, out lValue))
				{ return false; }
				lCol.mPreCommitPendingKeyDict[pKey] = true;
			}

			if (pDelegateId != null)
			{
				PendingDelegateCategoryInfo aCatInfo = null;
				if (!lCol.mPreCommitPendingCategoryDict.TryGetValue(pDelegateId, out aCatInfo))
				{
					aCatInfo = new PendingDelegateCategoryInfo();
					lCol.mPreCommitPendingCategoryDict[pDelegateId] = aCatInfo;
				}
				aCatInfo.mTotal++;
			}

			// No principal is captured, so the pre-commit drain calls the delegate under whatever
			// principal is current.
			lCol.mPreCommitPendingQueue.Enqueue(new PendingDelegateInfo(pDelegateId, pDel, null));

			return true;
		}

		public int PendingPostCommitQueueCount
		{
			get
			{
				ApplicationTransactionSnapshotCol lCol = GetCol();
				return lCol.mPostCommitPendingQueue.Count;
			}
		}

		public Boolean HasPendingPostCommitEvents
		{
			get 
			{
				return (this.PendingPostCommitQueueCount > 0);
			}
		}

		public int PendingPreCommitQueueCount
		{
			get
			{
				ApplicationTransactionSnapshotCol lCol = GetCol();
				return lCol.mPreCommitPendingQueue.Count;
			}
		}

		public Boolean HasPendingPreCommitEvents
		{
			get 
			{
				return (this.PendingPreCommitQueueCount > 0);
			}
		}
		
		public void PrepareCommit()
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();
			// Forwards to the outermost scope recorded by EnterScope; does nothing if no scope has
			// been entered on this thread.
			if (lCol.mOuterTxScope != null)
				lCol.mOuterTxScope.PrepareCommit();
		}

		public ITransactionState TransactionState
		{
			get
			{
				if (Current == null) { throw new NotInTransactionException("Not currently in a transaction"); }

				ApplicationTransactionSnapshotCol lCol = GetCol();
				// This is the TransactionStateImpl created when the outermost scope was entered,
				// or the one adopted from an independent transaction.
				return lCol.mTxState;
			}
		}

		public void SetApplicationState(object pKey, object pState)
		{
			if (Current == null) { throw new NotInTransactionException("Not currently in a transaction"); }

			ApplicationTransactionSnapshotCol lCol = GetCol();
			// Locked because independent transactions can share this dictionary with other
			// threads.
			Monitor.Enter(lCol.mUserStateDict);
			try
			{
				lCol.mUserStateDict[pKey] = pState;
			}
			finally
			{
				Monitor.Exit(lCol.mUserStateDict);
			}
		}

		public T GetApplicationState<T>(object pKey)
			where T : class
		{
			if (Current == null) { throw new NotInTransactionException("Not currently in a transaction"); }

			ApplicationTransactionSnapshotCol lCol = GetCol();
			object aState = null;
			Monitor.Enter(lCol.mUserStateDict);
			try {
				// The direct cast throws InvalidCastException on a type mismatch; the finally
				// block releases the lock on the early return.
				if (lCol.mUserStateDict.TryGetValue(pKey, out aState)) { return ((T)aState); }
			}
			finally { Monitor.Exit(lCol.mUserStateDict); }

			return null;
		}

		public void ExecuteFinalizer(string pKey, FinalizerDel pFinalizer)
		{
			// Inside a transaction the AddFinalizer result is ignored, so a duplicate key is
			// silently dropped; outside, the finalizer runs now.
			if (ApplicationTransactionScope.IsInTransaction) { AddFinalizer(pKey, pFinalizer); }
			else { pFinalizer(); }
		}

		public bool AddFinalizer(string pKey, FinalizerDel pFinalizer)
		{
			return AddFinalizer(pKey, pFinalizer, false);
		}

		/// <summary>
		/// A null key is allowed unless pReplace is set; such finalizers are always appended and
		/// never indexed. Example: adding a, then b, then replacing a overwrites slot 0 and keeps
		/// the run order a, b. A new key with pReplace true is simply appended.
		/// </summary>
		public bool AddFinalizer(string pKey, FinalizerDel pFinalizer, bool pReplace)
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();

			if (lCol.mFinalizerDict == null) { lCol.mFinalizerDict = new Dictionary<string, int>(); }

			if (pKey == null) 
			{
				if (pReplace)
				{ throw new ArgumentNullException("pKey", "Parameter pKey cannot be null if pReplace parameter is true"); }
			}

			Int32 lIdx = -1;
			if (pKey != null && lCol.mFinalizerDict.TryGetValue(pKey, out lIdx))
			{
				if (!pReplace)
				{ return false; }
			}
			else { lIdx = -1; }

			if (lCol.mFinalizerCol == null) { lCol.mFinalizerCol = new List<FinalizerDel>(); }

			if (pReplace && lIdx > -1) { lCol.mFinalizerCol[lIdx] = pFinalizer; }
			else
			{ 
				lCol.mFinalizerCol.Add(pFinalizer);
				lIdx = lCol.mFinalizerCol.Count - 1;
			}

			if (pKey != null)
			{ lCol.mFinalizerDict[pKey] = lIdx; }

			return true;
		}

		public bool HasFinalizer(string pKey)
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();

			if (lCol.mFinalizerDict == null) { return false; }
			
			int lIdx = -1;
			// A null key throws ArgumentNullException from Dictionary once the dictionary exists.
			if (lCol.mFinalizerDict.TryGetValue(pKey, out lIdx))
			{
				return true;
			}

			return false;
		}

		public FinalizerDel GetFinalizer(string pKey)
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();

			if (lCol.mFinalizerDict == null) { return null; }
			
			int lIdx = -1;
			if (!lCol.mFinalizerDict.TryGetValue(pKey, out lIdx))
			{
				return null;
			}

			// The index is valid because entries are only added to the list, never removed, until
			// ExitScope clears both structures together.
			return lCol.mFinalizerCol[lIdx];
		}

		private int CommitPostCommitPendingActions(ApplicationTransactionSnapshotCol pCol)
		{
			// The snapshot wraps this collection's live structures, so delegates querying it see
			// the remaining queue contents.
			SnapshotState lState = new SnapshotState(
											pCol.mPostCommitPendingQueue, 
											pCol.mPostCommitPendingCategoryDict,
											pCol.mPreCommitPendingQueue,
											pCol.mPreCommitPendingCategoryDict,
											pCol.mUserStateDict);

			List<Exception> lExceptionCol = null;
			int lActionsCommitted = 0;

			// Post-commit work that an action enqueues goes to the thread's fresh collection, since
			// EndTransaction cleared the thread slot first, so this loop drains only what was queued.
			while (pCol.mPostCommitPendingQueue.Count > 0)
			{
				PendingDelegateInfo lDel = pCol.mPostCommitPendingQueue.Dequeue();
				// Decrementing before the call means a delegate's per-category query counts only
				// the others still queued, not itself.
				if (lDel.mId != null)
				{
					PendingDelegateCategoryInfo aCatInfo = null;
					if (pCol.mPostCommitPendingCategoryDict.TryGetValue(lDel.mId, out aCatInfo))
					{
						aCatInfo.mTotal--;
						if (aCatInfo.mTotal <= 0)
							pCol.mPostCommitPendingCategoryDict.Remove(lDel.mId);
					}
				}

				try
				{
					// The two lambdas set this entry's category and restore the previous one
					// around the call, so ThisDelegateCategory reports the running delegate's
					// category.
					Object lPrevDelegateCategoryId = lState.CurrentDelegateCategoryId;
					using (new OperationScopeGuard(
								() =>
								{
									lState.CurrentDelegateCategoryId = lDel.mId;
								},
								() =>
								{
									lState.CurrentDelegateCategoryId = lPrevDelegateCategoryId;
								}))
					{ 
						// Just incase a pending delegate required a security context.
						if (lDel.mContext != null)
						{ using (ThreadPrincipalGuard.ConstructGuard(lDel.mContext))
							{ lDel.mDel(lState); }
						} else { lDel.mDel(lState); } 
					}

					// Counts only delegates that returned normally.
					lActionsCommitted++;
				}
				catch (Exception e)
				{
					cLog.Error("CommitPostCommitPendingActions() Exception", e);
					if (lExceptionCol == null) { lExceptionCol = new List<Exception>(); }
					lExceptionCol.Add(e);
				}
			}
			// Thrown only after the queue is empty, so one failure does not skip the remaining
			// actions; in that case the success count is not returned.
			if ((lExceptionCol != null) && (lExceptionCol.Count > 0))
			{ throw new ApplicationTransactionPostCommitActionsException(lExceptionCol); }
			return lActionsCommitted;
		}

		private int CommitPreCommitPendingActions(ApplicationTransactionSnapshotCol pCol)
		{
			SnapshotState lState = new SnapshotState(
											pCol.mPostCommitPendingQueue, 
											pCol.mPostCommitPendingCategoryDict,
											pCol.mPreCommitPendingQueue,
											pCol.mPreCommitPendingCategoryDict,
											pCol.mUserStateDict);

			List<Exception> lExceptionCol = null;
			int lActionsCommitted = 0;

			// pCol is the thread's live collection, because PrepareCommitInternal passes GetCol.
			// Pre-commit actions enqueued by a running delegate land in this same queue and run in
			// this loop, unless their key was already used.
			while (pCol.mPreCommitPendingQueue.Count > 0)
			{
				PendingDelegateInfo lDel = pCol.mPreCommitPendingQueue.Dequeue();
				if (lDel.mId != null)
				{
					PendingDelegateCategoryInfo aCatInfo = null;
					if (pCol.mPreCommitPendingCategoryDict.TryGetValue(lDel.mId, out aCatInfo))
					{
						aCatInfo.mTotal--;
						if (aCatInfo.mTotal <= 0)
							pCol.mPreCommitPendingCategoryDict.Remove(lDel.mId);
					}
				}
				try
				{
					Object lPrevDelegateCategoryId = lState.CurrentDelegateCategoryId;
					using (new OperationScopeGuard(
								() =>
								{
									lState.CurrentDelegateCategoryId = lDel.mId;
								},
								() =>
								{
									lState.CurrentDelegateCategoryId = lPrevDelegateCategoryId;
								}))
					{ lDel.mDel(lState); }
					lActionsCommitted++;
				}
				catch (Exception e)
				{
					cLog.Error("CommitPreCommitPendingActions() Exception", e);
					if (lExceptionCol == null) { lExceptionCol = new List<Exception>(); }
					lExceptionCol.Add(e);
				}
			}
			if ((lExceptionCol != null) && (lExceptionCol.Count > 0))
			{ throw new ApplicationTransactionPreCommitActionsException(lExceptionCol); }
			return lActionsCommitted;
		}

		private ApplicationTransactionSnapshotCol GetCol()
		{
			// Never returns null; the first call on each thread, or the first after ClearCol,
			// creates a fresh collection.
			if (sThreadStaticSnapshot == null) { sThreadStaticSnapshot = new ApplicationTransactionSnapshotCol(); }

			return sThreadStaticSnapshot;
		}

		private void OverrideCol(ApplicationTransactionSnapshotCol pCol)
		{
			sThreadStaticSnapshot = pCol;
		}

		/// <summary>
		/// Returned as object so callers never see the private collection type;
		/// OverrideThreadStaticSnapshot accepts the same value back.
		/// </summary>
		internal object GetThreadStaticSnapshot()
		{
			return GetInstance().GetCol();
		}

		/// <summary>
		/// Only the user-state dictionary is adopted, not queues or identity; a value of any other
		/// type is ignored.
		/// </summary>
		internal void OverrideThreadStaticSnapshot(object pTxSnapshot)
		{
			ApplicationTransactionSnapshotCol aTargetTxCol = pTxSnapshot as ApplicationTransactionSnapshotCol;
			if (aTargetTxCol != null)
			{
				ApplicationTransactionSnapshotCol aCurrentTxCol = GetCol();
				if (aCurrentTxCol != null)
				{
					aCurrentTxCol.mUserStateDict = aTargetTxCol.mUserStateDict;
				}
			}
		}

		/// <summary>
		/// The next GetCol then creates a fresh collection, which is what detaches the ending
		/// transaction from the thread.
		/// </summary>
		private void ClearCol()
		{ sThreadStaticSnapshot = null; }

 

		protected int EndTransaction(bool pIsCompleted)
		{

			ApplicationTransactionSnapshotCol lCol = GetCol();
			// Cleared before any action runs, so work enqueued by post-commit delegates or
			// finalizers goes to a new collection instead of the one being ended.
			ClearCol();
			// If we're completing a transaction but there are still outstanding pre-commit
			// actions, there is a problem!
			if ((lCol != null) && pIsCompleted && (lCol.mPreCommitPendingQueue.Count > 0))
			{ throw new ApplicationTransactionPreCommitActionsException(
						string.Format("Attempting to end transaction with {0} outstanding pre-commit actions", 
														lCol.mPreCommitPendingQueue.Count), new List<Exception>()); }

			// An abandoned transaction discards its queued post-commit actions and returns 0.
			if (pIsCompleted) { return CommitPostCommitPendingActions(lCol); }
			return 0;
		}

		internal void EnterScope(ApplicationTransactionScope pScope)
		{
			EnterScope(pScope, null);
		}

		/// <summary>
		/// At depth 0 the scope either starts a new identity or adopts a supplied transaction's
		/// collection. GetCol is fetched again after the override because the thread slot has been
		/// replaced.
		/// </summary>
		internal void EnterScope(ApplicationTransactionScope pScope, IndependentApplicationTransaction pTx)
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();
			if (lCol.mScopeDepth == 0)
			{ 
				if (pTx == null) { lCol.mTxState = new TransactionStateImpl(Guid.NewGuid()); }
				else 
				{ 
					// Propagate the supplied transaction context as thread local data.
					pTx.OverrideThreadStatic();
					lCol = GetCol();
				}
				lCol.mOuterTxScope = pScope;
			}
			if (Current != null)
			{
				// Example: scope A is entered with Current null (depth 1, physical 0), then scope
				// B with Current set; physical becomes 1 and then 2. Two PrepareCommitInternal
				// calls are then needed before pre-commit actions drain.
				if ((lCol.mPhysicalTxScopeDepth == 0) && (lCol.mScopeDepth > 0))
					lCol.mPhysicalTxScopeDepth = 1;
				lCol.mPhysicalTxScopeDepth++;
			}
			lCol.mScopeDepth++;
		}

		/// <summary>
		/// lCol is captured before EndTransaction clears the slot, so the finalizers below run from
		/// the ended collection. The count EndTransaction returns is discarded here.
		/// </summary>
		internal void ExitScope(bool pIsCompleted)
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();
			lCol.mScopeDepth--;
			if (lCol.mScopeDepth <= 0)
			{
				// Clamped so that extra exits cannot drive the depth negative.
				lCol.mScopeDepth = 0;
				try
				{ EndTransaction(pIsCompleted); }
				finally
				{
					// Runs in the finally block, so finalizers run in registration order even when
					// EndTransaction throws. Each finalizer's exception is logged and swallowed,
					// so the rest still run.
					if (lCol.mFinalizerCol != null)
					{
						foreach (FinalizerDel aDel in lCol.mFinalizerCol)
						{
							if (aDel != null)
							{
								try { aDel(); }
								catch (Exception e) { cLog.Error("ExitScope() exception, executing FinalizerDel delegate", e); }
							}
						}
						lCol.mFinalizerCol = null;
					}
					lCol.mFinalizerDict = null;
				}
			}
		}

		/// <summary>
		/// Pre-commit actions drain only when the physical depth reaches zero, that is, at the
		/// outermost physical scope. Outside a transaction, nothing happens and 0 is returned.
		/// </summary>
		internal int PrepareCommitInternal()
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();
			if (Current != null)
			{
				if (lCol.mPhysicalTxScopeDepth > 0) { lCol.mPhysicalTxScopeDepth--; }

				if (lCol.mPhysicalTxScopeDepth < 1)
				{ return CommitPreCommitPendingActions(lCol); }
			}
			return 0;
		}

		/// <summary>
		/// Drains the pre-commit queue right away, with no check of depth or of Current.
		/// </summary>
		internal int CommitPendingActions()
		{
			ApplicationTransactionSnapshotCol lCol = GetCol();

			return CommitPreCommitPendingActions(lCol);
		}
	} // EndClass ApplicationTransaction.
} // EndNamespace Common.Transactions.
