/*
 * Runs the Batch and Append modules the way the host does: a Hashtable of task parameters goes in
 * through a DTORequest, and the single T_Data that comes back is turned into a name-to-value
 * dictionary. Each test writes its own log files into a fresh temp folder, which the constructor
 * creates and Dispose removes. Append tests reuse one table across runs, because the module writes
 * LAST_LINE_PROCESSED and LOG_SIGNATURE into it and reads them back on the next run. The theory
 * checks failures instead: no Data, a numeric code at the start of the message, and the task id.
 */
namespace dradaria.agent.module.glfm.tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using dradaria.agent.framework;
    using dradaria.agent.framework.serverproxy;
    using Xunit;

    // Runs the module as the host does, on log files in a temp folder of each test's own; the spec
    // names that folder with a backslash, so the tests need MONO_IOMAP=all.
    public class ScanTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid gives every test a folder no
        /// other test touches.
        /// </summary>
        private readonly String dir = Path.Combine(Path.GetTempPath(), "glfm-" + Guid.NewGuid().ToString("N"));

        public ScanTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private String Write(String name, String text, double minutesAgo = 0)
        {
            String path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            // Backdating the write time lets tests control which file counts as newest and what
            // age it reports; with 0, the file keeps the time it was written.
            if (minutesAgo > 0)
            {
                File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
            }
            return path;
        }

        /// <summary>
        /// Pairs given here are set after the defaults, so they can override them; an odd number of
        /// arguments throws at keyValues[i + 1].
        /// </summary>
        private Hashtable Task(params String[] keyValues)
        {
            Hashtable t = new Hashtable();
            t[Keys.TASK_ID] = "5";
            t[Keys.GENERIC_LOG_PREFIX] = "APP_";
            t[Keys.FILE_SPEC] = dir + "\\app*.log";
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                t[keyValues[i]] = keyValues[i + 1];
            }
            return t;
        }

        /// <summary>
        /// ToDictionary throws on a repeated ScanDetail, so every scan also checks that each item
        /// name appears only once.
        /// </summary>
        private static Dictionary<String, String> Scan(NBaseModule module, Hashtable t)
        {
            DTOResponse res = module.Execute(new DTORequest(t));
            Assert.True(res.Data != null, res.Message);
            T_Data data = Assert.Single(res.Data);
            Assert.Equal(5, data.TaskID);
            return data.Cooked.ToDictionary(c => c.ScanDetail, c => c.CookedData);
        }

        [Fact]
        public void BatchScansTheNewestMatchingFile()
        {
            // other.log is the newest file but does not match app*.log, so app2.log, written 90.5
            // minutes ago, must be the one scanned.
            Write("app1.log", "ERROR old\n", 200);
            String newest = Write("app2.log", "one\nERROR two\nthree\n", 90.5);
            Write("other.log", "ERROR other\n");

            var items = Scan(new Batch(), Task(Keys.REG1, "ERROR"));

            Assert.Equal(new FileInfo(newest).Length.ToString(), items["APP_SIZE"]);
            // Three newline-ended lines count as 3.
            Assert.Equal("3", items["APP_LINECNT"]);
            // The file is 90.5 minutes old, and the expected value is 90, so the half minute is
            // dropped rather than rounded up.
            Assert.Equal("90", items["APP_LOFFSET"]);
            Assert.Equal("1", items["APP_REG1COUNT"]);
            Assert.Contains("APP_LTZ", items.Keys);
            foreach (String appendOnly in new[] { "APP_MOFFSET", "APP_FIRST5", "APP_LAST5", "APP_SIGNATURE" })
            {
                Assert.DoesNotContain(appendOnly, items.Keys);
            }
        }

        [Fact]
        public void PatternsKeepTheirSlotsAndReportTheFirstMatch()
        {
            Write("app.log", "  ERROR disk full  \nerror lower case\nvalue [X] seen\nERROR again\n");

            // REG2 is only spaces, so it produces no items, yet REG3 is still reported under 3,
            // not 2.
            var items = Scan(new Batch(), Task(Keys.REG1, "ERROR", Keys.REG2, "  ", Keys.REG3, "[x"));

            Assert.Equal("1", items["APP_REGEX1"]);
            // "error lower case" is not counted, so the valid expression ERROR matches
            // case-sensitively; the first match is then reported with its outer spaces trimmed.
            Assert.Equal("2", items["APP_REG1COUNT"]);
            Assert.Equal("ERROR disk full", items["APP_REG1LINE"]);
            Assert.DoesNotContain("APP_REGEX2", items.Keys);
            // "[x" is no valid expression, so it is searched as text, ignoring case.
            Assert.Equal("1", items["APP_REGEX3"]);
            Assert.Equal("1", items["APP_REG3COUNT"]);
            Assert.Equal("value [X] seen", items["APP_REG3LINE"]);
        }

        [Fact]
        public void AppendCountsOnlyTheLinesAddedSinceTheLastRun()
        {
            String path = Write("app.log", "l1\nERROR a\nERROR c\n");
            Hashtable t = Task(Keys.REG1, "ERROR");

            var first = Scan(new Append(), t);
            Assert.Equal("2", first["APP_REG1COUNT"]);
            // The module writes the new position into the caller's table t, which the next run
            // reads.
            Assert.Equal("3", t[Keys.LAST_LINE_PROCESSED]);
            Assert.Equal(first["APP_SIGNATURE"], t[Keys.LOG_SIGNATURE]);

            // The line is 56 characters long; FIRST5 and LAST5 keep only the first 40 characters
            // of it.
            String longLine = "ERROR " + new String('b', 50);
            File.AppendAllText(path, longLine + "\ntail\nend\n");
            var second = Scan(new Append(), t);

            Assert.Equal("6", second["APP_LINECNT"]);
            Assert.Equal("1", second["APP_REG1COUNT"]);
            Assert.Equal(longLine, second["APP_REG1LINE"]);
            Assert.Equal("l1ERROR aERROR c" + longLine.Remove(40) + "tail", second["APP_FIRST5"]);
            Assert.Equal("ERROR aERROR c" + longLine.Remove(40) + "tailend", second["APP_LAST5"]);
            Assert.Equal("6", t[Keys.LAST_LINE_PROCESSED]);
            Assert.Equal(second["APP_SIGNATURE"], t[Keys.LOG_SIGNATURE]);
            Assert.NotEqual(first["APP_SIGNATURE"], second["APP_SIGNATURE"]);
        }

        [Fact]
        public void AppendCountsNothingWhenNothingIsNewAndAllWhenTheFileWasReplaced()
        {
            String path = Write("app.log", "ERROR a\nl2\n");
            Hashtable t = Task(Keys.REG1, "ERROR");
            Scan(new Append(), t);

            // With the file unchanged, a run starting from position 2 finds no new lines.
            Assert.Equal("0", Scan(new Append(), t)["APP_REG1COUNT"]);

            File.WriteAllText(path, "ERROR x\nERROR y\nl3\n");
            // The new file has three lines and the stored position is 2. Resuming there would
            // count 0, so the result of 2 shows that the changed signature restarts counting from
            // the top.
            Assert.Equal("2", Scan(new Append(), t)["APP_REG1COUNT"]);
        }

        [Fact]
        public void SignatureOnlyFindsTheStoredLineAfterLinesWereInsertedAboveIt()
        {
            String path = Write("app.log", "a\nb\nMARK\n");
            Hashtable t = Task(Keys.REG1, "ERROR", Keys.GENERIC_LOG_CHECK_SIGNATURE_ONLY, "True");
            Scan(new Append(), t);

            File.WriteAllText(path, "ERROR above\nnew\na\nb\nMARK\nERROR after\n");
            var items = Scan(new Append(), t);

            Assert.Equal("1", items["APP_REG1COUNT"]);
            Assert.Equal("ERROR after", items["APP_REG1LINE"]);
        }

        /// <summary>
        /// Each row removes one key and, unless the value is null, puts a new value back with {dir}
        /// replaced by the test folder. The expected codes are: no TASK_ID gives 102; an empty
        /// prefix or spec gives 101; a slash-separated spec or a missing folder gives 102; no
        /// matching file gives 201; for append, a position without a stored signature gives 101,
        /// and a non-numeric position gives 201.
        /// </summary>
        [Theory]
        [InlineData(false, Keys.TASK_ID, null, "102")]
        [InlineData(false, Keys.GENERIC_LOG_PREFIX, "", "101")]
        [InlineData(false, Keys.FILE_SPEC, "", "101")]
        [InlineData(false, Keys.FILE_SPEC, "{dir}/app*.log", "102")]
        [InlineData(false, Keys.FILE_SPEC, "{dir}\\missing\\app*.log", "102")]
        [InlineData(false, Keys.FILE_SPEC, "{dir}\\none*.log", "201")]
        [InlineData(true, Keys.LAST_LINE_PROCESSED, "3", "101")]
        [InlineData(true, Keys.LAST_LINE_PROCESSED, "three", "201")]
        public void BadParametersAndFilesGiveErrorResponses(bool append, String key, String value, String code)
        {
            Write("app.log", "l1\n");
            Hashtable t = Task();
            t.Remove(key);
            if (value != null)
            {
                t[key] = value.Replace("{dir}", dir);
            }

            DTOResponse res = (append ? new Append() : new Batch()).Execute(new DTORequest(t));

            Assert.Null(res.Data);
            Assert.StartsWith(code + " ", res.Message);
            // Without TASK_ID the response carries "0"; otherwise it carries the task's "5" even
            // when the task fails.
            Assert.Equal(key == Keys.TASK_ID ? "0" : "5", res.TaskId);
        }
    }
}
