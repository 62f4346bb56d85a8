// Stand-in for the station profile from the maker's web service: the fields the server reads,
// loaded from a settings file.
namespace RalsaRex
{
    public class Profile
    {
        public string Name = "";
        public string Description = "";
        public string PopUpMessage = "";
        public string City = "";
        public string State = "";
        public string Country = "";
        public string GridSquare = "";
        public string RequireLogin = "";
        public string CanTX = "";
        public string ClubMode = "";
        public string GuestsCantRead = "";
        public string WaitToTune = "";
        public string AskToTune = "";
    }
}
