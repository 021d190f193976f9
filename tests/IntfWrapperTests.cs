/*
 * Runs IntfWrapper against a device read from a temp file of key=value lines, which Open writes
 * before each wrapper is built. The _events counter, bumped by every PropertyChanged raised to the
 * handler Open attaches, is how the tests watch the polling thread. WaitFor spins until its
 * condition holds and fails after ten seconds; AssertDisposes needs Dispose to finish in ten
 * seconds and the counter to stay still for 300 ms after.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MlMonIntfWrapper;
using Xunit;

namespace MlMonTests
{
    public class IntfWrapperTests : IDisposable
    {
        /// <summary>
        /// The peak line lists two levels, so the device reports two channels, 0.5 and 0.25.
        /// </summary>
        private const string Device = "name=MlMon Test\nanaout=1\nwave=1\nasio=0\nspdif=1\nsamplerate=48000\npeak=0.5 0.25\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own file, deleted again
        /// by Dispose.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        /// <summary>
        /// Incremented on the polling thread through Interlocked and read on the test thread.
        /// </summary>
        private int _events;

        public void Dispose()
        {
            File.Delete(_path);
        }

        private IntfWrapper Open()
        {
            File.WriteAllText(_path, Device);
            var wrapper = new IntfWrapper(_path);
            wrapper.PropertyChanged += (sender, e) => Interlocked.Increment(ref _events);
            return wrapper;
        }

        private static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "condition not met in time");
                Thread.Sleep(10);
            }
        }

        // Dispose returns, and the thread it joined raises nothing more.
        private void AssertDisposes(IntfWrapper wrapper)
        {
            Assert.True(Task.Run(() => wrapper.Dispose()).Wait(TimeSpan.FromSeconds(10)));
            // Any event raised after Dispose returned would raise the counter above this snapshot
            // within the sleep.
            int held = _events;
            Thread.Sleep(300);
            Assert.Equal(held, _events);
        }

        [Fact]
        public void NamesTheDeviceAndItsAnalogOutput()
        {
            using (IntfWrapper wrapper = Open())
            {
                Assert.Equal("MlMon Test", wrapper.GetDeviceName());
                Assert.Equal(1, wrapper.bAnaOut);
            }
        }

        [Fact]
        public void PollingPublishesTheDeviceStateAndItsEdits()
        {
            using (IntfWrapper wrapper = Open())
            {
                var names = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
                wrapper.PropertyChanged += (sender, e) => names[e.PropertyName] = true;
                // Assert.Equal then demands exactly these five names, sorted ordinally, so no
                // other property may be raised.
                WaitFor(() => names.Count >= 5);
                Assert.Equal(new[] { "Peakmeter", "bASIO", "bSPDIF", "bWAVE", "ulSampleRate" }, names.Keys.OrderBy(name => name, StringComparer.Ordinal));
                Assert.Equal(new[] { 0.5, 0.25 }, wrapper.Peakmeter);
                Assert.Equal(1, wrapper.bWAVE);
                Assert.Equal(0, wrapper.bASIO);
                Assert.Equal(1, wrapper.bSPDIF);
                Assert.Equal(48000u, wrapper.ulSampleRate);

                // An edit shows up in a new array: one filled in place would not refresh a binding.
                double[] first = wrapper.Peakmeter;
                File.WriteAllText(_path, Device.Replace("peak=0.5", "peak=0.75"));
                WaitFor(() => wrapper.Peakmeter[0] == 0.75);
                Assert.Equal(0.5, first[0]);
            }
        }

        [Fact]
        public void ThreadStopHoldsTheUpdatesAndThreadStartResumesThem()
        {
            IntfWrapper wrapper = Open();
            wrapper.ThreadStart();    // running: left alone
            WaitFor(() => _events > 0);

            wrapper.ThreadStop();
            // A counter unchanged over a 500 ms window is taken as the thread having paused.
            WaitFor(() =>
            {
                int before = _events;
                Thread.Sleep(500);
                return _events == before;
            });

            int held = _events;
            wrapper.ThreadStart();
            WaitFor(() => _events > held);

            // At once after ThreadStop, before the thread has paused.
            wrapper.ThreadStop();
            wrapper.ThreadStart();
            held = _events;
            // More than 20 further events show that the quick stop and restart left the thread
            // running, not paused.
            WaitFor(() => _events > held + 20);

            // Released while the console is closed.
            wrapper.ThreadStop();
            AssertDisposes(wrapper);
        }

        [Fact]
        public void DisposeEndsThePollingThread()
        {
            AssertDisposes(Open());
        }

        [Fact]
        public void SetResetReachesTheDevice()
        {
            using (IntfWrapper wrapper = Open())
            {
                wrapper.SetReset();
            }
            // SetReset appends after a newline, so "reset=1" arrives as a whole line of its own.
            Assert.Contains("reset=1", File.ReadAllLines(_path));
        }
    }
}
