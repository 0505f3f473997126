// Stand-ins for the game's own classes and for Steam's lobby: the members the plugin patches and
// reads, doing what the game does with them.
using System.Collections.Generic;

public class GameManager
{
    public static GameManager instance;
    public int maxPlayers = 6;
    public void SetMaxPlayers(int _target) { maxPlayers = _target; }
}

// Photon calls these when a room is created or joined; the game's own work in them is left out.
public class NetworkConnect
{
    public void OnCreatedRoom() { }
    public void OnJoinedRoom() { }
}

public class SteamLobby
{
    public int MaxMembers { get; set; } = 6;
}

public class SteamLobbyManager
{
    // Declared object: the plugin reads the lobby's type at run time.
    public object currentLobby;
    public void HostLobby() { currentLobby = new SteamLobby(); }
}

public class ServerListRoom
{
    public string roomName;
    public int maxPlayers;
}

public class MenuPageServerList
{
    public readonly List<string> elements = new List<string>();
    public void CreateServerElement(ServerListRoom _room) { elements.Add($"{_room.roomName} {_room.maxPlayers}"); }
}
