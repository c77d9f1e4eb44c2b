namespace Common.Threading
{
	using System;
	using System.Collections;
	using System.Threading;

	using Common.Logging;
	using Common.Security;
	using Common.Utility;

	public class WinMessageId
	{
		public const int WM_QUIT = 0x0012;
  
		/// <summary>Constructor</summary>
		public WinMessageId()
		{
		}
	}

	public class Util
	{

		/// <summary>Constructor</summary>
		public Util()
		{
		}

		[System.Runtime.InteropServices.DllImport("kernel32")]
		public static extern void GetSystemInfo(ref SYSTEM_INFO pSI);
		[System.Runtime.InteropServices.DllImport("user32")]
		public static extern bool PostThreadMessage(int pThreadId, int pMsgId, int pwParam, int plParam);
		[System.Runtime.InteropServices.DllImport("kernel32")]
		public static extern bool TerminateThread(IntPtr pThreadHandle, int pExitCode);
		[System.Runtime.InteropServices.DllImport("kernel32")]
		public static extern IntPtr GetCurrentThread();
		[System.Runtime.InteropServices.DllImport("kernel32")]
		public static extern int GetCurrentThreadId();
	}

	/// <summary>Manages a custom in-process thread pool</summary>
	public class ThreadPoolMgr : IThreadPool
	{
		/// <summary>Specifies the behaviour on how the ThreadPool is initially
		/// filled with ThreadPoolThreads.</summary>
		public enum ThreadPoolBehaviour
		{
            /// <summary>The ThreadPool's initial min size is the size the pool will remain,
			/// regardless of how big the queue grows</summary>
            ManualPoolGrowth,
			/// <summary>The pool will grow by one ThreadPoolThread if a given userworkitem
			/// takes longer than the specified timeout.</summary>
			AutoPoolGrowth
		}

		/// <summary>
		/// Logger shared by every pool in the process.
		/// </summary>
		static private readonly ILog cLog = LogFactory.GetLogger(typeof(ThreadPoolMgr));

		// Support info for this process
		static private readonly SystemInfoGetter sInfo = new SystemInfoGetter();

		private class SystemInfoGetter
		{
			public SYSTEM_INFO mInfo;

			/// <summary>Constructor</summary>
			public SystemInfoGetter()
			{		
				Util.GetSystemInfo(ref mInfo);
			}
		}

		/// <summary>
		/// Used only when Initialize gets zero for the maximum; for example, 4 processors times 25
		/// gives 100 threads.
		/// </summary>
		private const int cMaxThreadsPerProcessor = 25;
		private const int cMaximumWarningBacklogTotal = 50000;
		private const int cMaximumErrorBacklogTotal = 1000000;
		/// <summary>
		/// Backlog log messages are throttled to at most one per 10000 ms of TickCount.
		/// </summary>
		private const int cMaximumBacklogWarningLogInterval = 10000;

		private int mLastBacklogWarningLogTickValue;
		private ArrayList mThreadCol;
		private Semaphore mNeedWorkThread;
		private Semaphore mAvailWorkThread;
		private ManualResetEvent mExitEvent;
		private Queue mTaskQueue;
		private int mActiveThreadCount;
		private string mThreadGroupName;
		private QueueUserWorkItemDel mQueueUserWorkItemDel;
		private int mAvailThreadWaitMS;

		private class ThreadPoolThread
		{
			static private readonly ILog cLog = LogFactory.GetLogger(typeof(ThreadPoolThread));
            private Thread mThread;
			private ThreadPoolMgr mMgr;

			public ThreadPoolThread(ThreadPoolMgr pMgr)
			{
				this.mMgr = pMgr;
                mThread = new Thread(ThreadMain);
				// Must run before the thread does any COM work, because the apartment state
				// cannot change after that.
				mThread.SetApartmentState(ApartmentState.MTA);

				if (pMgr.mThreadGroupName != null && pMgr.mThreadGroupName.Length > 0)
				{
					mThread.Name = pMgr.mThreadGroupName + " " + mThread.ManagedThreadId.ToString();
				}
			}

            public Thread ThisThread
			{
				get
				{
					return mThread;
				}
			}

            public ThreadPriority Priority
			{
				get
				{
					return mThread.Priority;
				}
				set
				{
					mThread.Priority = value;
				}
			}

			public void Start()
			{
				// Flow is suppressed while the thread starts so the new thread does not capture
				// the caller's execution context; the guard undoes the suppression even if Start
				// throws.
				if (!ExecutionContext.IsFlowSuppressed())
				{
					AsyncFlowControl lFlow = ExecutionContext.SuppressFlow();
					using (new OperationScopeGuard(delegate() { lFlow.Undo(); }))
					{
						mThread.Start();
					}
				}
				else
				{
					// some other place up the stack has already suppressed flow, so no protection is needed
					mThread.Start();
				}
			}

			public void Join()
			{
				if (mThread.IsAlive)
				{
					mThread.Join();
				}
			}

			public void Join(int pMilliseconds)
			{
				mThread.Join(pMilliseconds);
			}

			public void ThreadMain()
			{
				try
				{
					if (cLog.IsDebugEnabled)
					{
						cLog.Debug("ThreadMain() starting Thread Pool thread");
					}

					bool lFirstTry = true;
					bool lProcessingLoop;
					WaitCallbackData lUserWorkItem;
					ThreadPriority lSaveCurrentThreadPriority;

					// All tasks processed on ThreadPool threads will be running under the service account
					using (new ThreadPrincipalGuard(DefaultFullAuthorityPrincipalContext.GetInstance()))
					{
						lProcessingLoop = true;
						do
						{
							try
							{
								lProcessingLoop = true;
								lUserWorkItem = null;

								// Only the growth mode waits on mAvailWorkThread, so only then
								// does the thread signal that it is idle, and never before its
								// first wait.
								if (!lFirstTry 
									&& mMgr.mQueueUserWorkItemDel == new QueueUserWorkItemDel(mMgr.QueueUserWorkItemImplWithGrowth)
									)
								{
									if (cLog.IsDebugEnabled)
									{
										cLog.Debug("ThreadMain() signalling Available Thread");
									}
									this.mMgr.mAvailWorkThread.Release();
								}

								// One token is released per queued item and per shutdown wake-up,
								// so waking up with an empty queue means the pool is shutting down
								// or another thread already took the item.
								mMgr.mNeedWorkThread.WaitOne();
								lFirstTry = false;

								lock (mMgr.mTaskQueue)
								{
									if (mMgr.mTaskQueue.Count > 0)
									{
										lUserWorkItem = mMgr.mTaskQueue.Dequeue() as WaitCallbackData;
									}
								}

								if (lUserWorkItem != null)
								{
									lSaveCurrentThreadPriority = ThreadPriority.Normal;

									// We wrap if/f priority setting in a try/finally
									// to make sure the "out" priority setting doesn't
									// leak out of Execute.
									try
									{
										if (lUserWorkItem.mSetPriority)
										{
											lSaveCurrentThreadPriority = Thread.CurrentThread.Priority;
											Thread.CurrentThread.Priority = lUserWorkItem.mPriority;
										}

										if (cLog.IsDebugEnabled)
										{
											cLog.Debug("Dequeued a task");
										}

										lUserWorkItem.mCallback(lUserWorkItem.mState);
									}
									finally
									{
										if (lUserWorkItem.mSetPriority)
										{
											Thread.CurrentThread.Priority = lSaveCurrentThreadPriority;
										}
									}
								}
								else
								{
									// since there was no item to process, check to see if we should exit
									if (mMgr.mExitEvent.WaitOne(0, false))
									{
										lProcessingLoop = false;
									}
								}
							}
							catch (Exception x)
							{
								cLog.Error("Exception processing a task", x);
								if (mMgr.IsShutDown())
								{
									lProcessingLoop = false;
								}
							}
						} while (lProcessingLoop);
					}
				}
				catch (Exception x)
				{
					cLog.Error("ThreadMain() exception", x);
				}
			}
		}

		private class WaitCallbackData
		{
			public WaitCallback mCallback;
			public object mState;
			public ThreadPriority mPriority;
			public bool mSetPriority;

			public WaitCallbackData(WaitCallback pCallback, object pState, ThreadPriority pPriority, bool pSetPriority)
			{
				mCallback = pCallback;
				mState = pState;
				mPriority = pPriority;
				mSetPriority = pSetPriority;
			}
		}

		private delegate bool QueueUserWorkItemDel(WaitCallback pCallback, object pState, ThreadPriority pPriority, bool pSetPriority);

		/// <summary>Constructor</summary>
		public ThreadPoolMgr() : this (null)
		{
		}

		/// <summary>Constructor</summary>
		/// <param name="pGroupName">The name of this thread pool</param>
		/// <remarks>
		/// <para>The ThreadPoolMgr creates and manages a Thread pool, simillar to the :::ASPNET::: ThreadPool concept. The Threadpool will
		/// not immediately create threads upon initialization, instead relying on task queue work synchronized with semaphore
		/// requests to dequeue tasks.</para>
		/// </remarks>
		/// <example>
		/// Here's sample code showing how you would utilize the ThreadPoolMgr:
		/// <code>
		/// class ThreadPoolTest
		/// {
		///		/// <holder_imports start="1" />
		///		using System;
		///		using System.Threading;
		///		using System.Configuration;
		///		/// <holder_imports end="2" />
		/// 
		///		const int cMaxThreads = 50;
		///		const int cMinThreads = 10;
		///		const int cMaxTasks = 30000;
		/// 
		///		static void Main()
		///		{
		///			/// <holder_startup start="3" />
		///			ThreadPoolMgr lThreadMgr = new ThreadPoolMgr();
		///
		///			lThreadMgr.Initialize(cMinThreads, cMaxThreads, ThreadPriority.Normal, ThreadPoolMgr.ThreadPoolBehaviour.AutoPoolGrowth);
		///			/// <holder_startup end="4" />
		///
		///			/// <holder_work start="5" />
		///			for (int wCnt = 0; wCnt < cMaxTasks; wCnt++)
		///			{
		///				lThreadMgr.QueueUserWorkItem(new WaitCallback(WorkerProc));
		///			}
		///
		///			lThreadMgr.Shutdown();
		///			/// <holder_work end="6" />
		///		}
		/// }
		/// </code>
		/// </example>
		public ThreadPoolMgr(string pThreadGroupName)
		{
			mThreadGroupName = pThreadGroupName;
			mThreadCol = new ArrayList();
			mTaskQueue = new Queue();
			// NT Semaphore objects can hold an essentially unlimited release count
			mNeedWorkThread = new Semaphore(0, Int32.MaxValue);
			mAvailWorkThread = new Semaphore(0, Int32.MaxValue);
			mExitEvent = new ManualResetEvent(false);
			mActiveThreadCount = 0;
			mQueueUserWorkItemDel = new QueueUserWorkItemDel(QueueUserWorkItemImpl);
			mAvailThreadWaitMS = 0;
		}

		/// <summary>Destructor</summary>
		~ThreadPoolMgr()
		{
			Shutdown(true);
		}

		public void Initialize(int pMaxThreads)
		{
			Initialize(0, pMaxThreads, ThreadPriority.Normal);
		}

		public void Initialize(int pMinThreads, int pMaxThreads)
		{
			Initialize(pMinThreads, pMaxThreads, ThreadPriority.Normal);
		}

		public void Initialize(int pMinThreads, int pMaxThreads, ThreadPriority pPriority)
		{
			Initialize(pMinThreads, pMaxThreads, pPriority, ThreadPoolBehaviour.AutoPoolGrowth);
		}

		public void Initialize(int pMinThreads, int pMaxThreads, ThreadPriority pPriority, ThreadPoolBehaviour pBehaviour)
		{
			Initialize(pMinThreads, pMaxThreads, pPriority, pBehaviour, 1);
		}

		/// <summary>
		/// Zero for the maximum selects a per-processor default. Growth mode is used only when the
		/// minimum is below the maximum. All thread objects are built up front and only the first
		/// pMinThreads are started; the rest are started later by GrowPool.
		/// </summary>
		public void Initialize(int pMinThreads, int pMaxThreads, ThreadPriority pPriority, ThreadPoolBehaviour pBehaviour, int pAvailThreadWaitMS)
		{
			// if the MaxThreads value is 0 use a default value, the number of processors x
			// a scalability hit ratio
			if (pMaxThreads == 0)
			{
				pMaxThreads = ((int) sInfo.mInfo.dwNumberOfProcessors) * cMaxThreadsPerProcessor;
			}

			// if we're using auto pool growth, then we need to specify
			// a different queue user work item delegate
			if (pBehaviour == ThreadPoolBehaviour.AutoPoolGrowth
				&& pMinThreads < pMaxThreads)
			{
				mQueueUserWorkItemDel = new QueueUserWorkItemDel(QueueUserWorkItemImplWithGrowth);
			}

			mAvailThreadWaitMS = pAvailThreadWaitMS;

			// create ThreadPoolThread objects up to the max count - the threads
			// are created because the Thread does not have a default constructor
			for (int i = 0; i < pMaxThreads; i++)
			{
				mThreadCol.Add(new ThreadPoolThread(this));
			}

			// set their priority and if they are in the initial Min range start them
			int lThreadCnt = 0;

			foreach (ThreadPoolThread lCurrThread in mThreadCol)
			{
				lCurrThread.Priority = pPriority;

				// only start the minimum requested threads
				if (lThreadCnt < pMinThreads)
				{
					lCurrThread.Start();

					Interlocked.Increment(ref mActiveThreadCount);
				}

				lThreadCnt++;
			}
		}

		/// <summary>Grows the pool by 1 ThreadPoolThread instantiation thread, if possible.  This call
		/// should only be made if the ThreadPool was initialized in ThreadPoolBehaviour.ManualPoolGrowth
		/// mode.</summary>
		/// <returns>the number of new threads started, if any</returns>
		public int GrowPool()
		{
			return GrowPool(1);
		}

		/// <summary>Grows the pool by the increment value, if possible.  This call
		/// should only be made if the ThreadPool was initialized in ThreadPoolBehaviour.ManualPoolGrowth
		/// mode.  If the grow call results in a number of ThreadPoolThreads that exceeds
		/// the Max thread count specified in the ThreadPool's Initialize() call, instantiation
		/// ceases.</summary>
		/// <param name="pGrowthIncrement">number of threads to attempt to grow pool by</param>
		/// <returns>the number of new threads started, if any</returns>
		public int GrowPool(int pGrowthIncrement)
		{
			int lThreadsStarted = 0;

			// Producers that grow the pool at once take turns, so each starts the next thread.
			lock (mThreadCol)
			{
				// active thread count starts at 0, mActiveThreadCount will be the index of 
				// the next instantiated thread
				if (mActiveThreadCount < GetMaxThreads())
				{
					// A pool that is shutting down never starts new threads.
					if (mExitEvent.WaitOne(0, false))
					{
						return 0;
					}

					while (pGrowthIncrement-- > 0)
					{
						((ThreadPoolThread) mThreadCol[mActiveThreadCount]).Start();

						Interlocked.Increment(ref mActiveThreadCount);

						lThreadsStarted++;

						// Stops at the end of the list even if pGrowthIncrement is not used up.
						if (mActiveThreadCount >= mThreadCol.Count)
						{
							break;
						}
					}
				}
			}

			return lThreadsStarted;
		}

		public int GetActiveThreads()
		{
			return mActiveThreadCount;
		}

		public int GetMaxThreads()
		{
			return mThreadCol.Count;
		}

		public bool IsShutDown()
		{
			if (mExitEvent.WaitOne(0, false))
			{
				return true;
			}

			return false;
		}

		/// <summary>Shuts down the thread pool, gracefully</summary>
		/// <remarks>
		/// <para>This overload of Shutdown() attempts to finish processing of any queued tasks.</para>
		/// </remarks>
		public void Shutdown()
		{
			Shutdown(false);
		}

		/// <summary>Shuts down the thread pool, gracefully</summary>
		/// <param name="pCancelQueuedTasks">Indicates the desired behaviour of Shutdown: true to cancel
		/// further tasks or false to attempt processing of queued tasks (default)</param>
		public void Shutdown(bool pCancelQueuedTasks)
		{
			// A second call returns at once, so running the finalizer after an explicit Shutdown
			// does nothing.
			if (this.IsShutDown())
			{
				return;
			}

			if (cLog.IsDebugEnabled)
			{
				cLog.Debug("Shutting down");
			}

			mExitEvent.Set();

			// swap out the QueueUserWorkItemDel with one that will no-op to prevent
			// further additions to the queue while it's being flushed or drained

			QueueUserWorkItemDel lCurrentQueueDel = mQueueUserWorkItemDel;

			// From now on, queue calls return false instead of enqueueing, because the exit event
			// is already set.
			Interlocked.Exchange(ref mQueueUserWorkItemDel, delegate(WaitCallback pCallback, object pState, ThreadPriority pPriority, bool pSetPriority)
			                                                	{
			                                                		if (IsShutDown())
			                                                		{
			                                                			return false;
			                                                		}

			                                                		lCurrentQueueDel(pCallback, pState, pPriority, pSetPriority);
			                                                		return true;
			                                                	});

			if (pCancelQueuedTasks)
			{
				lock (mTaskQueue)
				{
					mTaskQueue.Clear();
				}
			}

			// release a semaphore lease for each thread - the ManualResetEvent's IsShutDown()
			// will affect the ThreadMain processing loop, preventing
			// any further userworkitem processing.
			for (int i = 0; i < GetActiveThreads(); i++)
			{
				mNeedWorkThread.Release();
			}

			// wait for all threads to join
			foreach (ThreadPoolThread lCurrThread in mThreadCol)
			{
				lCurrThread.Join();
			}

			if (cLog.IsDebugEnabled)
			{
				cLog.Debug("Shutdown successful");
			}
		}

		/// <summary>Queues a task for processing asynchronously on the thread pool</summary>
		/// <param name="pCallback">Unit of work to run</param>
		/// <remarks>Inherits the priority of the thread that processes it</remarks>
		public bool QueueUserWorkItem(WaitCallback pCallback)
		{
			return QueueUserWorkItem(pCallback, null, ThreadPriority.Normal, false);
		}

		/// <summary>The pool itself: its threads run under the pool's own principal, never the
		/// caller's</summary>
		public IThreadPool Unsecured
		{
			get
			{
				return this;
			}
		}

		/// <summary>Queues a task for processing asynchronously on the thread pool</summary>
		/// <param name="pCallback">Unit of work to run</param>
		/// <param name="pPriority">Thread priority to set to when running the task</param>
		public bool QueueUserWorkItem(WaitCallback pCallback, ThreadPriority pPriority)
		{
			return QueueUserWorkItem(pCallback, null, pPriority, true);
		}

		/// <summary>Queues a task for processing asynchronously on the thread pool</summary>
		/// <param name="pCallback">Unit of work to run</param>
		/// <param name="pState">Data object to pass to callback</param>
		public bool QueueUserWorkItem(WaitCallback pCallback, object pState)
		{
			return QueueUserWorkItem(pCallback, pState, ThreadPriority.Normal, false);
		}

		/// <summary>Queues a task for processing asynchronously on the thread pool</summary>
		/// <param name="pCallback">Unit of work to run</param>
		/// <param name="pState">Data object to pass to callback</param>
		/// <param name="pPriority">Thread priority to set to when running the task</param>
		public bool QueueUserWorkItem(WaitCallback pCallback, object pState, ThreadPriority pPriority)
		{
			return QueueUserWorkItem(pCallback, pState, pPriority, true);
		}

		/// <summary>Queues a task for processing asynchronously on the thread pool</summary>
		/// <param name="pCallback">Unit of work to run</param>
		/// <param name="pState">Data object to pass to callback</param>
		/// <param name="pPriority">Thread priority to set to when running the task</param>
		/// <param name="pSetPriority">Indicates whether to set the Thread priority</param>
		protected bool QueueUserWorkItem(WaitCallback pCallback, object pState, ThreadPriority pPriority, bool pSetPriority)
		{
			return mQueueUserWorkItemDel(pCallback, pState, pPriority, pSetPriority);
		}

		private bool QueueUserWorkItemImpl(WaitCallback pCallback, object pState, ThreadPriority pPriority, bool pSetPriority)
		{
			if (cLog.IsDebugEnabled)
			{
				cLog.Debug("QueueUserWorkItemImpl() queueing a task");
			}
			int lBacklogTotal;

			lock (mTaskQueue)
			{
				mTaskQueue.Enqueue(new WaitCallbackData(pCallback, pState, pPriority, pSetPriority));
				lBacklogTotal = mTaskQueue.Count;
			}

			// release a semaphore token allowing the first thread that grabs it the chance to run the callback
			this.mNeedWorkThread.Release();

			BacklogTotalVerify(lBacklogTotal);

			return true;
		}

		private bool QueueUserWorkItemImplWithGrowth(WaitCallback pCallback, object pState, ThreadPriority pPriority, bool pSetPriority)
		{
			if (cLog.IsDebugEnabled)
			{
				cLog.Debug("QueueUserWorkItemImplWithGrowth() queueing a task");
			}
			int lBacklogTotal;

			lock (mTaskQueue)
			{
				mTaskQueue.Enqueue(new WaitCallbackData(pCallback, pState, pPriority, pSetPriority));
				lBacklogTotal = mTaskQueue.Count;
			}

			// release a semaphore token allowing the first thread that grabs it the chance to run the callback
			this.mNeedWorkThread.Release();

			// If a ThreadPoolThread can not proceed to plow through the queue,
			// it will block and wait for work to be available.  If the wait time
			// on the queue exceeds the alloted time, grow the pool by one and allow
			// a new thread to help work headed for the previous thread.
			if (!this.mAvailWorkThread.WaitOne(mAvailThreadWaitMS, false))
			{
				if (GrowPool() <= 0)
				{
					if (mQueueUserWorkItemDel != new QueueUserWorkItemDel(this.QueueUserWorkItemImpl))
					{
						System.Threading.Interlocked.Exchange(ref mQueueUserWorkItemDel, new QueueUserWorkItemDel(this.QueueUserWorkItemImpl));
					}
				}
			}

			BacklogTotalVerify(lBacklogTotal);

			return true;
		}

		/// <summary>
		/// Error level takes precedence over warning level. Both levels share one throttle
		/// timestamp. The tick subtraction stays correct even after TickCount wraps around.
		/// </summary>
		private void BacklogTotalVerify(int pBacklogTotal)
		{
			if (pBacklogTotal >= cMaximumErrorBacklogTotal)
			{
				int lNow = System.Environment.TickCount;

				if ((lNow - mLastBacklogWarningLogTickValue) > cMaximumBacklogWarningLogInterval)
				{
					Interlocked.Exchange(ref mLastBacklogWarningLogTickValue, lNow);
					// The null argument fills the format-provider slot of ErrorFormat and
					// WarnFormat.
					cLog.ErrorFormat("Custom Thread Pool {0} queued backlog total of {1} exceeds {2} tasks", null, mThreadGroupName, pBacklogTotal, cMaximumErrorBacklogTotal);
				}
			}
			else if (pBacklogTotal >= cMaximumWarningBacklogTotal)
			{
				int lNow = System.Environment.TickCount;

				if ((lNow - mLastBacklogWarningLogTickValue) > cMaximumBacklogWarningLogInterval)
				{
					Interlocked.Exchange(ref mLastBacklogWarningLogTickValue, lNow);
					cLog.WarnFormat("Custom Thread Pool {0} queued backlog total of {1} exceeds {2} tasks", null, mThreadGroupName, pBacklogTotal,
					                cMaximumWarningBacklogTotal);
				}
			}
		}
	}
}
