using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuaveRex;
using QuaveRex.Helper;
using Xunit;

namespace BELNERIX.Tests
{
    /// <summary>The QuaveRex service: started under mono-service through the sc stand-in, and its data-transfer job.</summary>
    public class ServiceTests
    {
        [Fact]
        public void TheServiceStartsSchedulesItsJobAndStops()
        {
            using (var host = new Host())
            {
                long mark = Host.ServiceLogMark();
                host.RegisterService(Path.Combine(Host.Bin, "QuaveRex.exe"));
                host.SetRegistry(InProcess.SetupKey, "TRIGGERDURATION", "string", 2);
                host.SetRegistry(InProcess.SetupKey, "SWOTAPITOKEN", "string", "SITE-TOKEN");

                string output;
                Assert.Equal(0, host.Run("sc.exe", "start QuaveRex", out output));
                var started = Stopwatch.StartNew();
                while (host.ReadRegistry(InProcess.SetupKey, "LASTSTARTEDVERSION") == null && started.Elapsed.TotalSeconds < 60)
                    Thread.Sleep(500);
                Assert.Equal(typeof(JobScheduler).Assembly.GetName().Version.ToString(), host.ReadRegistry(InProcess.SetupKey, "LASTSTARTEDVERSION"));
                Assert.NotNull(host.ReadRegistry(InProcess.SetupKey, "LASTSTARTEDUTC"));
                Thread.Sleep(5000);

                // The updater beside the service registered its Scheduled Task.
                Assert.Equal(0, host.Run("schtasks.exe", "/Query /TN \"BELNERIX Updater\"", out output));
                Assert.Contains(Path.Combine(Host.Bin, "BELNERIXUpdater.exe") + "\" --check", output);

                string log = Host.ServiceLogSince(mark);
                Assert.Contains("QuaveRex is trying to Start and entered Main() method", log);
                Assert.Contains("step 906 Scheduled Task 'BELNERIX Updater' was missing; BELNERIXUpdater.exe --install-task exited with 0", log);
                Assert.Contains("step 902 Scheduler started, interval 2s", log);
                // No SWOTAPIBASEURL: every run says so and ends.
                string failure = "FAILURE step 10 Could not read this site's scripts - no data transferred | records 0 | SWOTAPIBASEURL is not configured";
                Assert.True(log.Split(new[] { failure }, StringSplitOptions.None).Length > 2, "fewer than two runs: " + log);

                Assert.Equal(0, host.Run("sc.exe", "stop QuaveRex", out output));
                var stopping = Stopwatch.StartNew();
                while (host.ServiceRunning() && stopping.Elapsed.TotalSeconds < 30)
                    Thread.Sleep(500);
                Assert.False(host.ServiceRunning(), "OnStop did not end the service");
            }
        }

        [Fact]
        public async Task ARunMarksTheJobIdleAndADrainSkipsIt()
        {
            InProcess.SetSetup("SWOTAPITOKEN", "");
            long mark = Host.ServiceLogMark();
            UpdateCoordinator.MarkJobRunning();
            Assert.False(UpdateCoordinator.WaitForIdle(TimeSpan.Zero));

            await new DataTransferJob().Execute(null);
            Assert.True(UpdateCoordinator.WaitForIdle(TimeSpan.Zero));
            Assert.Contains("FAILURE step 10 SWOTAPITOKEN is not configured - no data transferred", Host.ServiceLogSince(mark));

            mark = Host.ServiceLogMark();
            Assert.True(UpdateCoordinator.RequestDrain());
            try
            {
                await new DataTransferJob().Execute(null);
            }
            finally
            {
                UpdateCoordinator.ClearDrain();
            }
            string log = Host.ServiceLogSince(mark);
            Assert.Contains("LOG step 10 Service update pending - data transfer skipped", log);
            Assert.DoesNotContain("SWOTAPITOKEN", log);
        }
    }
}
