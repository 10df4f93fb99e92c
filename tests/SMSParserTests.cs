using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WeltaDor.Sudoku;
using Xunit;

// The device folder is named by the process-wide WM_DEVICE, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeltaDor.Tests {
    public class SMSParserTests {
        /// <summary>
        /// A fresh device folder with an empty inbox, named by WM_DEVICE.
        /// </summary>
        internal static string Device() {
            string device = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(device, "Inbox"));
            Environment.SetEnvironmentVariable("WM_DEVICE", device);
            return device;
        }

        private static void Send(string device, string file, string body) {
            // An inbox message is the sender line, then the body. Sender +15551234 with id 42
            // gives the file 5551234_42.sdk.
            File.WriteAllText(Path.Combine(device, "Inbox", file), "+15551234\n" + body + "\n");
        }

        private static int Run(params string[] args) {
            // Main is non-public and static, so it is reached by reflection; its return value is
            // the exit code.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void RuleIsRegisteredThenRemoved() {
            string rule = Path.Combine(Device(), "Rules", "WeltaDor.Sudoku");
            Assert.Equal(0, Run("I"));
            Assert.Contains("ComparisonValue=AVSSDKU", File.ReadAllLines(rule));
            Assert.Equal(0, Run("u"));
            Assert.False(File.Exists(rule));
        }

        [Fact]
        public void PuzzlePartsAreJoinedIntoTheSendersFile() {
            string device = Device();
            Send(device, "1.sms", "AVSSDKU!42!P!123456789!Y");
            Send(device, "2.sms", "AVSSDKU!42!P!111111111!Y");
            Send(device, "3.sms", "AVSSDKU!42!U!987654321!N");
            // The lowercase prefix is not matched, so this message stays in the inbox.
            Send(device, "4.sms", "avssdku!42!U!555555555!N");
            string puzzle = Path.Combine(Path.GetDirectoryName(typeof(SMSParser).Assembly.Location), "SMS Sudoku", "5551234_42.sdk");
            // The puzzle file sits beside the assembly, not in the fresh device folder, so a
            // previous run's file must go.
            if (File.Exists(puzzle)) {
                File.Delete(puzzle);
            }

            Assert.Equal(0, Run());
            Assert.Equal("123456789#987654321", File.ReadAllText(puzzle));
            Assert.Equal(new[] { "4.sms" }, Directory.GetFiles(Path.Combine(device, "Inbox")).Select(Path.GetFileName));
        }

        /// <summary>
        /// Runs the listening program; true when it ends within the given time with the exit code.
        /// </summary>
        private static bool RunEnds(TimeSpan within, int exitCode) {
            Task<int> run = Task.Run(() => Run());
            // The && keeps Result from being read, and blocking, after a timeout.
            return run.Wait(within) && run.Result == exitCode;
        }

        [Fact]
        public void BodyWithTooFewFieldsFails() {
            string device = Device();
            Send(device, "1.sms", "AVSSDKU!42!P!123456789!Y");
            Send(device, "2.sms", "AVSSDKU!42");
            Assert.True(RunEnds(TimeSpan.FromSeconds(60), -1));
        }

        [Fact]
        public void RunEndsWhenTheNextPartNeverComes() {
            Send(Device(), "1.sms", "AVSSDKU!42!P!123456789!Y");
            // A part flagged Y with no follow-up must still end the run, with code 0.
            Assert.True(RunEnds(TimeSpan.FromMinutes(3), 0));
        }
    }
}
