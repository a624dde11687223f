/*
 * Plain record of one club: identifier, URL name, display name and logo.
 */
namespace TaldeBex.App.DataObjects
{
    public class ChildClub
    {
        public string Id { get; set; }
        public string UrlName { get; set; }
        public string Name { get; set; }
        public string Logo { get; set; }
    }
}
