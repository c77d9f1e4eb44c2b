/*
 * Tests SafeEventDispatcher, which calls each handler of a multicast delegate in turn with the
 * arguments passed to Fire. Notify0 to Notify5 cover every argument count from zero to five, and
 * the assertions check that handlers run in subscription order and receive the arguments in
 * position. Two failure modes are checked. By default, a throwing handler is swallowed and the
 * rest still run. Passing false gathers every exception into one MulticastEventDispatchException,
 * thrown after all handlers have run.
 */
using System;
using System.Collections.Generic;
using Common.Exceptions;
using Common.Utility;
using Xunit;

namespace Common.Tests
{
    public delegate void Notify0();
    public delegate void Notify1(int a);
    public delegate void Notify2(int a, string b);
    public delegate void Notify3(int a, string b, long c);
    public delegate void Notify4(int a, string b, long c, bool d);
    public delegate void Notify5(int a, string b, long c, bool d, char e);

    public class SafeEventDispatcherTests
    {
        [Fact]
        public void Fire_CallsEveryHandlerWithAllFiveArguments()
        {
            var calls = new List<string>();
            Notify5 handlers = (a, b, c, d, e) => calls.Add("1:" + a + b + c + d + e);
            handlers += (a, b, c, d, e) => calls.Add("2:" + a + b + c + d + e);

            new SafeEventDispatcher<Notify5>(handlers).Fire(1, "b", 3L, true, 'e');

            // Each argument is concatenated in order; the bool prints as "True", followed by the
            // char 'e'.
            Assert.Equal(new[] { "1:1b3Truee", "2:1b3Truee" }, calls);
        }

        [Fact]
        public void Fire_PassesArgumentsInOrderForFewerArguments()
        {
            var calls = new List<string>();
            new SafeEventDispatcher<Notify0>(() => calls.Add("0")).Fire();
            new SafeEventDispatcher<Notify1>(a => calls.Add("1:" + a)).Fire(1);
            new SafeEventDispatcher<Notify2>((a, b) => calls.Add("2:" + a + b)).Fire(1, "b");
            new SafeEventDispatcher<Notify3>((a, b, c) => calls.Add("3:" + a + b + c)).Fire(1, "b", 3L);
            new SafeEventDispatcher<Notify4>((a, b, c, d) => calls.Add("4:" + a + b + c + d)).Fire(1, "b", 3L, true);

            Assert.Equal(new[] { "0", "1:1", "2:1b", "3:1b3", "4:1b3True" }, calls);
        }

        [Fact]
        public void Fire_LogsAndSwallowsFailures_ByDefault()
        {
            var calls = new List<int>();
            Notify1 handlers = a => { throw new InvalidOperationException(); };
            handlers += a => calls.Add(a);

            // The first handler throws, yet the second still receives 7.
            new SafeEventDispatcher<Notify1>(handlers).Fire(7);

            Assert.Equal(new[] { 7 }, calls);
        }

        [Fact]
        public void Fire_CollectsEveryFailure_WhenNotSwallowing()
        {
            var calls = new List<string>();
            var first = new InvalidOperationException("first");
            var second = new ArgumentException("second");
            Notify2 handlers = (a, b) => { throw first; };
            handlers += (a, b) => calls.Add(b);
            handlers += (a, b) => { throw second; };

            // A second argument of false turns swallowing off.
            var ex = Assert.Throws<MulticastEventDispatchException>(() =>
                new SafeEventDispatcher<Notify2>(handlers, false).Fire(1, "ran"));

            // The collected exceptions are the same instances, in handler order, and the handler
            // between them still ran.
            Assert.Equal(new Exception[] { first, second }, ex.Exceptions);
            Assert.Equal(new[] { "ran" }, calls);
        }

        [Fact]
        public void Fire_WithNoHandlers_DoesNothing()
        {
            // A null delegate means no handlers, so Fire returns without throwing even when
            // swallowing is off.
            new SafeEventDispatcher<Notify3>(null, false).Fire(1, "b", 3L);
        }
    }
}
