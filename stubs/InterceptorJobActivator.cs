// Stand-in for the back end's dependency-injection container as Hangfire sees it: it builds each
// queued interceptor with the notification client, system parameters and role service.
using System;
using Hangfire;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Identity.Business;
using GALREVAN.NotificationService.Client;

namespace GALREVAN.Framework.Hangfire
{
    public class InterceptorJobActivator : JobActivator
    {
        private readonly INotificationClient _notificationClient;
        private readonly ISysParamRepository _sysParamRepository;
        private readonly IRoleService _roleService;

        public InterceptorJobActivator(INotificationClient notificationClient, ISysParamRepository sysParamRepository, IRoleService roleService)
        {
            _notificationClient = notificationClient;
            _sysParamRepository = sysParamRepository;
            _roleService = roleService;
        }

        public override object ActivateJob(Type jobType)
        {
            return Activator.CreateInstance(jobType, _notificationClient, _sysParamRepository, _roleService)!;
        }
    }
}
