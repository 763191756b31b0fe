/*
 * Tests the MySQL-backed ConversionTask store that ConversionFarm builds, and the database
 * settings saved into the farm. Tasks are added through one helper with a fixed hash, server URL
 * and path, then found, updated, listed and removed through ConversionFarm.Store. Two tests clear
 * the table with raw SQL first, so their counts and lists see only their own rows. The class
 * fixture gives the whole class one shared farm setup.
 */
using System;
using System.Collections;
using System.Linq;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Microsoft.SharePoint.Administration;
using MySqlConnector;
using Xunit;

namespace Evviria.Tests.Conversion
{
    /// <summary>The farm's task database settings and the ConversionTask store built from adapters.xml.</summary>
    [Collection("Environment")]
    public class TaskStoreTests : IClassFixture<ConversionFarm>
    {
        private const string Server = "http://localhost/store-tests/";

        /// <summary>
        /// The fixture is taken only so xUnit creates ConversionFarm once for the class and
        /// disposes it after the last test.
        /// </summary>
        public TaskStoreTests(ConversionFarm farm)
        {
            TestFarm.Use();
        }

        private static string SavedPassword()
        {
            string password;
            // The password is kept in the farm settings in encrypted form and is decrypted here so
            // it can be compared with plain text.
            SPFarm.Local.GetSettingValue<string>(SharepointHelper.DataBaseUserPasswordKey, out password);
            return EvviriaHttpUtils.DecryptQueryString(password);
        }

        private static BaseTask Add(string description, ConversionState state, bool enableRetry)
        {
            BaseTask task;
            // Each helper-added task shares the Server URL, which GetTaskList filters on below.
            Assert.True(ConversionFarm.Store.AddNewTask(description, (int)state, "hash", 0, enableRetry, Server, "/tmp/x", out task));
            return task;
        }

        private static string[] Descriptions(BaseTask[] tasks)
        {
            // A null result becomes an empty array, and sorting lets the result be compared in a
            // fixed order.
            return tasks == null ? new string[0] : tasks.Select(t => t.TaskDescription).OrderBy(d => d).ToArray();
        }

        [Fact]
        public void SavingDatabaseSettingsCreatesTheTableAndAWrongPasswordSavesNothing()
        {
            // The table is dropped so that saving the settings has to create it again.
            ConversionFarm.Sql("DROP TABLE IF EXISTS ConversionTask");

            Assert.Equal("", ConversionFarm.SaveDatabaseSettings("evviria"));
            using (MySqlConnection connection = new MySqlConnection(ConversionFarm.Connection))
            {
                connection.Open();
                // The recreated table exists and starts empty.
                Assert.Equal(0L, Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM ConversionTask", connection).ExecuteScalar()));
            }
            Assert.Equal("evviria", SavedPassword());

            // The MySQL login error is returned as the form's message, and the stored password
            // stays "evviria".
            Assert.Contains("Access denied", ConversionFarm.SaveDatabaseSettings("wrong"));
            Assert.Equal("evviria", SavedPassword());
        }

        [Fact]
        public void StoreAddsFindsUpdatesAndRemovesTasks()
        {
            // A random description keeps this task apart from rows left by other tests, since this
            // test does not clear the table.
            string description = "v" + Guid.NewGuid().ToString("N") + "_mainfest";
            BaseTask task = Add(description, ConversionState.Pending, true);

            BaseTask[] found = null;
            Assert.True(ConversionFarm.Store.GetTaskByDescription(description, ref found));
            Assert.Equal(task.TaskID, found.Single().TaskID);
            Assert.Equal(Server, found[0].ProcessServerUrl);
            Assert.True(found[0].EnableRetryWihleFailed);

            found[0].TaskState = (int)ConversionState.Failed;
            Assert.True(ConversionFarm.Store.UpdateTask(found[0]));
            // The optimistic update applies only while the stored state is the old one.
            found[0].TaskState = (int)ConversionState.Pending;
            // The second argument is the state the stored row must still have: it is Failed now,
            // so expecting ReadyToSyncToDataBase fails and expecting Failed writes Pending.
            Assert.False(ConversionFarm.Store.UpdateTask(found[0], (int)ConversionState.ReadyToSyncToDataBase));
            Assert.True(ConversionFarm.Store.UpdateTask(found[0], (int)ConversionState.Failed));
            BaseTask[] listed;
            // Listing filters by column name and value; the task is now Pending on Server, so it
            // is among the results.
            Assert.True(ConversionFarm.Store.GetTaskList(new Hashtable { { "ProcessServerUrl", Server }, { "TaskState", (int)ConversionState.Pending } }, out listed));
            Assert.Contains(task.TaskID, listed.Select(t => t.TaskID));

            Assert.True(ConversionFarm.Store.RemoveTask(task));
            Assert.False(ConversionFarm.Store.GetTaskByDescription(description, ref found));
        }

        [Fact]
        public void StoreRefusesLiveDuplicatesAndSelectsRetriesByStateRetriesAndAge()
        {
            // Cleared first so the retry list holds only the five tasks added below.
            ConversionFarm.Sql("DELETE FROM ConversionTask");
            BaseTask failed = Add("failed", ConversionState.Failed, true);
            BaseTask used = Add("used", ConversionState.Failed, true);
            used.RetryedTimes = 5;
            Add("noretry", ConversionState.Failed, false);
            BaseTask stale = Add("stale", ConversionState.Pending, true);
            stale.LastActivedTime = DateTime.UtcNow.AddHours(-1);
            Add("fresh", ConversionState.Pending, true);
            // Only these two changes need saving; the others keep the values they were added with.
            Assert.True(ConversionFarm.Store.UpdateTask(used) && ConversionFarm.Store.UpdateTask(stale));

            BaseTask[] tasks;
            // Of the five tasks, only "failed" and "stale" come back: "used" has 5 retries,
            // "noretry" may not be retried, and "fresh" was active just now, while "stale" was
            // last active 3600 s ago, past 600.
            Assert.True(ConversionFarm.Store.GetRetryTaskList(5, 600, 10, (int)ConversionState.Failed, out tasks));
            Assert.Equal(new[] { "failed", "stale" }, Descriptions(tasks));
            // With the third argument lowered from 10 to 1, one task comes back.
            Assert.True(ConversionFarm.Store.GetRetryTaskList(5, 600, 1, (int)ConversionState.Failed, out tasks));
            Assert.Single(tasks);

            // A task that has not expired blocks its description; an expired one gives way, and is
            // removed unless it may still be retried.
            BaseTask ignored;
            // "fresh" is still live, so a second task with that description is refused.
            Assert.False(ConversionFarm.Store.AddNewTask("fresh", 0, "", 0, false, Server, "", out ignored));
            BaseTask[] found = null;
            foreach (string description in new[] { "noretry", "failed" })
            {
                Assert.True(ConversionFarm.Store.GetTaskByDescription(description, ref found));
                // Backdated by an hour so the old task has expired when its description is added
                // again.
                found[0].AddedDate = DateTime.UtcNow.AddHours(-1);
                Assert.True(ConversionFarm.Store.UpdateTask(found[0]));
                Add(description, ConversionState.Pending, false);
            }
            // The expired "noretry" task was removed, leaving only the new one.
            Assert.True(ConversionFarm.Store.GetTaskByDescription("noretry", ref found));
            Assert.Single(found);
            Assert.True(ConversionFarm.Store.GetTaskByDescription("failed", ref found));
            Assert.Equal(2, found.Length);
            // The expired "failed" task stays because it may still be retried; the first one
            // returned is the new task.
            Assert.NotEqual(failed.TaskID, found[0].TaskID);
        }
    }
}
