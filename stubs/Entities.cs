// Stand-in for the back end's project-management entities: a project or task as the back end
// saves it, each role field holding JSON array text of user ids and role names.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GALREVAN.ProjectManagement.Entities
{
    public class PmBaseEntity
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Management { get; set; }
        public string? Assignee { get; set; }
        public string? Coordinator { get; set; }
        public string? Supervisor { get; set; }

        [JsonIgnore]
        public List<string>? ManagementObj => Parse(Management);

        [JsonIgnore]
        public List<string>? AssigneeObj => Parse(Assignee);

        [JsonIgnore]
        public List<string>? CoordinatorObj => Parse(Coordinator);

        [JsonIgnore]
        public List<string>? SupervisorObj => Parse(Supervisor);

        private static List<string>? Parse(string? value)
        {
            return value == null ? null : JsonConvert.DeserializeObject<List<string>>(value);
        }
    }

    public class PmProject : PmBaseEntity
    {
    }

    public class PmTask : PmBaseEntity
    {
    }
}
