using TaldeBex.App.Models;
using System;

namespace TaldeBex.App.Services
{
    /// <summary>
    /// Turns an action name into a PushAction and raises ActionTriggered; a name that is no
    /// PushAction raises nothing.
    /// </summary>
    public class PushNotificationActionService : IPushNotificationActionService
    {
        public event EventHandler<PushAction> ActionTriggered;

        public void TriggerAction(string action)
        {
            if (action != null && Enum.IsDefined(typeof(PushAction), action))
            {
                ActionTriggered?.Invoke(this, (PushAction)Enum.Parse(typeof(PushAction), action));
            }
        }
    }
}
