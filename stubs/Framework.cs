// Stand-in for the back end's framework: the user a request is made by, and its helpers.
using System;

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public string? FullName { get; set; }
    }
}

namespace GALREVAN.Framework.Common
{
    public static class Utils
    {
        public static bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }
    }
}
