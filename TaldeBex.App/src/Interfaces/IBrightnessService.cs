/*
 * Contract to initialise, maximise and restore screen brightness.
 */
namespace TaldeBex.App.Interfaces
{
    public interface IBrightnessService
    {
        void Init();
        void SetMax();
        void Reset();
    }
}
