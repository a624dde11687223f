/*
 * Holds one member's details for one club, plus read-only captions built from those fields for
 * display. The captions are recomputed on every read and raise no change notifications when the
 * underlying properties change.
 */
namespace TaldeBex.App.DataObjects
{
    using Xamarin.Forms;

    public class SelectableClub
    {
        public string ClubId { get; set; }
        public string ClubName { get; set; }
        public string MemberId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MembershipNo { get; set; }
        public string Photo { get; set; }
        public bool HasMembership { get; set; }
        public decimal AmountDue { get; set; }

        public string FullName
        {
            get
            {
                // Joins the parts with single spaces, and a null part becomes empty, so a missing
                // Title gives a leading space: null, "Ann", "Lee" gives " Ann Lee".
                return Title + " " + FirstName + " " + LastName;
            }
        }

        public string MembershipCaption
        {
            get
            {
                // With HasMembership true and AmountDue 12.50 the result is "12.50 Due". Zero or a
                // negative amount reads "Active Membership", and when HasMembership is false
                // AmountDue is ignored.
                return HasMembership ?
                    (AmountDue > 0 ? AmountDue + " Due" : "Active Membership") :
                    "No Membership";
            }
        }

        public string MemberNumberCaption
        {
            get
            {
                return "Membership number: " + MembershipNo;
            }
        }
    }
}
