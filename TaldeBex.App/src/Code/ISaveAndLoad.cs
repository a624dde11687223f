/*
 * Contract for saving and loading text by file name.
 */
namespace TaldeBex.App.Code
{
    public interface ISaveAndLoad
    {
        void SaveText(string filename, string text);
        string LoadText(string filename);
    }
}
