/*
 * Tests for small library helpers that need no server: time and path helpers, tuple formatting,
 * ProfileTimer, accent-folding substring search, user-agent strings built from Debug values,
 * machine-info JSON, NAS detection, the out-of-band update notifier, metadata enum numbering and
 * JSON decoding of MooMessage content. The user-agent and notifier tests change static state and
 * undo it in finally, so later tests see the defaults again.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Base;
using Eldelin.Msg.Metadata;
using Xunit;
using Zalsabex.Moo;

namespace Eldelin.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SmallHelpers()
        {
            // 1970-01-02 00:00:01 is one day (86400 s) plus one second after the Unix epoch, so
            // its time_t is 86401.
            Assert.Equal(86401, new DateTime(1970, 1, 2, 0, 0, 1).UtcToTimeT());
            Assert.Equal("a/b/c", PathUtils.Combine("a", "b", "c"));
            // Pair formats as "(first, second)", while Triple puts a space only after the first
            // comma, so the expected text is "(1, x,y)".
            Assert.Equal("(1, x)", new Pair<int, string>(1, "x").ToString());
            Assert.Equal("(1, x,y)", new Triple<int, string, string>(1, "x", "y").ToString());
        }

        [Fact]
        public void ProfileTimerListsSegmentsAndPrintsOnlyPastItsThreshold()
        {
            string message;
            // The message lists each TimeSegment name with its ms in the order they were timed,
            // then the overall total.
            var t = new ProfileTimer("load");
            t.TimeSegment("read");
            t.TimeSegment("parse");
            // A 60000 ms threshold is far above the run time, so the call returns false but still
            // fills message.
            Assert.False(t.StopAndShouldPrint(60000, out message));
            Assert.Matches(@"^load ProfileTimer result: read ms: \d+, parse ms: \d+, Overall ms: \d+$", message);

            t = new ProfileTimer("slow");
            // Sleeping 30 ms before stopping makes the elapsed time pass the 10 ms threshold, so
            // this call returns true.
            Thread.Sleep(30);
            Assert.True(t.StopAndShouldPrint(10, out message));
        }

        [Fact]
        public void UnicodeSubstringHelperMatchesAccentsAndLigatures()
        {
            // Matching ignores case and folds accents and ligatures: é matches E, ß matches ss, Æ
            // matches ae and Œ matches oe.
            Assert.True(UnicodeSubstringHelper.Contains("Le Café", "CAFE"));
            Assert.True(UnicodeSubstringHelper.Contains("Straße", "strasse"));
            Assert.True(UnicodeSubstringHelper.Contains("Æther", "aether"));
            Assert.True(UnicodeSubstringHelper.Contains("Œuvre", "oeuvre"));
            Assert.False(UnicodeSubstringHelper.Contains("Straße", "strand"));
            // An empty needle is found in any text.
            Assert.True(UnicodeSubstringHelper.Contains("Straße", ""));
            // An outer non-ASCII char matches only its own forms: not a digit, 'f', 'm' or another letter.
            Assert.False(UnicodeSubstringHelper.Contains("Café", "caf1") || UnicodeSubstringHelper.Contains("Café", "caff") || UnicodeSubstringHelper.Contains("Café", "cafm") || UnicodeSubstringHelper.Contains("Café", "cafü"));
            // Case folding applies to the accented letter itself, so É matches é.
            Assert.True(UnicodeSubstringHelper.Contains("CAFÉ", "café"));
            // Greek letters and combining marks match only themselves.
            Assert.False(UnicodeSubstringHelper.Contains("Ωmega", "xmega") || UnicodeSubstringHelper.Contains("e\u0301", "ex"));
            // Greek letters still match across case, so Ω matches ω.
            Assert.True(UnicodeSubstringHelper.Contains("ΩMEGA", "ωmega"));
        }

        /// <summary>
        /// Clears the private static _external field on UserAgentStrings through reflection, so the
        /// next ZalsabexExternal read reflects the values set since.
        /// </summary>
        static void ResetExternal()
        {
            typeof(UserAgentStrings).GetField("_external", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void UserAgentStringsComeFromDebugValues()
        {
            // The expected os value has its commas replaced by underscores, matching the
            // comma-separated key=value fields of the internal string.
            var os = Utils.OSVersion.Replace(",", "_");
            Debug.SerialNumber = "S1";
            Debug.UserId = "u1";
            Debug.Version = new Version(1234, "1.2", "stable");
            Utils.AppNameWithModifier = "App";
            try
            {
                // With machine version 1234 and branch stable, the version field reads
                // 1234-stable.
                Assert.Equal("serial=S1,userid=u1,version=1234-stable,appname=App,os=" + os, UserAgentStrings.ZalsabexInternal);
                // ZalsabexExternal keeps its value once read, so it is cleared before each read
                // that expects new values.
                ResetExternal();
                Assert.Equal("Zalsabex/1234 (App; " + Utils.Platform + ")", UserAgentStrings.ZalsabexExternal);

                // In a dev environment with version 0, both strings show dev instead of a number.
                Utils.IsDevEnvironment = true;
                Debug.UserId = "u2";
                Debug.Version = new Version(0, "", "");
                Assert.Equal("serial=S1,userid=u2,version=dev,appname=App,os=" + os, UserAgentStrings.ZalsabexInternal);
                ResetExternal();
                Assert.Equal("Zalsabex/dev (App; " + Utils.Platform + ")", UserAgentStrings.ZalsabexExternal);
            }
            finally
            {
                // Restores the statics other tests read. Parallelization is off for the assembly,
                // so no other test runs while the temporary values are set.
                Utils.IsDevEnvironment = false;
                Utils.AppNameWithModifier = null;
                Debug.UserId = null;
                ResetExternal();
            }
        }

        [Fact]
        public void MachineInfoAndToJSON()
        {
            // TotalRAMBytes comes from the machine running the test, so only its sign is checked.
            Assert.True(MachineInfo.TotalRAMBytes > 0);
            // ToJSON uses snake_case keys and writes MaxClockSpeed as a string with an MHz suffix;
            // AdapterRam likewise becomes a string with a MB suffix.
            Assert.Equal("{\"description\":\"x\",\"max_clock_speed\":\"3000MHz\",\"is_64_bit\":true}",
                new CpuInfo { Description = "x", MaxClockSpeed = 3000, Is64Bit = true }.ToJSON().ToOneLine());
            Assert.Equal("{\"adapter_ram\":\"512 MB\"}", new GpuInfo { AdapterRam = 512 }.ToJSON().ToOneLine());
            // Width and Height are written under the keys w and h.
            Assert.Equal("{\"name\":\"s\",\"is_primary\":true,\"x\":1,\"y\":2,\"w\":3,\"h\":4}",
                new ScreenInfo { Name = "s", IsPrimary = true, X = 1, Y = 2, Width = 3, Height = 4 }.ToJSON().ToOneLine());
        }

        [Fact]
        public void NasUtilsSeesNoNasHere()
        {
            // The test machine is expected not to be a NAS, so Model stays null.
            Assert.False(NasUtils.IsNas);
            Assert.Null(NasUtils.Model);
        }

        [Fact]
        public void OutOfBandUpdateNotifierRaisesOnlyOn560()
        {
            int raised = 0;
            Action handler = () => raised++;
            OutOfBandUpdateNotifier.UpdateScanRequired += handler;
            try
            {
                // Status 560 raises UpdateScanRequired and Check returns true; 200 does neither,
                // so the handler runs exactly once.
                Assert.True(OutOfBandUpdateNotifier.Check((HttpStatusCode)560));
                Assert.False(OutOfBandUpdateNotifier.Check(HttpStatusCode.OK));
                Assert.Equal(1, raised);
            }
            finally
            {
                // Unsubscribing keeps the handler from counting events raised by later tests.
                OutOfBandUpdateNotifier.UpdateScanRequired -= handler;
            }
        }

        [Fact]
        public void MetadataNumbersArePositionsWithUnknownLast()
        {
            // Each value is its position in declaration order, so Myspace is the thirteenth
            // UrlType member.
            Assert.Equal(12, (int)UrlType.Myspace);
            Assert.Equal(1, (int)PerformerRelationshipType.ComposerSimiliarTo);
            foreach (var t in new[] { typeof(UrlType), typeof(WorkMusicType), typeof(PerformerType), typeof(PerformerRelationshipType), typeof(ReleaseMediaFormat) })
            {
                // Messaging_Unknown is declared last in each enum, so its value is the member
                // count minus one.
                Assert.Equal(Enum.GetValues(t).Length - 1, (int)Enum.Parse(t, "Messaging_Unknown"));
            }
        }

        [Fact]
        public void GetJDictionaryContentDecodesOnlyJSON()
        {
            // The content is decoded only because ContentType is application/json; numbers come
            // back as long and arrays as JList.
            var msg = new MooMessage { ContentType = "application/json" };
            msg.Content.Set("{\"a\":1,\"b\":[\"x\"]}");
            var d = msg.GetJDictionaryContent();
            Assert.Equal(1L, d["a"]);
            Assert.Equal("x", ((JList)d["b"])[0]);

            // Any other content type throws, even when the body is valid JSON.
            var text = new MooMessage { ContentType = "text/plain" };
            text.Content.Set("{}");
            Assert.Throws<Exception>(() => text.GetJDictionaryContent());
        }
    }
}
