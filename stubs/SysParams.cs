// Stand-in for the back end's system parameter store, holding its parameters in memory.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GALREVAN.Dictionary.Entities;

namespace GALREVAN.Dictionary.Entities
{
    public class SysParam
    {
        public Guid ApplicationId { get; set; }
        public string Key { get; set; } = string.Empty;
        public string? Value { get; set; }
    }
}

namespace GALREVAN.Dictionary.SystemParameters.Business
{
    public interface ISysParamRepository
    {
        Task<SysParam?> FindByKeyAsync(Guid applicationId, string key);
    }

    public class SysParamRepository : ISysParamRepository
    {
        private readonly ConcurrentDictionary<(Guid, string), SysParam> _params = new ConcurrentDictionary<(Guid, string), SysParam>();

        public void Save(SysParam param)
        {
            _params[(param.ApplicationId, param.Key)] = param;
        }

        public Task<SysParam?> FindByKeyAsync(Guid applicationId, string key)
        {
            return Task.FromResult(_params.TryGetValue((applicationId, key), out var param) ? param : null);
        }
    }
}
