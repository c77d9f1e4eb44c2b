/*
 * xUnit tests for WeakEvent, an event that holds its handlers weakly and supports += / -=,
 * Add/Remove, Fire and GetInvocationList. The tests check that a live instance handler is called
 * until it is removed, and that a static handler survives a collection. They also check that a
 * handler whose target was collected is dropped from the list instead of being called.
 */
using System;
using System.Runtime.CompilerServices;
using Common.Utility;
using Xunit;

namespace Common.Tests
{
    public class WeakEventTests
    {
        public class CountArgs : EventArgs
        {
        }

        public class Subscriber
        {
            public int mCalls;
            public void OnEvent(object pSender, EventArgs pArgs) { mCalls++; }
            public void OnCount(object pSender, CountArgs pArgs) { mCalls++; }
        }

        private static int sStaticCalls;
        private static void OnStatic(object pSender, EventArgs pArgs) { sStaticCalls++; }

        [Fact]
        public void DeliversToLiveSubscriberUntilRemoved()
        {
            // The first Fire runs with no subscribers and must do nothing.
            WeakEvent<EventHandler<CountArgs>> evt = new WeakEvent<EventHandler<CountArgs>>(s => s.Handler);
            evt.Fire(this, new CountArgs());

            Subscriber subscriber = new Subscriber();
            evt += subscriber.OnCount;
            evt.Fire(this, new CountArgs());
            Assert.Equal(1, subscriber.mCalls);

            evt -= subscriber.OnCount;
            evt.Fire(this, new CountArgs());
            Assert.Equal(1, subscriber.mCalls);
            Assert.Empty(evt.GetInvocationList());
        }

        [Fact]
        public void StaticHandlerIsKeptAndRemovable()
        {
            WeakEvent<EventHandler> evt = new WeakEvent<EventHandler>(s => s.Handler);
            evt.Add(OnStatic);
            // A static handler has no target object, so a collection must not drop it.
            GC.Collect();
            evt.Fire(this, EventArgs.Empty);
            Assert.Equal(1, sStaticCalls);

            evt.Remove(OnStatic);
            evt.Fire(this, EventArgs.Empty);
            Assert.Equal(1, sStaticCalls);
        }

        /// <summary>
        /// NoInlining keeps the subscriber local inside this frame, so the test's own frame holds
        /// no reference to it when the collection runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Common.Utility.WeakReference<Subscriber> Subscribe(WeakEvent<EventHandler> pEvent)
        {
            Subscriber subscriber = new Subscriber();
            pEvent.Add(subscriber.OnEvent);
            return new Common.Utility.WeakReference<Subscriber>(subscriber);
        }

        [Fact]
        public void CollectedSubscriberIsDroppedWithoutCall()
        {
            WeakEvent<EventHandler> evt = new WeakEvent<EventHandler>(s => s.Handler);
            Common.Utility.WeakReference<Subscriber> subscriberRef = Subscribe(evt);

            // Collect, wait for finalizers, then collect again, so the subscriber is reclaimed
            // before its weak reference is checked.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.Null(subscriberRef.Target);

            // Calling the handler without its target would throw here.
            evt.Fire(this, EventArgs.Empty);
            // Firing removes the dead entry as well as skipping it.
            Assert.Empty(evt.GetInvocationList());
        }
    }
}
