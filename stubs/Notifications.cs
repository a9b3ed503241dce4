// Stand-in for the back end's notification server and its client: each request it gets is
// written to standard output as one JSON line.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.NotificationService.Models;
using Newtonsoft.Json;

namespace GALREVAN.NotificationService.Models
{
    public class NotificationsRequestModel
    {
        public string? Icon { get; set; }
        public Guid ObjectId { get; set; }
        public string? ObjectCode { get; set; }
        public string? Module { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Title { get; set; }
        public List<Guid>? Receivers { get; set; }
    }
}

namespace GALREVAN.NotificationService.Client
{
    public interface INotificationClient
    {
        Task SaveAsync(Guid applicationId, NotificationsRequestModel request);
    }

    public class NotificationClient : INotificationClient
    {
        public Task SaveAsync(Guid applicationId, NotificationsRequestModel request)
        {
            Console.WriteLine(JsonConvert.SerializeObject(request));
            return Task.CompletedTask;
        }
    }
}
