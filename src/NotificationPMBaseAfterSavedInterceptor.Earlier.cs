/*
 * After a project or task is saved, this code compares the old and new versions across four role
 * fields (Management, Assignee, Coordinator and Supervisor) and sends an assignment notification
 * for each role that changed and is still set. For each such role it works out the receivers: the
 * GUID-like ids in the new role list that were not in the old one. It starts from a default
 * message, swaps in a system-parameter pattern when one exists, and sends one request through the
 * notification client. All four blocks reuse one StringBuilder, clearing it each time, and a
 * failed send is printed to the console without stopping the later roles.
 */
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.NotificationService.Client;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GALREVAN.ProjectManagement.NotificationPlugins
{
    public class NotificationPMBaseAfterSavedInterceptor
    {
        public int Order { get; } = 9;

        private readonly INotificationClient _notificationClient;

        private readonly ISysParamRepository _sysParamRepository;

        public NotificationPMBaseAfterSavedInterceptor(INotificationClient notificationClient, ISysParamRepository sysParamRepository)
        {
            _notificationClient = notificationClient;
            _sysParamRepository = sysParamRepository;
        }

        /// <summary>
        /// A null oldEntity means the entity is new, so every current holder of each role is
        /// notified. Otherwise a role block runs only when its field differs under the != operator
        /// of that field's type.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task Intercept(
            Guid applicationId,
            PmBaseEntity oldEntity,
            PmBaseEntity newEntity,
            RequestUser user
        )
        {
            string module = string.Empty;
            if (newEntity is PmProject)
            {
                module = "project";
            }
            else if (newEntity is PmTask)
            {
                module = "task";
            }

            // Any type other than PmProject gets the task wording. If neither type matches, module
            // stays empty and the lookup keys become "assign--for-...".
            var moduleTitle = module == "project" ? "dự án" : "công việc";
            var msg = new StringBuilder(string.Empty);
            if (oldEntity == null || oldEntity.Management != newEntity.Management)
            {
                // A role that changed to null sends nothing, so people removed from a role get no
                // notification.
                if (newEntity.Management != null)
                {
                    // Only entries accepted by Utils.IsGuid are kept, because
                    // CreateNotificationRequestModel later feeds each one to Guid.Parse. The query
                    // stays deferred until it is materialized.
                    var recievers = newEntity.ManagementObj.Where(x => Utils.IsGuid(x));
                    if (oldEntity != null && oldEntity.ManagementObj != null && oldEntity.ManagementObj.Any())
                    {
                        // Except drops ids already present in the old list and also removes
                        // duplicates. For example, new [a, b, a, c] and old [b] give receivers [a,
                        // c].
                        recievers = recievers.Except(oldEntity.ManagementObj.Where(x => Utils.IsGuid(x))).ToList();
                    }

                    msg.Clear().Append($"Bạn đã được gán làm người chủ trì cho {moduleTitle} \"{newEntity.Name}\"");

                    // The key follows the pattern "assign-<module>-for-management", for example
                    // "assign-task-for-management" for a task.
                    var notificationPattern =
                        await _sysParamRepository.FindByKeyAsync(applicationId, "assign-" + module + "-for-management");
                    // This overwrites the default text only when the stored pattern has a
                    // non-blank value.
                    BuildMsgFromNotificationPatternDesc(msg, notificationPattern, module, newEntity, user);
                    // The request model is built as an argument inside the try, so a Guid.Parse
                    // failure is caught here too. A failing FindByKeyAsync above is not caught and
                    // ends the whole method.
                    try
                    {
                        await _notificationClient.SaveAsync(
                            applicationId,
                            CreateNotificationRequestModel(applicationId, newEntity, recievers, module, msg.ToString())
                        );
                    }
                    catch(Exception ex)
                    {
                        // The error is only printed, so the remaining role blocks still run.
                        Console.WriteLine(ex.Message);
                    }
                }
            }

            // Same steps as the management block, for the assignee role and the "-for-assignee"
            // key.
            if (oldEntity == null || oldEntity.Assignee != newEntity.Assignee)
            {
                if (newEntity.Assignee != null)
                {
                    var recievers = newEntity.AssigneeObj.Where(x => Utils.IsGuid(x));
                    if (oldEntity != null && oldEntity.AssigneeObj != null && oldEntity.AssigneeObj.Any())
                    { 
                        recievers = recievers.Except(oldEntity.AssigneeObj.Where(x => Utils.IsGuid(x))).ToList();
                    }

                    msg.Clear().Append($"Bạn đã được gán làm người thực hiện cho {moduleTitle} \"{newEntity.Name}\"");
                    var notificationPattern =
                        await _sysParamRepository.FindByKeyAsync(applicationId, "assign-" + module + "-for-assignee");
                    BuildMsgFromNotificationPatternDesc(msg, notificationPattern, module, newEntity, user);
                    try
                    {
                        await _notificationClient.SaveAsync(
                            applicationId,
                            CreateNotificationRequestModel(applicationId, newEntity, recievers, module, msg.ToString())
                        );
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }

            // Same steps for the coordinator role and the "-for-coordinator" key.
            if (oldEntity == null || oldEntity.Coordinator != newEntity.Coordinator)
            {
                if (newEntity.Coordinator != null)
                {
                    var recievers = newEntity.CoordinatorObj.Where(x => Utils.IsGuid(x));
                    if (oldEntity != null && oldEntity.CoordinatorObj != null && oldEntity.CoordinatorObj.Any())
                    {
                        recievers = recievers.Except(oldEntity.CoordinatorObj.Where(x => Utils.IsGuid(x))).ToList();
                    }

                    msg.Clear().Append($"Bạn đã được gán làm người phối hợp cho {moduleTitle} \"{newEntity.Name}\"");
                    var notificationPattern =
                        await _sysParamRepository.FindByKeyAsync(applicationId, "assign-" + module + "-for-coordinator");
                    BuildMsgFromNotificationPatternDesc(msg, notificationPattern, module, newEntity, user);
                    try
                    {
                        await _notificationClient.SaveAsync(
                            applicationId,
                            CreateNotificationRequestModel(applicationId, newEntity, recievers, module, msg.ToString())
                        );
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }

            // Same steps for the supervisor role and the "-for-supervisor" key.
            if (oldEntity == null || oldEntity.Supervisor != newEntity.Supervisor)
            {
                if (newEntity.Supervisor != null)
                {
                    var recievers = newEntity.SupervisorObj.Where(x => Utils.IsGuid(x));
                    if (oldEntity != null && oldEntity.SupervisorObj != null && oldEntity.SupervisorObj.Any())
                    {
                        recievers = recievers.Except(oldEntity.SupervisorObj.Where(x => Utils.IsGuid(x))).ToList();
                    }

                    msg.Clear().Append($"Bạn đã được gán làm người giám sát cho {moduleTitle} \"{newEntity.Name}\"");
                    var notificationPattern =
                        await _sysParamRepository.FindByKeyAsync(applicationId, "assign-" + module + "-for-supervisor");
                    BuildMsgFromNotificationPatternDesc(msg, notificationPattern, module, newEntity, user);
                    try
                    {
                        await _notificationClient.SaveAsync(
                            applicationId,
                            CreateNotificationRequestModel(applicationId, newEntity, recievers, module, msg.ToString())
                        );
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the entity's Id and Code, the module and the finished message text into a
        /// notification request. Each receiver string is parsed into a Guid.
        /// </summary>
        private NotificationService.Models.NotificationsRequestModel CreateNotificationRequestModel(Guid applicationId, PmBaseEntity newEntity, IEnumerable<string> recievers, string module, string title)
        {
            var notificModel = new NotificationService.Models.NotificationsRequestModel()
            {
                Icon = "s-user-tag-solid",
                ObjectId = newEntity.Id,
                ObjectCode = newEntity.Code,
                Module = module,
                ApplicationId = applicationId,
                Title = title
            };
            // Receivers is assigned here only when there is at least one receiver. With an empty
            // set, the model is still returned and sent with Receivers left as the model
            // constructs it.
            foreach (var receiver in recievers)
            {
                if (notificModel.Receivers == null)
                {
                    notificModel.Receivers = new List<Guid>();
                }

                notificModel.Receivers.Add(Guid.Parse(receiver));
            }

            return notificModel;
        }

        private void BuildMsgFromNotificationPatternDesc(
            StringBuilder sb,
                Dictionary.Entities.SysParam pattern,
            string module,
            PmBaseEntity entity,
            RequestUser user
        )
        {
            // When the pattern is null or its Value is blank, the caller's default message stays
            // untouched.
            if (pattern != null && (!string.IsNullOrWhiteSpace(pattern.Value) && pattern.Value.Length > 0))
            {
                // The placeholder name depends on the module. For example, the pattern
                // "{{user_name}} assigned you {{task_name}}" with FullName "An" and entity Name
                // "Build" becomes "An assigned you \"Build\"". With an empty module, the
                // placeholder looked for is "{{_name}}".
                sb.Clear()
                    .Append(pattern.Value)
                    .Replace("{{user_name}}", user.FullName)
                    .Replace("{{" + module + "_name}}", "\"" + entity.Name + "\"");
            }
        }
    }
}
