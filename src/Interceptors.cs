/*
 * Routes task and project lifecycle events to notification handling. The after-saved interceptors
 * for tasks and projects pass the application id, the previous entity, the new entity and the
 * acting user, unchanged, to the shared base class's Intercept. The after-delete interceptors
 * return without doing anything.
 */
using Hangfire;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.NotificationService.Client;
using GALREVAN.ProjectManagement.Entities;
using GALREVAN.ProjectManagement.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.ProjectManagement.NotificationPlugins
{
    public class NotificationTaskAfterDeleteInterceptor : ITaskAfterDeletedInterceptor
    {
        /// <summary>
        /// Set to 9 at construction; the getter-only property cannot change afterwards.
        /// </summary>
        public int Order { get; } = 9;

        /// <summary>
        /// Completes at once without reading the deleted task or the actor.
        /// </summary>
        public virtual async Task Intercept(Guid applicationId, PmTask deletedTask, RequestUser actor)
        {
        }
    }

    public class NotificationTaskAfterSavedInterceptor : NotificationPmBaseAfterSavedInterceptor, ITaskAfterSavedInterceptor
    {     
        /// <summary>
        /// All three dependencies go straight to the base constructor; this class stores nothing
        /// itself.
        /// </summary>
        public NotificationTaskAfterSavedInterceptor( INotificationClient notificationClient, ISysParamRepository sysParamRepository, IRoleService roleService) : base(notificationClient, sysParamRepository, roleService)
        {         
        }

        /// <summary>
        /// oldTask is nullable, so a null value reaches the base as is; awaiting the base lets its
        /// exceptions reach the caller.
        /// </summary>
        public virtual async Task Intercept(Guid applicationId, PmTask? oldTask, PmTask updatedTask, RequestUser actor)
        {
            await base.Intercept(applicationId, oldTask, updatedTask, actor); 
        }
    }

    public class NotificationProjectAfterDeleteInterceptor : IProjectAfterDeleteInterceptor
    {
        public int Order { get; } = 9;

        /// <summary>
        /// Like the task delete hook, this ignores its arguments and completes at once.
        /// </summary>
        public virtual async Task Intercept(Guid applicationId, PmProject deletedProject, RequestUser user)
        {
           
        }
    }

    public class NotificationProjectAfterSavedInterceptor : NotificationPmBaseAfterSavedInterceptor, IProjectAfterSavedInterceptor
    {
        public NotificationProjectAfterSavedInterceptor(INotificationClient notificationClient, ISysParamRepository sysParamRepository, IRoleService roleService) : base(notificationClient, sysParamRepository, roleService)
        {
        }

        /// <summary>
        /// The project arguments are forwarded in the same order the base receives them for tasks.
        /// </summary>
        public virtual async Task Intercept(Guid applicationId, PmProject? oldProject, PmProject updatedProject, RequestUser actor)
        {
            await base.Intercept(applicationId, oldProject, updatedProject, actor);
        }
    }


}
