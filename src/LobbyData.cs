using System;
using UnityEngine;

namespace Shipmate.Porting.GameCore
{
    /// <summary>What a multiplayer activity carries as its connection string, so an invite leads to the lobby.</summary>
    [Serializable]
    public class LobbyData
    {
        public string lobbyId;

        public string Serialize()
        {
            return JsonUtility.ToJson(this);
        }

        public static LobbyData Deserialize(string connectionString)
        {
            return JsonUtility.FromJson<LobbyData>(connectionString);
        }
    }
}
