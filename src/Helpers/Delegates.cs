#region Using Directives

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

using System.Collections.Generic;

#endregion

namespace BlockSlider.Helpers
{   //stuff for when we join and leave the game
    /// <summary>
    /// Join and leave handlers return an int and get the host's network ID as well as the player's.
    /// </summary>
    internal delegate int OnPlayerJoinedGame(string playerName, byte networkID, byte hostNetworkID);

    internal delegate int OnPlayerLeftGame(string playerName, byte networkID, byte hostNetworkID);
    
    internal delegate void OnPlayerJoinedLobby(string playerName, byte networkID);
    
    internal delegate void OnPlayerLeftLobby(string playerName, byte networkID);

    //stuff for level packets
    internal delegate void OnReceivedLevelPreview(string levelName);

    //player AI count
    internal delegate void OnSetAIPlayerCountInLobby(int count);

    //Start game point
    internal delegate void OnStartNetworkGame();

    //stop game update stuff
    internal delegate void OnGameEnded(GameTime gameTime);

    /// <summary>
    /// Carries the old host's name and ID with the new host's ID; the lobby variant carries
    /// nothing.
    /// </summary>
    internal delegate void OnHostChangedInGame(string oldHostPlayerName, byte oldHostGamerID, byte newHostGamerID);
    internal delegate void OnHostChangedInLobby();

    internal delegate void OnSessionsCollected(List<AvailableNetworkSession> sessions);

    internal delegate void OnSessionEnded();
}
