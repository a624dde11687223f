using Xamarin.Forms;

namespace TaldeBex.App.Controls
{
    /// <summary>
    /// An image that acts as a button through BaseContentPage's obsolete ActionButton overload.
    /// </summary>
    public class ImageCommand : Image
    {
    }
}
