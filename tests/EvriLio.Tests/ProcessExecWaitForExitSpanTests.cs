/*
 * Times ProcessExecWaitForExitSpan running /bin/sleep: a 2 s sleep with a 60 s limit must return
 * within 30 s, and a 10 s sleep with a 2 s limit must return between 1.5 and 8 s, showing the
 * timeout ends the wait early.
 */
using System.Diagnostics;
using Xunit;

namespace jp.co.braberen.EvriLio.Tests
{
    public class ProcessExecWaitForExitSpanTests
    {
        private static double RunSleep(string seconds, long timeOutSec)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            new EvriLio().ProcessExecWaitForExitSpan(string.Empty, "/bin/sleep", seconds, false, ProcessWindowStyle.Normal, timeOutSec);
            return stopwatch.Elapsed.TotalSeconds;
        }

        [Fact]
        public void ReturnsWhenTheProgramEnds()
        {
            Assert.InRange(RunSleep("2", 60), 0, 30);
        }

        [Fact]
        public void ReturnsWhenTheTimeoutRunsOut()
        {
            Assert.InRange(RunSleep("10", 2), 1.5, 8);
        }
    }
}
