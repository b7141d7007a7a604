using QuaveRex.Helper;
using Microsoft.Win32;
using Quartz;
using Quartz.Impl;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaveRex
{
    /// <summary>
    /// Schedules DataTransferJob at the registry-configured interval. Each instance serves one
    /// start/stop cycle, because Stop disposes the token source.
    /// </summary>
    public class JobScheduler
    {
        private static readonly string registeryPath = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";
        private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(25);

        private const int DefaultTriggerSeconds = 600;
        private const int StartupDelaySeconds = 20;

        /// <summary>
        /// Cancelled by Stop so that a stop arriving during the start-up delay ends the pending
        /// start without creating a scheduler.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private IScheduler _scheduler;
        private Task _startupTask;

        // Returns immediately so the service reaches the running state quickly; the start-up delay
        // and the scheduler start run on a background task.
        public void Start()
        {
            _startupTask = Task.Run(() => StartAsync(_cancellation.Token));
        }

        private async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // If the service is stopped during this wait, the delay throws
                // OperationCanceledException, which the handler below absorbs.
                await Task.Delay(TimeSpan.FromSeconds(StartupDelaySeconds), cancellationToken).ConfigureAwait(false);

                var triggerSeconds = ResolveTriggerSeconds();

                var scheduler = await StdSchedulerFactory.GetDefaultScheduler().ConfigureAwait(false);
                // Stored before Start and ScheduleJob, so Stop can still shut the scheduler down
                // when a later step throws.
                _scheduler = scheduler;
                // A Stop that came while the factory ran found no scheduler to shut down, so this
                // one must not start.
                cancellationToken.ThrowIfCancellationRequested();
                await scheduler.Start().ConfigureAwait(false);

                var job = JobBuilder.Create<DataTransferJob>()
                    .WithIdentity("DataTransferJob", "BELNERIX")
                    .Build();

                var trigger = TriggerBuilder.Create()
                    .WithIdentity("DataTransferTrigger", "BELNERIX")
                    .WithSimpleSchedule(schedule =>
                    {
                        // A missed firing is not run as catch-up. The job waits for the next
                        // regular slot, so with 600 s it runs at most once per ten minutes.
                        schedule.WithIntervalInSeconds(triggerSeconds)
                            .RepeatForever()
                            .WithMisfireHandlingInstructionNextWithRemainingCount();
                    })
                    .Build();

                await scheduler.ScheduleJob(job, trigger).ConfigureAwait(false);

                // Written only after the job is scheduled, so these values describe a start that
                // got a running schedule.
                RegistryHelper.WriteRegistryKey("LASTSTARTEDVERSION", registeryPath, VersionInfo.Current.ToString(), RegistryValueKind.String);
                RegistryHelper.WriteRegistryKey("LASTSTARTEDUTC", registeryPath, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                UpdateTrigger.EnsureScheduledTask();
                SWLogHelper.AddLog(null, 902, "Scheduler started, interval " + triggerSeconds + "s, version " + VersionInfo.Current, DateTime.UtcNow, 0, "Service start-up complete");
            }
            catch (OperationCanceledException)
            {
                // The service stopped before the scheduler came up; nothing to do.
            }
            catch (Exception ex)
            {
                SWLogHelper.AddLog(null, 903, "Failed to start the Quartz scheduler", DateTime.UtcNow, ex);
            }
        }

        // Reads TRIGGERDURATION from the registry; a missing, unreadable or non-positive value
        // falls back to the default interval.
        private static int ResolveTriggerSeconds()
        {
            try
            {
                var value = RegistryHelper.ReadRegistryKey<int>("TRIGGERDURATION", registeryPath);
                // Zero or a negative value also falls back, giving 600 s, which is ten minutes.
                return value > 0 ? value : DefaultTriggerSeconds;
            }
            catch
            {
                return DefaultTriggerSeconds;
            }
        }

        public void Stop()
        {
            try
            {
                _cancellation.Cancel();

                // Null when Stop arrives before start-up reached the scheduler factory, or when
                // that call failed.
                var scheduler = _scheduler;
                if (scheduler == null)
                    return;

                // Shutdown(true) lets running jobs complete; the wait is bounded so it stays within
                // the service manager's stop budget.
                if (!scheduler.Shutdown(true).Wait(ShutdownWait))
                {
                    SWLogHelper.AddLog(null, 904, "Scheduler did not shut down within " + ShutdownWait.TotalSeconds + "s; abandoning in-flight work", DateTime.UtcNow, 0, "Service stop timed out");
                }
            }
            catch (Exception ex)
            {
                SWLogHelper.AddLog(null, 905, "Failed to stop the Quartz scheduler cleanly", DateTime.UtcNow, ex);
            }
            finally
            {
                // Disposed even when shutdown fails or times out; the start-up task observes
                // cancellation before this point.
                _cancellation.Dispose();
            }
        }
    }
}
