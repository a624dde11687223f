/*
 * Notification action service that also raises an event carrying a PushAction.
 */
using TaldeBex.App.Models;
using System;

namespace TaldeBex.App.Services
{
    public interface IPushNotificationActionService : INotificationActionService
    {
        event EventHandler<PushAction> ActionTriggered; 
    }
}
