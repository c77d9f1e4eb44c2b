/*
 * Exercises ConfigRootObject<T> through small subclasses that each return their own config key, so
 * every test reads and writes its own section and no cached object can pass from one test to
 * another. The tests save an instance, then load or reload it through the static members of its
 * type. They check that OnLoaded runs once for each object freshly read, and that a watcher is
 * told only of its own section. Dispose deletes the XML files, one per saved key, that the saving
 * tests leave in the application base directory.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using Common.Configuration;
using Xunit;

namespace Common.Tests
{
    public class ConfigRootObjectTests : IDisposable
    {
        /// <summary>
        /// Name is the one value that round-trips through storage. LoadedCalls is marked XmlIgnore,
        /// so it is never serialized and only counts OnLoaded calls on the object in memory.
        /// </summary>
        public abstract class TestConfig<T> : ConfigRootObject<T> where T : class
        {
            public string Name;
            [XmlIgnore] public int LoadedCalls;
            protected override void OnLoaded() { LoadedCalls++; }
        }

        /// <summary>
        /// Each subclass returns its own key, giving each test its own section and its own cached
        /// instance.
        /// </summary>
        public class SavedConfig : TestConfig<SavedConfig>
        {
            private static string cConfigKey = "ConfigRootObjectTests.Saved";
            protected override string getConfigKey() { return cConfigKey; }
        }

        public class ReloadedConfig : TestConfig<ReloadedConfig>
        {
            private static string cConfigKey = "ConfigRootObjectTests.Reloaded";
            protected override string getConfigKey() { return cConfigKey; }
        }

        public class WatchedConfig : TestConfig<WatchedConfig>
        {
            private static string cConfigKey = "ConfigRootObjectTests.Watched";
            protected override string getConfigKey() { return cConfigKey; }
        }

        public class UnwatchedConfig : TestConfig<UnwatchedConfig>
        {
            private static string cConfigKey = "ConfigRootObjectTests.Unwatched";
            protected override string getConfigKey() { return cConfigKey; }
        }

        public class NeverWrittenConfig : TestConfig<NeverWrittenConfig>
        {
            private static string cConfigKey = "ConfigRootObjectTests.NeverWritten";
            protected override string getConfigKey() { return cConfigKey; }
        }

        /// <summary>
        /// Records the section name passed to each onChanged call, in call order.
        /// </summary>
        private class Watcher : IConfigurationChangedWatcher
        {
            public List<string> Sections = new List<string>();
            public void onChanged(string pSectionName) { Sections.Add(pSectionName); }
        }

        public void Dispose()
        {
            // NeverWritten is not listed because no test saves it; its test expects load to fail.
            foreach (string key in new[] { "Saved", "Reloaded", "Watched", "Unwatched" })
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigRootObjectTests." + key + ".xml"));
        }

        [Fact]
        public void SaveThenLoadReadsTheValuesBack()
        {
            var saved = new SavedConfig { Name = "saved" };
            saved.save();

            SavedConfig loaded = SavedConfig.load();

            // load must build a new object from storage rather than hand back the instance that
            // was saved.
            Assert.NotSame(saved, loaded);
            Assert.Equal("saved", loaded.Name);
        }

        [Fact]
        public void ReloadReadsAFreshObjectAndCallsOnLoaded()
        {
            new ReloadedConfig { Name = "saved" }.save();
            ReloadedConfig first = ReloadedConfig.load();
            // A second load returns the cached instance without reading again, which is why
            // LoadedCalls stays at 1.
            Assert.Same(first, ReloadedConfig.load());
            Assert.Equal(1, first.LoadedCalls);
            first.Name = "changed in memory";

            // reload drops the cache and reads storage again, so the in-memory change to Name is
            // lost and the new object has had OnLoaded called exactly once.
            ReloadedConfig fresh = ReloadedConfig.reload();

            Assert.NotSame(first, fresh);
            Assert.Equal("saved", fresh.Name);
            Assert.Equal(1, fresh.LoadedCalls);
        }

        [Fact]
        public void WatcherIsToldOfItsOwnSectionUntilUnwatched()
        {
            var watcher = new Watcher();
            var other = new Watcher();
            object cookie = WatchedConfig.watch(watcher);
            // A second watcher on another type shows that notifications are filtered by section.
            object otherCookie = UnwatchedConfig.watch(other);
            var config = new WatchedConfig();

            // Only this first save happens while the watcher is registered. The save after unWatch
            // must add nothing, so the list ends with exactly one entry.
            config.save();
            WatchedConfig.unWatch(cookie);
            config.save();
            UnwatchedConfig.unWatch(otherCookie);

            Assert.Equal(new[] { "ConfigRootObjectTests.Watched" }, watcher.Sections);
            Assert.Empty(other.Sections);
        }

        [Fact]
        public void LoadingASectionNeverWrittenFailsNamingIt()
        {
            // Loading a section that was never saved is expected to throw
            // ConfigurationErrorsException, and the message must contain the key.
            var e = Assert.Throws<ConfigurationErrorsException>(() => NeverWrittenConfig.load());
            Assert.Contains("ConfigRootObjectTests.NeverWritten", e.Message);
        }
    }
}
