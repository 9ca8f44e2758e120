/*
 * Runs the built odds_jv_bridge program end to end as a child process and checks its exit codes,
 * its stdout and stderr lines, and the files it writes. Each test seeds its own temporary folder
 * with record files through Records and passes that folder to the program as JVLINK_STUB_DIR. Out
 * and Written locate and read back the files written under the folder's out subfolder. Records
 * must be called before Run, or the program will find no data for that spec and key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace ZalmeDex.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own dir and seeded files
    /// never leak between tests.
    /// </summary>
    public class BridgeTests
    {
        // A fresh folder of record files, handed to the stand-in as JVLINK_STUB_DIR.
        readonly string dir = Directory.CreateTempSubdirectory("jvstub").FullName;

        void Records(string spec, string key, string content)
        {
            // Files are named spec_key.txt, so Records("0B31", "K1.2", …) writes 0B31_K1.2.txt.
            // ASCII keeps each CR, LF and NUL as exactly one byte.
            File.WriteAllBytes(Path.Combine(dir, spec + "_" + key + ".txt"), Encoding.ASCII.GetBytes(content));
        }

        string Out(string name)
        {
            // This does not create the out folder; only the trimming test creates it itself,
            // before writing an existing file there.
            return Path.Combine(dir, "out", name);
        }

        string Written(string name)
        {
            return Encoding.ASCII.GetString(File.ReadAllBytes(Out(name)));
        }

        // Runs the built program as its callers do: a child process, reading stdout and stderr.
        (int Code, string Out, string Err) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "odds_jv_bridge.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["JVLINK_STUB_DIR"] = dir;
            using var p = Process.Start(psi);
            // Stderr is read asynchronously while stdout is read to its end, so a full stderr pipe
            // cannot block the child while the test waits on stdout.
            var err = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, stdout, err.Result);
        }

        [Fact]
        public void TestInitialisesAndPrintsVersion()
        {
            var r = Run("test", "MYSID");
            Assert.Equal(0, r.Code);
            Assert.StartsWith("OK|JVInit=0|Version=1.", r.Out);
            // A blank Sid makes initialisation fail; the bridge exits with 11 and reports a
            // negative rc on stderr.
            r = Run("test", " ");
            Assert.Equal(11, r.Code);
            Assert.StartsWith("ERR_JVINIT: rc=-", r.Err);
        }

        [Fact]
        public void ConfigOpensSettingsAfterInit()
        {
            var r = Run("config", "MYSID");
            Assert.Equal(0, r.Code);
            Assert.Equal("OK|JVSetUIProperties=0|JVInit=0", r.Out.Trim());
            r = Run("config", " ");
            Assert.Equal(12, r.Code);
            Assert.StartsWith("ERR_JVUI: rc=-", r.Err);
        }

        [Fact]
        public void RtFetchWritesFilteredRecords()
        {
            Records("0B31", "K1", "O1abc\r\no2def\r\nO3ghi\r\nABC\r\n");
            Records("0B31", "K1.2", "O2jkl\r\n");
            // Filter entries are trimmed and matched without regard to case, so o1 and O2 keep
            // O1abc, o2def and O2jkl. ABC is not two characters, so it is ignored and the ABC
            // record is dropped. The K1.2 file's records are written after K1's, which gives
            // Written=3.
            var r = Run("rt-fetch", "0B31", "K1", Out("odds.txt"), "o1, O2,ABC", "MYSID");
            Assert.Equal(0, r.Code);
            Assert.Equal("RT_BEGIN|Spec=0B31|Key=K1\nPROG|RTOpen|Spec=0B31|Key=K1|RC=0\nOK|Spec=0B31|Key=K1|Written=3\n", r.Out);
            Assert.Equal("O1abc\r\no2def\r\nO2jkl\r\n", Written("odds.txt"));
        }

        [Fact]
        public void RtFetchBatchWritesEachEntryUnderOneSid()
        {
            Records("0B31", "K1", "O1abc\r\nO2def\r\n");
            Records("0B32", "K2", "O3ghi\r\n");
            // Each batch entry is spec|key|output path, with an optional filter; the second entry
            // has no filter and keeps every record.
            var r = Run("rt-fetch-batch", "MYSID", "0B31|K1|" + Out("a.txt") + "|O2", "0B32|K2|" + Out("b.txt"));
            Assert.Equal(0, r.Code);
            Assert.Contains("OK|Spec=0B31|Key=K1|Written=1", r.Out);
            Assert.Contains("OK|Spec=0B32|Key=K2|Written=1", r.Out);
            Assert.Equal("O2def\r\n", Written("a.txt"));
            Assert.Equal("O3ghi\r\n", Written("b.txt"));
        }

        [Fact]
        public void NoArgumentsGiveUsageAndUnknownModeFails()
        {
            var r = Run();
            Assert.Equal(1, r.Code);
            Assert.StartsWith("Usage: odds_jv_bridge.exe test [Sid]", r.Err);
            r = Run("fetch");
            Assert.Equal(1, r.Code);
            Assert.Equal("ERR_UNKNOWN_MODE: fetch", r.Err.Trim());
        }

        [Theory]
        [InlineData("*")]
        [InlineData(null)]
        [InlineData("ABC,X")]
        public void FilterWithoutTwoCharacterEntryKeepsEveryRecord(string filter)
        {
            Records("0B31", "K1", "O1abc\r\nO2def\r\n");
            var args = new List<string> { "rt-fetch", "0B31", "K1", Out("all.txt") };
            if (filter != null) args.Add(filter);
            var r = Run(args.ToArray());
            Assert.Contains("|Written=2", r.Out);
            Assert.Equal("O1abc\r\nO2def\r\n", Written("all.txt"));
        }

        [Fact]
        public void RecordsAreTrimmedToOneCrlfAndPaddingIsDropped()
        {
            // The expected output is traced here: NULs before the CRLF are cut, a line of only
            // NULs is dropped, LF followed by CRLF collapses to one CRLF, and the unterminated
            // O3ghi gains a CRLF. The earlier file content is replaced, not appended to.
            Records("0B31", "K1", "O1abc\0\0\r\n\0\0\0\r\nO2def\n\r\nO3ghi");
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            File.WriteAllText(Out("odds.txt"), "earlier output that must go\r\n");
            var r = Run("rt-fetch", "0B31", "K1", Out("odds.txt"));
            Assert.Contains("OK|Spec=0B31|Key=K1|Written=3", r.Out);
            Assert.Equal("O1abc\r\nO2def\r\nO3ghi\r\n", Written("odds.txt"));
        }

        [Fact]
        public void NoDataIsAnEmptySuccess()
        {
            // There is no 0B31_NONE.txt, yet the run still exits 0 with zero records written.
            var r = Run("rt-fetch", "0B31", "NONE", Out("odds.txt"));
            Assert.Equal(0, r.Code);
            Assert.Contains("OK|Spec=0B31|Key=NONE|Written=0", r.Out);
        }

        [Fact]
        public void RtFetchErrorsGiveTheirExitCodes()
        {
            var r = Run("rt-fetch", "0B31", "K1");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("ERR_ARGS: rt-fetch", r.Err);
            Records("0B31", "K1", "O1abc\r\n");
            // Using a directory as the output path makes the write fail: exit code 23, with
            // RC=-998 reported on stdout.
            r = Run("rt-fetch", "0B31", "K1", dir);
            Assert.Equal(23, r.Code);
            Assert.Contains("ERR|Spec=0B31|RC=-998|MSG=", r.Out);
        }

        [Fact]
        public void BatchSkipsShortEntriesAndGoesOnAfterAnError()
        {
            Records("0B31", "K1", "O1abc\r\n");
            // The first entry has only two fields and is skipped without any output. The
            // blank-spec entry fails, but the third entry still runs, and the batch exits with 20.
            var r = Run("rt-fetch-batch", "MYSID", "0B31|K1", "|K1|" + Out("blank.txt"), "0B31|K1|" + Out("after.txt"));
            Assert.Equal(20, r.Code);
            Assert.StartsWith("RT_BEGIN|Spec=|Key=K1", r.Out);
            Assert.Equal("O1abc\r\n", Written("after.txt"));
        }
    }
}
