/*
 * Contract for running a notification action named by a string.
 */
namespace TaldeBex.App.Services
{
    public interface INotificationActionService
    {
        void TriggerAction(string action);
    }
}
