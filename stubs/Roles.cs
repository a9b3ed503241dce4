// Stand-in for the back end's identity service, holding each application's role members in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Models.UserModels
{
    public class UserModel
    {
        public Guid Id { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace GALREVAN.Identity.Business
{
    public interface IRoleService
    {
        Task<List<UserModel>> ListActiveUsersInRoleAsync(Guid applicationId, string role);
    }

    public class RoleService : IRoleService
    {
        private readonly ConcurrentDictionary<(Guid, string), List<UserModel>> _members = new ConcurrentDictionary<(Guid, string), List<UserModel>>();

        public void AddMembers(Guid applicationId, string role, IEnumerable<UserModel> users)
        {
            _members.GetOrAdd((applicationId, role), _ => new List<UserModel>()).AddRange(users);
        }

        public Task<List<UserModel>> ListActiveUsersInRoleAsync(Guid applicationId, string role)
        {
            var members = _members.TryGetValue((applicationId, role), out var users) ? users : new List<UserModel>();
            return Task.FromResult(members.Where(x => x.IsActive).ToList());
        }
    }
}
