/*
 * Plain record of a club's identifier, logo, and background and text colour strings.
 */
namespace TaldeBex.App.DataObjects
{
    public class ClubSettings
    {
        public string ClubId { get; set; }
        public string ClubLogo { get; set; }
        public string ClubBackColour { get; set; }
        public string ClubTextColour { get; set; }
    }
}
