/*
 * Tests the notification interceptors against a recording client, an in-memory parameter store and
 * an in-memory role service. Some tests go through HangfireHost, so the interceptor's queued job
 * runs on a Hangfire worker; others call NotificationPmBaseAfterSavedInterceptor.InterceptJob
 * directly to check the job's rules without Hangfire. The application id, the four user ids and
 * the actor are static and shared, while xUnit builds a new instance for each test, so the client,
 * store and roles start empty every time. Titles and receivers are compared in the order they were
 * sent.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GALREVAN.Dictionary.Entities;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.NotificationService.Client;
using GALREVAN.NotificationService.Models;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;
using Xunit;

namespace GALREVAN.ProjectManagement.NotificationPlugins.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// Filled puts A, B, C and D into management, assignee, coordinator and supervisor
        /// respectively, and D is also the entity's Id.
        /// </summary>
        private static readonly Guid App = Guid.NewGuid();
        private static readonly Guid A = Guid.NewGuid();
        private static readonly Guid B = Guid.NewGuid();
        private static readonly Guid C = Guid.NewGuid();
        private static readonly Guid D = Guid.NewGuid();
        private static readonly RequestUser Actor = new RequestUser { FullName = "Trần Thị Hoa" };

        private readonly RecordingClient _client = new RecordingClient();
        private readonly SysParamRepository _sysParams = new SysParamRepository();
        private readonly RoleService _roles = new RoleService();

        [Fact]
        public async Task TaskSaved_QueuedJobNotifiesEachFilledRole()
        {
            // Only the assignee role has a stored pattern, so the test expects the other three
            // titles in default wording, with the name quoted.
            SavePattern("assign-task-for-assignee", "{{task_name}} giao cho bạn");
            ITaskAfterSavedInterceptor interceptor = new NotificationTaskAfterSavedInterceptor(_client, _sysParams, _roles);
            var task = Filled<PmTask>();

            // With no old task, every filled role counts as newly assigned, so the test expects
            // four sends in role order: management, assignee, coordinator, supervisor.
            await RunThroughHangfire(() => interceptor.Intercept(App, null, task, Actor));

            Assert.Equal(new[]
            {
                "Bạn đã được gán làm người chủ trì cho công việc \"Lập báo giá\"",
                "\"Lập báo giá\" giao cho bạn",
                "Bạn đã được gán làm người phối hợp cho công việc \"Lập báo giá\"",
                "Bạn đã được gán làm người giám sát cho công việc \"Lập báo giá\""
            }, _client.Sent.Select(x => x.Title));
            // The object id is the task's Id, which is D, and its code is CV-01.
            Assert.All(_client.Sent, x => Assert.Equal(("task", task.Id, "CV-01", App), (x.Module, x.ObjectId, x.ObjectCode, x.ApplicationId)));
            // Assert.Single inside Select both checks that each send has exactly one receiver and
            // yields that receiver.
            Assert.Equal(new[] { A, B, C, D }, _client.Sent.Select(x => Assert.Single(x.Receivers!)));
        }

        [Fact]
        public async Task ProjectSaved_QueuedJobUsesProjectModuleAndWording()
        {
            // The test expects {{user_name}} to be filled with the actor's FullName and
            // {{project_name}} with the quoted project name.
            SavePattern("assign-project-for-supervisor", "{{user_name}} giao {{project_name}}");
            IProjectAfterSavedInterceptor interceptor = new NotificationProjectAfterSavedInterceptor(_client, _sysParams, _roles);

            await RunThroughHangfire(() => interceptor.Intercept(App, null, Filled<PmProject>(), Actor));

            Assert.All(_client.Sent, x => Assert.Equal("project", x.Module));
            Assert.Equal("Bạn đã được gán làm người chủ trì cho dự án \"Lập báo giá\"", _client.Sent.First().Title);
            Assert.Equal("Trần Thị Hoa giao \"Lập báo giá\"", _client.Sent.Last().Title);
        }

        [Fact]
        public void DeleteInterceptors_CompleteAtOnce()
        {
            ITaskAfterDeletedInterceptor taskDeleted = new NotificationTaskAfterDeleteInterceptor();
            IProjectAfterDeleteInterceptor projectDeleted = new NotificationProjectAfterDeleteInterceptor();

            // The returned task is checked without awaiting, so it must already have completed.
            Assert.True(taskDeleted.Intercept(App, Filled<PmTask>(), Actor).IsCompletedSuccessfully);
            Assert.True(projectDeleted.Intercept(App, Filled<PmProject>(), Actor).IsCompletedSuccessfully);
        }

        [Fact]
        public async Task Update_NotifiesOnlyChangedRolesAndNewlyAddedIds()
        {
            // The old task holds A, B, C and D as in Filled. The update turns assignee into [B, A]
            // and clears coordinator, so the expected single send is for the assignee role to A
            // only, because B was already there. The cleared coordinator and the unchanged roles
            // send nothing.
            var updated = Filled<PmTask>();
            updated.Assignee = Ids(B, A);
            updated.Coordinator = null;

            await RunJob(Filled<PmTask>(), updated);

            var sent = Assert.Single(_client.Sent);
            Assert.StartsWith("Bạn đã được gán làm người thực hiện", sent.Title);
            Assert.Equal(new[] { A }, sent.Receivers);
        }

        [Fact]
        public async Task RoleNames_ExpandToActiveMembers_EachPersonOnce()
        {
            // C is inactive and is expected to be left out of the role's expansion.
            _roles.AddMembers(App, "ke-toan", new[]
            {
                new UserModel { Id = A, IsActive = true },
                new UserModel { Id = B, IsActive = true },
                new UserModel { Id = C, IsActive = false }
            });

            // A appears both directly and through ke-toan, yet is expected once, giving receivers
            // [A, B].
            await RunJob(null, new PmTask { Name = "Lập báo giá", Assignee = Ids(A, "ke-toan") });

            Assert.Equal(new[] { A, B }, Assert.Single(_client.Sent).Receivers);
        }

        [Fact]
        public async Task StoredPattern_FillsItsPlaceholders_BlankPatternKeepsDefaultText()
        {
            // The task pattern has no value for {{project_name}}, so the test expects it to be
            // left as written.
            SavePattern("assign-task-for-management", "{{user_name}} giao {{task_name}} {{project_name}}");
            // A whitespace-only pattern is expected to fall back to the default assignee wording.
            SavePattern("assign-task-for-assignee", "  ");

            await RunJob(null, new PmTask { Name = "Lập báo giá", Management = Ids(A), Assignee = Ids(B) });

            Assert.Equal(new[]
            {
                "Trần Thị Hoa giao \"Lập báo giá\" {{project_name}}",
                "Bạn đã được gán làm người thực hiện cho công việc \"Lập báo giá\""
            }, _client.Sent.Select(x => x.Title));
        }

        [Fact]
        public async Task FailedSend_IsSwallowedAndLaterRolesStillSend()
        {
            // The first send is management's, to A, and it throws; the job is expected to go on,
            // so only B, C and D are recorded.
            _client.FailNext = true;

            await RunJob(null, Filled<PmTask>());

            Assert.Equal(new[] { B, C, D }, _client.Sent.Select(x => Assert.Single(x.Receivers!)));
        }

        [Fact]
        public async Task NobodyToNotify_SendsNullReceivers()
        {
            // The role name has no members, so the single send is expected to carry null receivers
            // rather than an empty list.
            await RunJob(null, new PmTask { Name = "Lập báo giá", Supervisor = Ids("ban-giam-doc") });

            Assert.Null(Assert.Single(_client.Sent).Receivers);
        }

        private static T Filled<T>() where T : PmBaseEntity, new()
        {
            return new T { Id = D, Code = "CV-01", Name = "Lập báo giá", Management = Ids(A), Assignee = Ids(B), Coordinator = Ids(C), Supervisor = Ids(D) };
        }

        private static string Ids(params object[] ids)
        {
            // Guids and role names become strings in one JSON array text, the form that the
            // entity's role fields parse; for example, Ids(A, "ke-toan") gives a two-element array
            // holding A's text and "ke-toan".
            return JsonConvert.SerializeObject(ids.Select(x => x.ToString()));
        }

        private void SavePattern(string key, string value)
        {
            _sysParams.Save(new SysParam { ApplicationId = App, Key = key, Value = value });
        }

        private Task RunJob(PmBaseEntity? oldEntity, PmBaseEntity newEntity)
        {
            // Calls the job body directly on the test thread, with no queue or worker involved.
            return new NotificationPmBaseAfterSavedInterceptor(_client, _sysParams, _roles).InterceptJob(App, oldEntity, newEntity, Actor);
        }

        private Task RunThroughHangfire(Func<Task> save)
        {
            // The activator is built over the test's own client, store and roles, so the job
            // instance that Hangfire creates records into the same queue.
            return HangfireHost.RunAsync(new InterceptorJobActivator(_client, _sysParams, _roles), save);
        }

        private class RecordingClient : INotificationClient
        {
            /// <summary>
            /// Sends may come from a Hangfire worker thread while the test reads them, and the
            /// queue keeps them in arrival order.
            /// </summary>
            public readonly ConcurrentQueue<NotificationsRequestModel> Sent = new ConcurrentQueue<NotificationsRequestModel>();
            public bool FailNext;

            public Task SaveAsync(Guid applicationId, NotificationsRequestModel request)
            {
                if (FailNext)
                {
                    // FailNext is reset before throwing, so only one send fails.
                    FailNext = false;
                    throw new InvalidOperationException("notification server down");
                }

                Sent.Enqueue(request);
                return Task.CompletedTask;
            }
        }
    }
}
