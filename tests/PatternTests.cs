/*
 * Tests reflection and pattern helpers from Common: AttributeHelper lookups, AssemblyReflector's
 * search for concrete descendants, the TypeVisitor and VisitorBase dispatchers, the singleton
 * types with LazyInitializer, and the paging types Pager, PagingEnumerable and PagingEnumerator.
 * The top-level types here serve only as fixtures: a repeatable, inheritable TagAttribute, a small
 * hierarchy to reflect over, visitor subclasses that either follow or break the TypeVisitor rules,
 * and singletons. PagerTests gives every pager the same Fetch over five items. Fetch records each
 * token it is asked for, so the tests can check how many fetches happen and when.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Attributes;
using Common.Patterns.Paging;
using Common.Patterns.Singleton;
using Common.Patterns.Visitor;
using Common.Reflection;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// AllowMultiple lets Twice carry two tags, and Inherited lets an inheriting lookup find
    /// ReflectedBase's tag from ReflectedDerived.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = true)]
    public class TagAttribute : Attribute
    {
        public TagAttribute(string pName) { Name = pName; }
        public string Name { get; private set; }
    }

    [Tag("base")]
    public abstract class ReflectedBase { [Tag("one")] [Tag("two")] public int Twice { get; set; } }
    public class ReflectedDerived : ReflectedBase { public int Plain { get; set; } }
    public abstract class ReflectedGeneric<T> { }
    public class ReflectedClosed : ReflectedGeneric<int> { }
    public interface IReflected<T> { }
    // Implements the generic interface twice, which a scan by interface name finds ambiguous.
    public class ReflectedImplementation : IReflected<string>, IReflected<int> { }

    public class AttributeHelperTests
    {
        [Fact]
        public void ReadsTypedAttributesOfTypesAndProperties()
        {
            // With inherit true, the base class's tag is found from the derived type. Without it,
            // nothing is found, because the tag is declared only on the base.
            Assert.Equal("base", AttributeHelper<TagAttribute>.GetCustomAttributes<ReflectedDerived>(true).Single().Name);
            Assert.Empty(AttributeHelper<TagAttribute>.GetCustomAttributes(typeof(ReflectedDerived), false));
            // Twice is found through the derived type with both tags. An unknown property name
            // throws ArgumentException.
            Assert.Equal(2, AttributeHelper<TagAttribute>.GetPropertyCustomAttributes<ReflectedDerived>("Twice", true).Length);
            Assert.Throws<ArgumentException>(() => AttributeHelper<TagAttribute>.GetPropertyCustomAttributes<ReflectedDerived>("Missing", true));
        }

        [Fact]
        public void SingleAttributeLookupsRejectAbsenceOrRepetition()
        {
            var lTwice = typeof(ReflectedBase).GetProperty("Twice");
            var lPlain = typeof(ReflectedDerived).GetProperty("Plain");
            // IsDeclared on ReflectedDerived is false, so it does not count the inherited tag. The
            // predicate overload is true only when some tag on Twice matches.
            Assert.False(AttributeHelper<TagAttribute>.IsDeclared(typeof(ReflectedDerived)));
            Assert.True(AttributeHelper<TagAttribute>.IsDeclared(lTwice, x => x.Name == "two"));
            Assert.False(AttributeHelper<TagAttribute>.IsDeclared(lTwice, x => x.Name == "three"));
            // GetAttribute returns the single tag and throws InvalidOperationException on Twice's
            // two. TryGetAttribute returns false when there is none, yet still throws when there
            // are two.
            Assert.Equal("base", AttributeHelper<TagAttribute>.GetAttribute(typeof(ReflectedBase)).Name);
            Assert.Throws<InvalidOperationException>(() => AttributeHelper<TagAttribute>.GetAttribute(lTwice));
            TagAttribute lTag;
            Assert.False(AttributeHelper<TagAttribute>.TryGetAttribute(lPlain, out lTag));
            Assert.Throws<InvalidOperationException>(() => AttributeHelper<TagAttribute>.TryGetAttribute(lTwice, out lTag));
        }
    }

    public class AssemblyReflectorTests
    {
        /// <summary>
        /// The reflector scans this test assembly, so the fixture types declared above are what it
        /// finds.
        /// </summary>
        private readonly AssemblyReflector mReflector = new AssemblyReflector(typeof(AssemblyReflectorTests).Assembly);

        [Theory]
        [InlineData(typeof(ReflectedBase), typeof(ReflectedDerived))]
        [InlineData(typeof(ReflectedGeneric<>), typeof(ReflectedClosed))]
        [InlineData(typeof(IReflected<>), typeof(ReflectedImplementation))]
        public void FindsConcreteDescendants(Type pAncestor, Type pExpected)
        {
            // The ancestor may be an abstract class, an open generic class or an open generic
            // interface, and only the concrete type is returned. The predicate keeps the types for
            // which it is true, so excluding the one match leaves nothing.
            Assert.Equal(new[] { pExpected }, mReflector.GetConcreteDerivedTypes(pAncestor));
            Assert.Empty(mReflector.GetConcreteDerivedTypes(pAncestor, x => x != pExpected));
        }
    }

    /// <summary>
    /// Each marked method handles the exact types named in its attributes. One method may claim
    /// several types, a null argument claims a null type, and both private and protected methods
    /// are found.
    /// </summary>
    public class NamingVisitor : TypeVisitor<NamingVisitor>
    {
        public readonly List<string> Seen = new List<string>();
        public void Run(Type pType) { Visit(pType); }
        [TypeVisitorMethod(typeof(int))]
        [TypeVisitorMethod(typeof(long))]
        private void VisitNumber(Type pType) { Seen.Add("number " + pType.Name); }
        [TypeVisitorMethod(typeof(Stream))]
        protected void VisitStream(Type pType) { Seen.Add("stream"); }
        [TypeVisitorMethod(null)]
        private void VisitNull(Type pType) { Seen.Add("null"); }
    }

    /// <summary>
    /// Names another class as its type argument, which the constructor rejects with
    /// ArgumentException.
    /// </summary>
    public class ImpostorVisitor : TypeVisitor<NamingVisitor> { }

    /// <summary>
    /// A handler returning int breaks the required signature, and DoubleClaimVisitor claims int
    /// twice. Both errors surface on first use as a TypeInitializationException wrapping
    /// ArgumentException.
    /// </summary>
    public class BadSignatureVisitor : TypeVisitor<BadSignatureVisitor>
    {
        public void Run(Type pType) { Visit(pType); }
        [TypeVisitorMethod(typeof(int))]
        private int VisitNumber(Type pType) { return 0; }
    }

    public class DoubleClaimVisitor : TypeVisitor<DoubleClaimVisitor>
    {
        public void Run(Type pType) { Visit(pType); }
        [TypeVisitorMethod(typeof(int))]
        private void First(Type pType) { }
        [TypeVisitorMethod(typeof(int))]
        private void Second(Type pType) { }
    }

    /// <summary>
    /// Handles int directly. Every other value, or a value visited through another type argument,
    /// falls to VisitDefault.
    /// </summary>
    public class CountingVisitor : VisitorBase, IVisitor<int>
    {
        public readonly List<string> Seen = new List<string>();
        public void Visit(int pObj) { Seen.Add("int " + pObj); }
        protected override void VisitDefault<TVisitable>(TVisitable pObj) { Seen.Add("default " + pObj); }
        public void RunBase<TVisitable>(TVisitable pObj) { VisitBase(pObj); }
    }

    public class BaseVisitable : IBaseVisitable<BaseVisitable>
    {
        public void BaseAccept(IVisitor pVisitor) { pVisitor.Visit("base"); }
    }

    public class VisitorTests
    {
        [Fact]
        public void TypeVisitorCallsTheMethodMarkedForTheExactType()
        {
            NamingVisitor lVisitor = new NamingVisitor();
            lVisitor.Run(typeof(long));
            lVisitor.Run(typeof(Stream));
            lVisitor.Run(null);
            Assert.Equal(new[] { "number Int64", "stream", "null" }, lVisitor.Seen);
            // MemoryStream derives from Stream but has no handler of its own, so dispatch by exact
            // type throws ArgumentException.
            Assert.Throws<ArgumentException>(() => lVisitor.Run(typeof(MemoryStream)));
        }

        [Fact]
        public void TypeVisitorRejectsBadDeclarations()
        {
            Assert.Throws<ArgumentException>(() => new ImpostorVisitor());
            Assert.IsType<ArgumentException>(Assert.Throws<TypeInitializationException>(() => new BadSignatureVisitor().Run(typeof(int))).InnerException);
            Assert.IsType<ArgumentException>(Assert.Throws<TypeInitializationException>(() => new DoubleClaimVisitor().Run(typeof(int))).InnerException);
        }

        [Fact]
        public void VisitorBaseDispatchesByTypeArgument()
        {
            CountingVisitor lVisitor = new CountingVisitor();
            IVisitor lAsVisitor = lVisitor;
            // Trace: Visit(1) reaches the int handler. Visit<object>(2) picks by type argument, so
            // it goes to the default. "text" has no IVisitor<string>, so it goes to the default.
            // BaseVisitable's BaseAccept visits "base", which goes to the default. A plain string
            // passed to RunBase adds nothing.
            lAsVisitor.Visit(1);
            lAsVisitor.Visit<object>(2);
            lAsVisitor.Visit("text");
            lVisitor.RunBase(new BaseVisitable());
            lVisitor.RunBase("not base visitable");
            Assert.Equal(new[] { "int 1", "default 2", "default text", "default base" }, lVisitor.Seen);
        }
    }

    public class EagerSingleton : Singleton<EagerSingleton> { }

    public class HiddenSingleton : SingletonNonPublicCtor<HiddenSingleton> { private HiddenSingleton() { } }

    public class LazyFactory : SingletonFactory<LazyProduct>
    {
        /// <summary>
        /// The static count is shared by every test in the process. LazySingletonBuildsOnFirstRead
        /// expects it to start at 0, so no other test may read LazyProduct.Instance.
        /// </summary>
        public static int sCalls;
        public override LazyProduct CreateInstance() { sCalls++; return new LazyProduct(); }
    }

    public class LazyProduct : LazySingleton<LazyProduct, LazyFactory> { }

    public class SingletonTests
    {
        [Fact]
        public void SingletonsHandOutOneInstance()
        {
            Assert.Same(EagerSingleton.Instance, EagerSingleton.Instance);
            Assert.NotNull(EagerSingleton.Instance);
            Assert.Same(HiddenSingleton.Instance, HiddenSingleton.Instance);
            Assert.NotNull(HiddenSingleton.Instance);
        }

        [Fact]
        public void LazySingletonBuildsOnFirstRead()
        {
            Assert.Equal(0, LazyFactory.sCalls);
            LazyProduct lProduct = LazyProduct.Instance;
            Assert.NotNull(lProduct);
            Assert.Same(lProduct, LazyProduct.Instance);
            Assert.Equal(1, LazyFactory.sCalls);
        }

        [Fact]
        public void LazyInitializerRetriesUntilNotNull()
        {
            int lCalls = 0;
            // The first call returns null, which is not kept. The second returns "value", which is
            // kept, so the third read makes no call and lCalls stays at 2.
            LazyInitializer<string> lInitializer = new LazyInitializer<string>(() => ++lCalls == 1 ? null : "value");
            Assert.Null(lInitializer.Instance);
            Assert.Equal("value", lInitializer.Instance);
            Assert.Equal("value", lInitializer.Instance);
            Assert.Equal(2, lCalls);
        }
    }

    public class PagerTests
    {
        /// <summary>
        /// xunit builds a new test class instance for each test, so this list starts empty every
        /// time.
        /// </summary>
        private readonly List<int> mTokens = new List<int>();

        /// <summary>Five items 0..4, paged by offset; page 2 is empty but says more.</summary>
        private PageResult<int, int> Fetch(int pOffset, int pCount)
        {
            mTokens.Add(pOffset);
            // Trace: offset 0 gives [0,1] with next 2; offset 2 gives an empty page with next 3
            // and more to come; offset 3 gives [3,4] with next 5, which ends the data.
            int[] lItems = pOffset == 2 ? new int[0] : Enumerable.Range(pOffset, Math.Min(pCount, 5 - pOffset)).ToArray();
            int lNext = pOffset == 2 ? 3 : pOffset + lItems.Length;
            return new PageResult<int, int>(lItems, lNext < 5, lNext);
        }

        [Fact]
        public void PagerYieldsEachPageAndRestartsPerEnumeration()
        {
            // A page size of 2, a starting token of 0, and a count function giving the items left
            // from a token, which is 5 from token 0.
            Pager<int, int> lPager = new Pager<int, int>(2, 0, Fetch, pToken => 5 - pToken);
            Assert.Equal(new[] { "0,1", "", "3,4" }, lPager.Select(x => string.Join(",", x)));
            Assert.Equal(3, Enumerable.Count(lPager));
            // Each enumeration restarts at token 0, so the three fetches appear twice.
            Assert.Equal(new[] { 0, 2, 3, 0, 2, 3 }, mTokens);
            Assert.Equal(5, lPager.Count);
            // Without a count function, Count throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new Pager<int, int>(2, 0, Fetch, null).Count);
        }

        [Fact]
        public void PagingEnumerableFetchesOnlyWhatIsRead()
        {
            PagingEnumerable<int, int> lItems = new PagingEnumerable<int, int>(2, 0, Fetch, null);
            // Take(2) is satisfied by the first page, so only token 0 is fetched. Full enumeration
            // then passes over the empty page.
            Assert.Equal(new[] { 0, 1 }, lItems.Take(2));
            Assert.Equal(new[] { 0 }, mTokens);
            Assert.Equal(new[] { 0, 1, 3, 4 }, lItems);
        }

        [Fact]
        public void PagingEnumeratorSkipsEmptyPagesAndResets()
        {
            PagingEnumerator<int, int> lEnumerator = new PagingEnumerator<int, int>(Fetch, 2);
            // Current before the first MoveNext throws.
            Assert.Throws<InvalidOperationException>(() => lEnumerator.Current);
            List<int> lRead = new List<int>();
            while (lEnumerator.MoveNext()) { lRead.Add(lEnumerator.Current); }
            // Reset restarts from the first page, so the next item is 0 again.
            lEnumerator.Reset();
            Assert.True(lEnumerator.MoveNext());
            lRead.Add(lEnumerator.Current);
            Assert.Equal(new[] { 0, 1, 3, 4, 0 }, lRead);
            lEnumerator.Dispose();
            // After Dispose, MoveNext throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => lEnumerator.MoveNext());
        }

        [Fact]
        public void PagingEnumeratorRejectsANullLaterPage()
        {
            // The first page is empty but reports more, with token 1. The second fetch returns
            // null, which must throw rather than end enumeration.
            PagingEnumerator<int, int> lEnumerator = new PagingEnumerator<int, int>((pToken, pCount) => pToken == 0 ? new PageResult<int, int>(new int[0], true, 1) : null, 2);
            Assert.Throws<InvalidOperationException>(() => lEnumerator.MoveNext());
        }
    }
}
