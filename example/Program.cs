// The start: does the host's part on the stand-ins in stubs/. BepInEx loads the plugin, then the
// game hosts a room; after each step it prints what the game now holds.
// Arguments: [public|private] [room name] [create|join]
using System;
using System.Reflection;
using MorePlayersSimple;
using Photon.Pun;
using Photon.Realtime;

bool isPublic = args.Length > 0 && args[0] == "public";
string roomName = args.Length > 1 ? args[1] : "MyRoom";
bool join = args.Length > 2 && args[2] == "join";

// As BepInEx does: create the plugin; Unity calls its Awake by name.
var plugin = new MorePlayersSimplePlugin();
typeof(MorePlayersSimplePlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

// As the game does.
GameManager game = GameManager.instance = new GameManager();
var enter = new EnterRoomParams { RoomName = roomName, RoomOptions = new RoomOptions { IsVisible = isPublic } };
if (join) PhotonNetwork.NetworkingClient.OpJoinOrCreateRoom(enter);
else PhotonNetwork.NetworkingClient.OpCreateRoom(enter);
var connect = new NetworkConnect();
connect.OnCreatedRoom();
connect.OnJoinedRoom();
Console.WriteLine($"> room {PhotonNetwork.CurrentRoom.Name}: MaxPlayers {PhotonNetwork.CurrentRoom.MaxPlayers}, game maxPlayers {game.maxPlayers}");

game.SetMaxPlayers(6);
Console.WriteLine($"> after the game's reset to 6: game maxPlayers {game.maxPlayers}");

var voice = new LoadBalancingClient();
voice.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = roomName + "_voice_" });
Console.WriteLine($"> voice room {voice.CurrentRoom.Name}: MaxPlayers {voice.CurrentRoom.MaxPlayers}, game maxPlayers {game.maxPlayers}");

var steam = new SteamLobbyManager();
steam.HostLobby();
Console.WriteLine($"> Steam lobby: MaxMembers {((SteamLobby)steam.currentLobby).MaxMembers}");

var serverList = new MenuPageServerList();
serverList.CreateServerElement(new ServerListRoom { roomName = roomName, maxPlayers = 6 });
serverList.CreateServerElement(new ServerListRoom { roomName = "OtherRoom", maxPlayers = 6 });
Console.WriteLine($"> server list: {string.Join(", ", serverList.elements)}");
