// Stand-in for the back end's Hangfire start-up and the dependency-injection container that Hangfire
// builds each queued interceptor through, with the notification client, system parameters and role
// service.
using System;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.InMemory;
using Newtonsoft.Json;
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

    public static class HangfireHost
    {
        /// <summary>
        /// Runs a server on new in-memory storage while the back end's calls queue their jobs, and
        /// returns once no job is enqueued or processing. The serializer settings keep each
        /// argument's type, so a saved project reaches its job as a project.
        /// </summary>
        public static async Task RunAsync(JobActivator activator, Func<Task> calls)
        {
            var storage = new InMemoryStorage();
            JobStorage.Current = storage;
            GlobalConfiguration.Configuration.UseSerializerSettings(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
            using (new BackgroundJobServer(new BackgroundJobServerOptions { Activator = activator, WorkerCount = 1 }, storage))
            {
                await calls();
                var monitoring = storage.GetMonitoringApi();
                while (monitoring.GetStatistics() is var stats && stats.Enqueued + stats.Processing > 0)
                {
                    await Task.Delay(50);
                }
            }
        }
    }
}
