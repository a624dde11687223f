using System.Collections.Generic;

namespace TaldeBex.App.Models
{
    /// <summary>
    /// The device's push registration, sent with a login or token refresh.
    /// </summary>
    public class DeviceInstallation
    {
        public string InstallationId { get; set; }
        public string Platform { get; set; }
        public string PushChannel { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }
}
