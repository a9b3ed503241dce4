/*
 * Reads a JSON save file named by the first argument, loads its system parameters and role members
 * into the in-memory parameter store and role service, and builds the four notification
 * interceptors over them. Inside HangfireHost.RunAsync it replays the file's task saves, project
 * saves, task deletes and project deletes in that order, each with the file's application id and
 * actor. The same client, store and role service go both to the save interceptors and to the job
 * activator, so jobs that Hangfire builds later read the parameters and members loaded here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GALREVAN.Dictionary.Entities;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.NotificationService.Client;
using GALREVAN.ProjectManagement.Business;
using GALREVAN.ProjectManagement.Entities;

namespace GALREVAN.ProjectManagement.NotificationPlugins.Example
{
    /// <summary>
    /// Does the back end's part: fills the stand-ins from a file of saves, runs Hangfire, and calls
    /// the four interceptors through the back end's interfaces.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The first argument must be the path of the save file; the ! only tells the compiler
            // that the result is not null.
            var file = JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(args[0]))!;

            var sysParams = new SysParamRepository();
            foreach (var param in file.SysParams)
            {
                // Each parameter is stored under the file's application id, the same id the
                // interceptors are later called with, so their lookups by that pair find it.
                sysParams.Save(new SysParam { ApplicationId = file.ApplicationId, Key = param.Key, Value = param.Value });
            }

            var roles = new RoleService();
            foreach (var role in file.Roles)
            {
                // The key is the role name and the value its members; AddMembers appends, so
                // members for the same role accumulate.
                roles.AddMembers(file.ApplicationId, role.Key, role.Value);
            }

            var client = new NotificationClient();
            ITaskAfterSavedInterceptor taskSaved = new NotificationTaskAfterSavedInterceptor(client, sysParams, roles);
            IProjectAfterSavedInterceptor projectSaved = new NotificationProjectAfterSavedInterceptor(client, sysParams, roles);
            // The delete interceptors take no dependencies, unlike the two save interceptors.
            ITaskAfterDeletedInterceptor taskDeleted = new NotificationTaskAfterDeleteInterceptor();
            IProjectAfterDeleteInterceptor projectDeleted = new NotificationProjectAfterDeleteInterceptor();

            // The replay runs as RunAsync's callback so the Hangfire server is already running
            // when jobs are queued, and Main returns only after RunAsync has waited out the queue.
            await HangfireHost.RunAsync(new InterceptorJobActivator(client, sysParams, roles), async () =>
            {
                foreach (var save in file.TaskSaves)
                {
                    // Old is null for a save that has no earlier state.
                    await taskSaved.Intercept(file.ApplicationId, save.Old, save.New, file.Actor);
                }

                foreach (var save in file.ProjectSaves)
                {
                    await projectSaved.Intercept(file.ApplicationId, save.Old, save.New, file.Actor);
                }

                foreach (var task in file.TaskDeletes)
                {
                    await taskDeleted.Intercept(file.ApplicationId, task, file.Actor);
                }

                foreach (var project in file.ProjectDeletes)
                {
                    await projectDeleted.Intercept(file.ApplicationId, project, file.Actor);
                }
            });
        }
    }

    /// <summary>
    /// Shape of the JSON save file; each collection starts empty, so a section left out of the file
    /// replays nothing.
    /// </summary>
    public class SaveFile
    {
        public Guid ApplicationId { get; set; }
        public RequestUser Actor { get; set; } = new RequestUser();
        public Dictionary<string, string> SysParams { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, List<UserModel>> Roles { get; set; } = new Dictionary<string, List<UserModel>>();
        public List<Save<PmTask>> TaskSaves { get; set; } = new List<Save<PmTask>>();
        public List<Save<PmProject>> ProjectSaves { get; set; } = new List<Save<PmProject>>();
        public List<PmTask> TaskDeletes { get; set; } = new List<PmTask>();
        public List<PmProject> ProjectDeletes { get; set; } = new List<PmProject>();
    }

    /// <summary>
    /// One recorded save: Old may be null, and New starts as default! and keeps that value if the
    /// JSON omits it.
    /// </summary>
    public class Save<T>
    {
        public T? Old { get; set; }
        public T New { get; set; } = default!;
    }
}
