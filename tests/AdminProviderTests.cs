using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace Obrotro.UPM.Wmi.Tests
{
    /// <summary>
    /// The provider, through AdminProvider and Task as the example host calls them, with the
    /// UPM service's stand-in on a temporary profile store holding S-1's Desktop folder.
    /// </summary>
    public class AdminProviderTests : IDisposable
    {
        private readonly string store = Directory.CreateTempSubdirectory().FullName;
        private readonly AdminProvider provider = new AdminProvider();

        public AdminProviderTests()
        {
            Environment.SetEnvironmentVariable("UPM_PROFILE_STORE", store);
            // Only S-1 has a profile, holding Desktop; resets for S-2 find no folder and complete
            // with reset status 2.
            Directory.CreateDirectory(Path.Combine(store, "S-1", "Desktop"));
        }

        public void Dispose()
        {
            provider.Dispose();
            Directory.Delete(store, true);
        }

        /// <summary>Runs a reset and returns the task that it added, or null.</summary>
        private static Task Started(Action reset)
        {
            // SingleOrDefault gives null when the reset added no task, and throws if it added more
            // than one.
            Task[] before = Task.EnumerateTasks().Cast<Task>().ToArray();
            reset();
            return Task.EnumerateTasks().Cast<Task>().SingleOrDefault(t => !before.Contains(t));
        }

        private static bool ServiceKnows(Task task)
        {
            // Status is 0 only while the service still holds the ID; once CancelTask removes it,
            // the lookup returns 1168.
            Com.UpmService.QueryTaskStatus(task.TaskId, out _, out uint status);
            return status == 0;
        }

        [Fact]
        public void ResetUpmProfileBacksUpToTheGivenPath()
        {
            string backup = Path.Combine(store, "backup");
            Task task = Started(() => provider.ResetUpmProfile("S-1," + backup));
            Assert.True(task.IsComplete);
            Assert.Equal("0", task.Result);
            Assert.True(Directory.Exists(Path.Combine(backup, "Desktop")));
        }

        [Fact]
        public void ResetRoamingProfileWithoutPathBacksUpToTheProfile()
        {
            Task task = Started(() => provider.ResetRoamingProfile("S-1"));
            Assert.Equal("0", task.Result);
            Assert.True(Directory.Exists(Path.Combine(store, "S-1", "Backups", "Desktop")));
        }

        [Fact]
        public void RefusedResetAddsNoTask()
        {
            Assert.Null(Started(() => provider.ResetUpmProfile("")));
        }

        [Fact]
        public void EnumerateTasksListsTheStartedTask()
        {
            Task task = Started(() => provider.ResetUpmProfile("S-2"));
            Assert.Contains(task, Task.EnumerateTasks().Cast<Task>());
        }

        [Fact]
        public void GetInstanceFindsTaskByIdAndNoneForUnknownId()
        {
            Task task = Started(() => provider.ResetUpmProfile("S-2"));
            Assert.Same(task, Task.GetInstance(task.TaskId));
            Assert.Null(Task.GetInstance(uint.MaxValue));

            // An ID over 16 bits, as the service hands out after 65535 tasks
            typeof(UpmCom.UpmService).GetField("lastTaskId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 65536u);
            // With the counter set to 65536, this reset gets ID 65537.
            Task large = Started(() => provider.ResetUpmProfile("S-2"));
            Assert.Same(large, Task.GetInstance(large.TaskId));
        }

        [Fact]
        public void ProbesShowTheServiceResultAndNothingWhenTheQueryFails()
        {
            Task missing = Started(() => provider.ResetUpmProfile("S-2"));
            Assert.True(missing.IsComplete);
            Assert.Equal("2", missing.Result);

            Task forgotten = Started(() => provider.ResetUpmProfile("S-2"));
            // Cancelling through the service alone drops the task there but not here, so both
            // probes' queries fail and they report false and null.
            Com.UpmService.CancelTask(forgotten.TaskId, out _);
            Assert.False(forgotten.IsComplete);
            Assert.Null(forgotten.Result);
        }

        [Fact]
        public void CancelRemovesTaskHereAndInTheService()
        {
            Task task = Started(() => provider.ResetUpmProfile("S-2"));
            task.Cancel();
            Assert.Null(Task.GetInstance(task.TaskId));
            Assert.False(ServiceKnows(task));
        }

        [Fact]
        public void RemoveOldTasksDropsAndCancelsOnlyTasksOverThirtyMinutesOld()
        {
            Task old = Started(() => provider.ResetUpmProfile("S-2"));
            Task young = Started(() => provider.ResetUpmProfile("S-2"));
            // Backdating the start by 31 minutes puts old past the thirty-minute limit while
            // young, just started, stays under it; RemoveOldTasks is private and both its
            // arguments are passed null.
            typeof(Task).GetField("m_timeStarted", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(old, DateTime.UtcNow.AddMinutes(-31));
            typeof(Task).GetMethod("RemoveOldTasks", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, null });

            Assert.Null(Task.GetInstance(old.TaskId));
            Assert.False(ServiceKnows(old));
            Assert.Same(young, Task.GetInstance(young.TaskId));
        }

        [Fact]
        public void ComFailureIsRetriedOnANewObjectAndOtherFailuresAreNot()
        {
            UpmCom.IUpmService before = Com.UpmService;
            int runs = 0;
            // The first run throws COMException; FixComServerException drops the cached object and
            // returns true, so the second run succeeds and Com.UpmService then builds a new
            // object.
            Assert.True(TryWithFixHelper.Do(() => { if (++runs == 1) throw new COMException(); }, Com.FixComServerException));
            Assert.Equal(2, runs);
            Assert.NotSame(before, Com.UpmService);

            // Both attempts throw, and the second is the last without fix being asked: runs goes
            // from 2 to 4. A non-COM exception makes fix return false after one run: 4 to 5.
            Assert.False(TryWithFixHelper.Do(() => { ++runs; throw new COMException(); }, Com.FixComServerException));
            Assert.Equal(4, runs);
            Assert.False(TryWithFixHelper.Do(() => { ++runs; throw new InvalidOperationException(); }, Com.FixComServerException));
            Assert.Equal(5, runs);
        }

        [Fact]
        public void LazyRefresherUpdatesOncePerPeriodAndRetriesAFailedUpdate()
        {
            int updates = 0;
            bool succeed = false;
            LazyRefresher refresher = new LazyRefresher(10, () => { updates++; return succeed; });
            // The first update fails, so lastUpdate stays at MinValue and the next Refresh calls
            // it again; that one succeeds, so the third, within 10 seconds, is skipped: 2 updates.
            refresher.Refresh();
            succeed = true;
            refresher.Refresh();
            refresher.Refresh();
            Assert.Equal(2, updates);

            // With a zero period the elapsed time is not under it while the clock runs forward, so
            // each Refresh updates: 4.
            LazyRefresher everyTime = new LazyRefresher(0, () => { updates++; return true; });
            everyTime.Refresh();
            everyTime.Refresh();
            Assert.Equal(4, updates);
        }
    }
}
