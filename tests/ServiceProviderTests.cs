/*
 * Exercises a registry of named service providers and a registry of handlers keyed by type. The
 * assembly attributes above the namespace supply both registries with their data. ConstructOnLoad
 * names types to build when an assembly is scanned: RegistryAwareProvider takes true, and
 * UnnamedLoadedType takes false. HandlerToTypeMapping pairs each handler class with the type it
 * serves. Most tests create a FreshRegistry, which scans this assembly as it is built, and then
 * check lookup rules, reuse of instances, registration from another thread and scanning of an
 * assembly loaded later. Tests in the one named xUnit collection run one at a time, because they
 * share registry state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Common.Attributes;
using Common.ServiceProvider;
using Xunit;

[assembly: ConstructOnLoad(typeof(Common.Tests.RegistryAwareProvider), true)]
[assembly: ConstructOnLoad(typeof(Common.Tests.UnnamedLoadedType), false)]
[assembly: HandlerToTypeMapping(typeof(Common.Tests.StreamHandler), typeof(Stream))]
[assembly: HandlerToTypeMapping(HandlerType = typeof(Common.Tests.TextHandler), MappedType = typeof(TextReader))]

namespace Common.Tests
{
    /// <summary>
    /// The only constructor takes the registry, so a test can tell which registry built the
    /// instance by comparing the Registry property.
    /// </summary>
    [ServiceProvider("Tests.RegistryAware")]
    public class RegistryAwareProvider
    {
        public RegistryAwareProvider(ServiceProviderRegistry pRegistry) { Registry = pRegistry; }
        public ServiceProviderRegistry Registry { get; private set; }
    }

    /// <summary>Built on load through its parameterless constructor; has no name, so is not registered.</summary>
    public class UnnamedLoadedType { }

    /// <summary>
    /// This type is named, but no ConstructOnLoad in this assembly lists it. Only the dynamic
    /// assembly built in AssemblyLoadedLaterIsScanned names it. That assembly stays loaded, so
    /// registries created later may hold this provider too.
    /// </summary>
    [ServiceProvider("Tests.Late")]
    public class LateProvider { }

    /// <summary>
    /// The constructor is private and no load attribute lists the type, so it is registered only
    /// once ConstructAndRegister builds it. The test expects that call to reach the private
    /// constructor.
    /// </summary>
    [ServiceProvider("Tests.ByHand")]
    public class ByHandProvider { private ByHandProvider() { } }

    /// <summary>
    /// These classes have no members. The handler test only checks that lookups return instances of
    /// them.
    /// </summary>
    public class StreamHandler { }
    public class TextHandler { }

    /// <summary>
    /// Each instance scans this assembly when it is constructed, so a test gets a registry of its
    /// own. Rescan runs the same attribute scan again on demand.
    /// </summary>
    public sealed class FreshRegistry : ServiceProviderRegistry
    {
        public void Rescan() { DynamicallyRegisterInstancesFromAttributes(GetType().Assembly); }
    }

    /// <summary>
    /// The test expects Handlers.GetInstance to return the object it has just constructed.
    /// </summary>
    public sealed class Handlers : TypeHandlerRegistry<Handlers> { }

    [Collection("ServiceProviderRegistry")]
    public class ServiceProviderTests
    {
        [Fact]
        public void GetInstanceHoldsProvidersBuiltFromAssemblyAttributes()
        {
            // The provider held by the shared instance must have been built with that same
            // registry.
            ServiceProviderRegistry lRegistry = ServiceProviderRegistry.GetInstance();
            RegistryAwareProvider lProvider = lRegistry.QueryProvider<RegistryAwareProvider>("Tests.RegistryAware");
            Assert.Same(lRegistry, lProvider.Registry);
        }

        [Fact]
        public void RegisterAndQueryFollowTheKeyRules()
        {
            FreshRegistry lRegistry = new FreshRegistry();
            lRegistry.RegisterProvider("text", "a string");
            Assert.Equal("a string", lRegistry.QueryProvider<string>("text"));
            // A key that exists but holds a value of another type gives null rather than an
            // exception. A missing key gives null from TryQueryProvider, but the indexer throws
            // KeyNotFoundException for it.
            Assert.Null(lRegistry.QueryProvider<Stream>("text"));
            Assert.Null(lRegistry.TryQueryProvider<string>("missing"));
            Assert.Throws<KeyNotFoundException>(() => lRegistry["missing"]);
            // A duplicate key is refused and the first value is kept. A null key is refused with
            // the same exception type, not with ArgumentNullException.
            Assert.Throws<ServiceProviderRegistryException>(() => lRegistry.RegisterProvider("text", "another"));
            Assert.Equal("a string", lRegistry["text"]);
            Assert.Throws<ServiceProviderRegistryException>(() => lRegistry.RegisterProvider<string>(null, "x"));

            // Every key is listed, including keys whose value is not a string. Those keys come
            // back with null, as the check on Tests.RegistryAware shows.
            var lAll = lRegistry.GetAllProviders<string>().ToDictionary(x => x.Key, x => x.Value);
            Assert.Equal("a string", lAll["text"]);
            Assert.True(lAll.ContainsKey("Tests.RegistryAware"));
            Assert.Null(lAll["Tests.RegistryAware"]);
        }

        [Fact]
        public void RescanKeepsTheSingletonBuiltOnLoad()
        {
            FreshRegistry lRegistry = new FreshRegistry();
            // The instance built by the constructor's scan is captured first, because Rescan must
            // return that same object and not a new one.
            object lFirst = lRegistry["Tests.RegistryAware"];
            Assert.Same(lRegistry, ((RegistryAwareProvider)lFirst).Registry);
            lRegistry.Rescan();
            Assert.Same(lFirst, lRegistry["Tests.RegistryAware"]);
        }

        [Fact]
        public void ConstructAndRegisterReusesOrBuilds()
        {
            FreshRegistry lRegistry = new FreshRegistry();
            // For a type already built on load, ConstructAndRegister returns the existing instance
            // instead of building a second one.
            Assert.Same(lRegistry["Tests.RegistryAware"], lRegistry.ConstructAndRegister<RegistryAwareProvider>());
            ByHandProvider lByHand = lRegistry.ConstructAndRegister<ByHandProvider>();
            Assert.Same(lByHand, lRegistry["Tests.ByHand"]);
            Assert.Same(lByHand, lRegistry.ConstructAndRegister<ByHandProvider>());
            // A type with no provider name is still built and returned, but it has no key to be
            // found under.
            Assert.NotNull(lRegistry.ConstructAndRegister<UnnamedLoadedType>());
        }

        [Fact]
        public void RegistrationFromAnotherThreadSwitchesToLocking()
        {
            FreshRegistry lRegistry = new FreshRegistry();
            // The first registration runs on the test thread and the second on another thread.
            // Both must be readable afterwards.
            lRegistry.RegisterProvider("owner", "o");
            Thread lThread = new Thread(() => lRegistry.RegisterProvider("other", "x"));
            lThread.Start();
            Assert.True(lThread.Join(30000));
            Assert.Equal("x", lRegistry.QueryProvider<string>("other"));
            Assert.Equal("o", lRegistry.TryQueryProvider<string>("owner"));
            // The count is three: owner, other and the provider built on load. Tests.Late is
            // excluded because it is present only if another test has already loaded the dynamic
            // assembly.
            Assert.Equal(3, lRegistry.GetAllProviders<object>().Count(x => x.Key != "Tests.Late"));
        }

        [Fact]
        public void AssemblyLoadedLaterIsScanned()
        {
            FreshRegistry lRegistry = new FreshRegistry();
            // The attribute is built by hand so the new assembly carries ConstructOnLoad for
            // LateProvider with true, the same form used for RegistryAwareProvider.
            CustomAttributeBuilder lAttribute = new CustomAttributeBuilder(
                typeof(ConstructOnLoadAttribute).GetConstructor(new[] { typeof(Type), typeof(bool) }),
                new object[] { typeof(LateProvider), true });
            string lDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lDirectory);
            // Save access writes the assembly to disk so that Assembly.LoadFrom can load it as a
            // file. The registry exists before that load, so finding Tests.Late shows it scans
            // assemblies loaded after it was created.
            AssemblyBuilder lBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("LateLoaded"), AssemblyBuilderAccess.Save, lDirectory);
            lBuilder.SetCustomAttribute(lAttribute);
            lBuilder.DefineDynamicModule("LateLoaded", "LateLoaded.dll");
            lBuilder.Save("LateLoaded.dll");
            Assembly.LoadFrom(Path.Combine(lDirectory, "LateLoaded.dll"));
            Directory.Delete(lDirectory, true);
            Assert.IsType<LateProvider>(lRegistry["Tests.Late"]);
        }

        [Fact]
        public void TypeHandlerRegistryFindsHandlerThroughBaseClasses()
        {
            Handlers lHandlers = new Handlers();
            Assert.Same(lHandlers, Handlers.GetInstance());
            // MemoryStream has no mapping of its own. The lookup succeeds through its base class
            // Stream and must return the same instance as a direct lookup on Stream.
            StreamHandler lHandler = lHandlers.TryQueryProvider<StreamHandler>(typeof(MemoryStream));
            Assert.NotNull(lHandler);
            Assert.Same(lHandler, lHandlers.QueryProvider<StreamHandler>(typeof(Stream)));
            Assert.IsType<TextHandler>(lHandlers.TryQueryProvider<object>(typeof(StringReader)));
            // No base class of string is mapped, so the lookup gives null.
            Assert.Null(lHandlers.TryQueryProvider<object>(typeof(string)));
        }
    }
}
