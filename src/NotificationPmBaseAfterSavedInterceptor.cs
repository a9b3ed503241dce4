/*
 * Sends in-app notifications after a project or task entity is saved, telling people that they
 * were given a role on it. Intercept hands the work to a Hangfire background job, so the save path
 * returns at once. InterceptJob compares the old and new values of four role fields and calls
 * HandleSendNotification for each changed, non-null one. That method finds recipients from user
 * ids and role names, swaps in a system-parameter template when one is set, and sends one request
 * through the notification client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Hangfire;
using Newtonsoft.Json;
using GALREVAN.Dictionary.Entities;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.NotificationService.Client;
using GALREVAN.NotificationService.Models;
using GALREVAN.ProjectManagement.Entities;

namespace GALREVAN.ProjectManagement.NotificationPlugins
{
    public class NotificationPmBaseAfterSavedInterceptor
    {
        public int Order { get; } = 9;
        private readonly INotificationClient _notificationClient;
        private readonly ISysParamRepository _sysParamRepository;
        private readonly IRoleService _roleService;

        public NotificationPmBaseAfterSavedInterceptor(INotificationClient notificationClient, ISysParamRepository sysParamRepository, IRoleService roleService)
        {
            _notificationClient = notificationClient;
            _sysParamRepository = sysParamRepository;
            _roleService = roleService;
        }

        public virtual Task Intercept(Guid applicationId, PmBaseEntity? oldEntity, PmBaseEntity newEntity, RequestUser actor)
        {
           // Hangfire serializes the call and its arguments, so the job later runs on a worker
           // with stored copies of the entities and actor. The returned task completes before any
           // notification is sent.
           BackgroundJob.Enqueue(() => InterceptJob(applicationId, oldEntity, newEntity, actor));
           return Task.CompletedTask;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task InterceptJob(Guid applicationId, PmBaseEntity? oldEntity, PmBaseEntity newEntity, RequestUser actor)
        {
            // Module stays empty for any other PmBaseEntity subtype. The title then falls to the
            // task wording, and keys become e.g. "assign--for-management".
            var module = string.Empty;
            if (newEntity is PmProject) {
                module = "project";
            } else if (newEntity is PmTask) {
                module = "task";
            }

            var moduleTitle = module == "project" ? "dự án" : "công việc";
            // One builder is shared by all four sections. Each section clears it before appending,
            // because BuildMsgFromNotificationPatternDesc may overwrite it.
            var msg = new StringBuilder(string.Empty);

            // On creation (oldEntity null) every filled role notifies. On update, only a role
            // whose value compares unequal with != notifies.
            if (oldEntity == null || oldEntity.Management != newEntity.Management)
            {
                if (newEntity.Management != null)
                {
                    msg.Clear();
                    msg.Append($"Bạn đã được gán làm người chủ trì cho {moduleTitle} \"{newEntity.Name}\"");
                    // The old list is passed so that people who already held this role are left
                    // out.
                    await HandleSendNotification(applicationId, oldEntity?.ManagementObj, newEntity.ManagementObj, newEntity, module, "assign-" + module + "-for-management", msg, actor);
                }
            }

            if (oldEntity == null || oldEntity.Assignee != newEntity.Assignee)
            {
                if (newEntity.Assignee != null)
                {
                    msg.Clear();
                    msg.Append($"Bạn đã được gán làm người thực hiện cho {moduleTitle} \"{newEntity.Name}\"");
                    await HandleSendNotification(applicationId, oldEntity?.AssigneeObj, newEntity.AssigneeObj, newEntity, module, "assign-" + module + "-for-assignee", msg, actor);
                }
            }

            if (oldEntity == null || oldEntity.Coordinator != newEntity.Coordinator)
            {
                if (newEntity.Coordinator != null)
                {
                    msg.Clear();
                    msg.Append($"Bạn đã được gán làm người phối hợp cho {moduleTitle} \"{newEntity.Name}\"");
                    await HandleSendNotification(applicationId, oldEntity?.CoordinatorObj, newEntity.CoordinatorObj, newEntity, module, "assign-" + module + "-for-coordinator", msg, actor);
                }
            }

            if (oldEntity == null || oldEntity.Supervisor != newEntity.Supervisor)
            {
                if (newEntity.Supervisor != null)
                {
                    msg.Clear();
                    msg.Append($"Bạn đã được gán làm người giám sát cho {moduleTitle} \"{newEntity.Name}\"");
                    await HandleSendNotification(applicationId, oldEntity?.SupervisorObj, newEntity.SupervisorObj, newEntity, module, "assign-" + module + "-for-supervisor", msg, actor);
                }
            }
        }

        /// <summary>
        /// Olds and news mix user ids, as Guid strings, with role names, which are the non-Guid
        /// entries.
        /// </summary>
        private async Task HandleSendNotification(Guid applicationId, List<string>? olds, List<string> news, PmBaseEntity newEntity, string module, string patternKey , StringBuilder msg, RequestUser actor) 
        
        {
            // users
            IEnumerable<string> recievers = news.Where(x => Utils.IsGuid(x));
            if (olds != null && olds.Any())
            {
                // Example: news {A, B} and olds {A} give {B}. Only direct user ids are subtracted.
                recievers = recievers.Except(olds.Where(x => Utils.IsGuid(x))).ToList();
            }

            // roles
            if (news.Any(x => !Utils.IsGuid(x)))
            {
                // Each non-Guid entry is expanded to its active users. Union removes duplicates,
                // e.g. direct {B} plus members {B, C} gives {B, C}. A user removed by Except comes
                // back if a listed role contains them.
                var roles = news.Where(x => !Utils.IsGuid(x));
                foreach (var role in roles)
                {
                    var members = await _roleService.ListActiveUsersInRoleAsync(applicationId, role);
                    recievers = recievers.Union(members.Select(x => x.Id.ToString()));
                }
            }

            // The template is looked up per call under the built key, e.g.
            // "assign-task-for-assignee".
            var pattern = await _sysParamRepository.FindByKeyAsync(applicationId, patternKey);
            BuildMsgFromNotificationPatternDesc(msg, pattern, module, newEntity, actor);
            try
            {
                await _notificationClient.SaveAsync(applicationId, CreateNotificationRequestModel(applicationId, newEntity, recievers, module, msg.ToString()));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private NotificationsRequestModel CreateNotificationRequestModel(Guid applicationId, PmBaseEntity entity, IEnumerable<string> recievers, string module, string title)
        {
            var notificationModel = new NotificationsRequestModel
            {
                Icon = "",
                ObjectId = entity.Id,
                ObjectCode = entity.Code,
                Module = module,
                ApplicationId = applicationId,
                Title = title
            };
            foreach (var reciever in recievers)
            {
                // The list is created on the first recipient, so Receivers stays null when there
                // are none, and the request is still sent.
                if (notificationModel.Receivers == null)
                    notificationModel.Receivers = new List<Guid>();

                if (Utils.IsGuid(reciever))
                    notificationModel.Receivers.Add(Guid.Parse(reciever));
            }

            return notificationModel;
        }

        private void BuildMsgFromNotificationPatternDesc(StringBuilder sb, SysParam? pattern, string module, PmBaseEntity entity, RequestUser user)
        {
            if (pattern != null && !string.IsNullOrWhiteSpace(pattern.Value) && pattern.Value.Length > 0)
            {
                // With module "task", "{{task_name}}" becomes the quoted entity name and
                // "{{user_name}}" becomes the actor's FullName. Placeholders for other modules
                // stay as written. A null or whitespace-only template keeps the default message.
                sb.Clear()
                    .Append(pattern.Value)
                    .Replace("{{user_name}}", user.FullName)
                    .Replace("{{" + module + "_name}}", $"\"{entity.Name}\"");
            }
        }
    }
}
