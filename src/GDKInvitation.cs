using System;
using System.Web;

namespace Shipmate.Porting.GameCore
{
    /// <summary>A game invite accepted on the platform; its URI carries the inviter's connection string.</summary>
    public class GDKInvitation
    {
        private readonly LobbyData mLobbyData;

        public GDKInvitation(string inviteUri)
        {
            string connectionString = HttpUtility.ParseQueryString(new Uri(inviteUri).Query)["connectionString"];
            mLobbyData = LobbyData.Deserialize(connectionString);
        }

        public string GetLobbyCode()
        {
            return mLobbyData.lobbyId;
        }
    }
}
