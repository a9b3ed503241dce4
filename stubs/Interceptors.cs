// Stand-in for the back end's interceptor interfaces, which it calls after a task or project is
// saved or deleted.
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.ProjectManagement.Entities;

namespace GALREVAN.ProjectManagement.Business
{
    public interface ITaskAfterSavedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, PmTask? oldTask, PmTask updatedTask, RequestUser actor);
    }

    public interface IProjectAfterSavedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, PmProject? oldProject, PmProject updatedProject, RequestUser actor);
    }

    public interface ITaskAfterDeletedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, PmTask deletedTask, RequestUser actor);
    }

    public interface IProjectAfterDeleteInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, PmProject deletedProject, RequestUser actor);
    }
}
