/*
 * xUnit tests for four helpers: a time-span factory that wraps System.TimeSpan, a typed
 * app-settings reader, a member-by-member change finder and equality comparer, and a log wrapper's
 * format methods. Each test class stands alone. The settings tests depend on the test host's app
 * settings holding keys that begin with "Tests.". The logging test wires an in-memory log4net
 * appender into the repository before it asks for the logger.
 */
using System;
using System.Linq;
using Common.Configuration;
using Common.Logging;
using Common.Time;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Common.Tests
{
    public class TimeSpanFactoryTests
    {
        [Fact]
        public void BuildsAndCombinesSpans()
        {
            ITimeSpanFactory lFactory = TimeSpanFactory.Instance;
            ITimeSpan lSpan = lFactory.Construct(1, 2, 0, 0, 0);
            // 1 day plus 2 hours is 26 h; 26 × 3600 s × 10,000,000 ticks/s gives 936,000,000,000.
            // "1.02:00:00" is the same span in d.hh:mm:ss form.
            Assert.Equal(936000000000L, lSpan.Ticks);
            Assert.True(lSpan.Equals(lFactory.Parse("1.02:00:00")));
            // 26 h plus 30 min gives 26.5 h.
            Assert.Equal(26.5, lSpan.Add(lFactory.FromMinutes(30)).TotalHours);
            // 1 h minus 2 h is −1 h, and negating it gives 3600 s. That is one second less than
            // 3601 s, so CompareTo returns −1.
            Assert.Equal(-1, lFactory.FromHours(1).Subtract(lFactory.FromHours(2)).Negate().CompareTo(lFactory.FromSeconds(3601)));
            // Internal exposes the wrapped System.TimeSpan.
            Assert.Equal(System.TimeSpan.MaxValue, lFactory.MaxValue.Internal);
        }

        [Theory]
        [InlineData("00:05:00", 3000000000L)]
        [InlineData("five minutes", null)]
        public void TryParseReportsMalformedText(string pText, long? pTicks)
        {
            ITimeSpan lResult;
            // Five minutes is 300 s × 10,000,000 = 3,000,000,000 ticks. For malformed text
            // TryParse must return false and leave the result null, so lResult?.Ticks matches the
            // null case.
            Assert.Equal(pTicks.HasValue, TimeSpanFactory.Instance.TryParse(pText, out lResult));
            Assert.Equal(pTicks, lResult?.Ticks);
        }
    }

    public class AppSettingsConfigurationMgrTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own reader.
        /// </summary>
        private readonly AppSettingsConfigurationMgr mConfig = new AppSettingsConfigurationMgr();

        [Fact]
        public void ReadsTypedSettings()
        {
            // The settings must hold "42", a true flag, a span of 1 day 2 hours and Friday. Get
            // returns the raw string.
            Assert.Equal(42, mConfig.GetInt("Tests.Int"));
            Assert.True(mConfig.GetBool("Tests.Bool"));
            Assert.Equal(new TimeSpan(1, 2, 0, 0), mConfig.GetTimeSpan("Tests.TimeSpan"));
            Assert.Equal(DayOfWeek.Friday, mConfig.GetEnum<DayOfWeek>("Tests.Enum"));
            Assert.Equal("42", mConfig.Get("Tests.Int"));
        }

        [Fact]
        public void DefaultsApplyOnlyToMissingKeys()
        {
            // A default is used only when the key is absent. An empty value yields "" from
            // GetString, but GetInt throws FormatException on it instead of falling back. GetBool
            // with no default throws on a missing key. With an int default the type argument is
            // int, not an enum, and the call fails.
            Assert.Null(mConfig.Get("Tests.Missing"));
            Assert.Equal(7, mConfig.GetInt("Tests.Missing", 7));
            Assert.Equal(DayOfWeek.Monday, mConfig.GetEnum("Tests.Missing", DayOfWeek.Monday));
            Assert.Throws<ArgumentException>(() => mConfig.GetBool("Tests.Missing"));
            Assert.Equal("", mConfig.GetString("Tests.Empty", "default"));
            Assert.Equal("default", mConfig.GetString("Tests.Missing", "default"));
            Assert.Throws<FormatException>(() => mConfig.GetInt("Tests.Empty", 7));
            Assert.Throws<TypeInitializationException>(() => mConfig.GetEnum("Tests.Int", 0));
        }
    }

    /// <summary>
    /// Two properties and one public field, so the comparisons must cover both kinds of member.
    /// </summary>
    public class Compared
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public string Note;
    }

    public class UtilsTests
    {
        [Fact]
        public void GetUpdatedValuesListsChangedMembers()
        {
            Compared lOld = new Compared { Name = "a", Count = 1, Note = "n" };
            Compared lCurrent = new Compared { Name = "a", Count = 2, Note = null };
            // Each tuple is (member name, old value, new value). Name is equal in both, so it is
            // left out.
            Assert.Equal(new[] { Tuple.Create("Count", (object)1, (object)2), Tuple.Create("Note", (object)"n", (object)null) },
                Utils.GetUpdatedValues(lOld, lCurrent));
            // The third argument names members to skip. With Note skipped only Count remains, and
            // swapping old and current does not change the names.
            Assert.Equal(new[] { "Count" }, Utils.GetUpdatedValues(lCurrent, lOld, new[] { "Note" }).Select(x => x.Item1));
            Assert.Throws<ArgumentNullException>(() => Utils.GetUpdatedValues(lOld, null));
        }

        [Fact]
        public void MembersComparerMatchesEqualContents()
        {
            Compared[] lItems = { new Compared { Name = "a", Note = "n" }, new Compared { Name = "a", Note = "n" }, new Compared { Name = "b" } };
            // The first two items are different instances with equal members, so Distinct keeps
            // the first of them and "b".
            Assert.Equal(new[] { "a", "b" }, lItems.Distinct(new MembersComparer<Compared>()).Select(x => x.Name));
            Assert.False(lItems.Contains(null, new MembersComparer<Compared>()));
            // The comparer matches null with null, but never null with a non-null item.
            Assert.True(new[] { lItems[0], null }.Contains(null, new MembersComparer<Compared>()));
        }
    }

    public class LogFactoryTests
    {
        /// <summary>
        /// Serves only as the logger name.
        /// </summary>
        private class LogTarget { }

        [Fact]
        public void FormatMethodsFormatAndPassTheException()
        {
            // Attaches a MemoryAppender at Info level to the logger named after LogTarget, in the
            // repository of LogFactory's assembly. Configured is set so the repository records
            // events.
            Hierarchy lHierarchy = (Hierarchy)log4net.LogManager.GetRepository(typeof(LogFactory).Assembly);
            Logger lLogger = (Logger)lHierarchy.GetLogger(typeof(LogTarget).FullName);
            MemoryAppender lAppender = new MemoryAppender();
            lLogger.AddAppender(lAppender);
            lLogger.Level = Level.Info;
            lHierarchy.Configured = true;

            ILog lLog = LogFactory.GetLogger(typeof(LogTarget));
            InvalidOperationException lException = new InvalidOperationException();
            // The exception comes before the format arguments: "{0} of {1}" with 1 and "two"
            // renders "1 of two", and the exception rides on the event.
            lLog.ErrorFormat("{0} of {1}", lException, 1, "two");
            lLog.InfoFormat("no exception {0}", null, 3);
            // Debug is below Info, so no event is made. Formatting "{5}" with no arguments would
            // throw FormatException, so this call passing shows the format is skipped when the
            // level is disabled.
            lLog.DebugFormat("{5} is never formatted", null);

            LoggingEvent[] lEvents = lAppender.GetEvents();
            Assert.Equal(new[] { "1 of two", "no exception 3" }, lEvents.Select(x => x.RenderedMessage));
            Assert.Same(lException, lEvents[0].ExceptionObject);
            Assert.Equal(Level.Error, lEvents[0].Level);
            Assert.Null(lEvents[1].ExceptionObject);
            Assert.False(lLog.IsDebugEnabled);
        }
    }
}
