using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MorePlayersSimple;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

// What the plugin does, through its patches on the stand-ins in stubs/. Patches and
// Photon's state are process-wide, so all tests share this one class and each sets what it needs.
public class PluginTests
{
    const string ConfigPath = "BepInEx/config/talbevo.MorePlayersSimple.cfg";

    /// <summary>
    /// Runs once for the class, so the patches are in place before the first test and are never
    /// applied twice.
    /// </summary>
    static PluginTests() { Load(); }

    /// <summary>
    /// xUnit builds a new instance for every test, so this resets the static settings, the
    /// remembered room name, the game and the Photon client that earlier tests may have changed.
    /// The settings go through the clamping setter, and 12 and 8 both lie inside the range the
    /// plugin gives them.
    /// </summary>
    public PluginTests()
    {
        MorePlayersSimplePlugin.MaxPlayersPublic.Value = 12;
        MorePlayersSimplePlugin.MaxPlayersPrivate.Value = 8;
        MorePlayersSimplePlugin.SelfCreatedRoomName = string.Empty;
        MaxPlayersApplier.Desired = 0;
        GameManager.instance = new GameManager();
        PhotonNetwork.NetworkingClient = new LoadBalancingClient();
    }

    // As the start does: create the plugin and call Awake. An earlier load's patches are removed
    // first, as they would stack.
    static string Load()
    {
        // Removes only patches owned by the plugin's Harmony id, so loading again does not stack a
        // second set of prefixes and postfixes.
        new Harmony("tests").UnpatchAll("talbevo.MorePlayersSimple");
        MethodInfo awake = typeof(MorePlayersSimplePlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
        // Awake is a non-public instance method and is reached through reflection. The returned
        // text is whatever the plugin printed to the console while loading.
        return Logged(() => awake.Invoke(new MorePlayersSimplePlugin(), null));
    }

    static string Logged(Action action)
    {
        // Console.Out is process-wide, so it is restored in finally; otherwise a throwing action
        // would leave every later test writing into this StringWriter.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    static void Host(string name, bool isPublic, bool join = false)
    {
        // isPublic becomes the room's IsVisible flag, which the patches read to choose the public
        // or the private setting.
        var enter = new EnterRoomParams { RoomName = name, RoomOptions = new RoomOptions { IsVisible = isPublic } };
        if (join) PhotonNetwork.NetworkingClient.OpJoinOrCreateRoom(enter);
        else PhotonNetwork.NetworkingClient.OpCreateRoom(enter);
    }

    [Fact]
    public void Load_WritesTheDefaults_ThenReadsTheFileHeldToTheRange()
    {
        File.Delete(ConfigPath);
        string log = Load();
        string[] lines = File.ReadAllLines(ConfigPath);
        Assert.Equal("[常规]", lines[0]);
        Assert.Contains("公开房人数上限 = 20", lines);
        Assert.Contains("私人房人数上限 = 6", lines);
        Assert.Contains("More Players Simple v1.2.8 loaded! Public=20, Private=6", log);
        // Counts every method Harmony has patched in the process, so any other patch in the run
        // would change this number.
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());

        // Both values lie outside the range: 0 is raised to 1 and 50 is cut to 20, and the load
        // message reports the clamped values.
        File.WriteAllText(ConfigPath, "[常规]\n公开房人数上限 = 0\n私人房人数上限 = 50\n");
        Assert.Contains("Public=1, Private=20", Load());
    }

    [Fact]
    public void CreateRoom_TakesThePrivateSetting_AndMissingOptionsArePublic()
    {
        string log = Logged(() => Host("MyRoom", false));
        Assert.Equal(8, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Contains("OpCreateRoom [PRIVATE]: MaxPlayers = 8", log);
        new NetworkConnect().OnCreatedRoom();
        Assert.Equal(8, GameManager.instance.maxPlayers);

        // With no RoomOptions the room counts as public and takes 12. Its empty name also leaves
        // the remembered own room as MyRoom.
        PhotonNetwork.NetworkingClient.OpCreateRoom(new EnterRoomParams { RoomName = "" });
        Assert.Equal(12, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Equal("MyRoom", MorePlayersSimplePlugin.SelfCreatedRoomName);
    }

    [Fact]
    public void JoinOrCreate_VoiceRoomGets20_AndLeavesTheGameLimitAlone()
    {
        Host("MyRoom", true, join: true);
        Assert.Equal(12, PhotonNetwork.CurrentRoom.MaxPlayers);
        // The voice room uses a separate client. Its name, the game room's name with _voice_
        // added, earns the fixed 20, while the game's limit stays at the public 12.
        var voice = new LoadBalancingClient();
        string log = Logged(() => voice.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = "MyRoom_voice_" }));
        Assert.Equal(20, voice.CurrentRoom.MaxPlayers);
        Assert.Contains("[JoinOrCreate] [PUBLIC] [VOICE]: MaxPlayers = 20", log);
        new NetworkConnect().OnJoinedRoom();
        Assert.Equal(12, GameManager.instance.maxPlayers);
    }

    [Fact]
    public void RoomCallback_AppliesTheLimitToTheGame()
    {
        Host("MyRoom", true);
        string log = Logged(() => new NetworkConnect().OnJoinedRoom());
        Assert.Equal(12, GameManager.instance.maxPlayers);
        Assert.Contains("[MaxPlayers] 已应用 12（已进入房间）", log);
    }

    [Fact]
    public void WithNoLimitYet_TheRoomsVisibilityChoosesTheSetting_AndTheResetStands()
    {
        PhotonNetwork.NetworkingClient.CurrentRoom = new Room { Name = "Joined", IsVisible = true };
        PhotonNetwork.IsMasterClient = true;
        new NetworkConnect().OnJoinedRoom();
        Assert.Equal(12, GameManager.instance.maxPlayers);
        GameManager.instance.SetMaxPlayers(6);
        Assert.Equal(6, GameManager.instance.maxPlayers);
    }

    [Fact]
    public void NonMasterClientOrNoGameManager_LeaveTheGameAlone()
    {
        Host("TheirRoom", true);
        // Not the master client, so the game keeps its own 6, and a reset to 6 is passed through
        // unchanged.
        PhotonNetwork.IsMasterClient = false;
        new NetworkConnect().OnJoinedRoom();
        Assert.Equal(6, GameManager.instance.maxPlayers);
        GameManager.instance.SetMaxPlayers(6);
        Assert.Equal(6, GameManager.instance.maxPlayers);

        PhotonNetwork.IsMasterClient = true;
        // With no game manager the callback does nothing and prints nothing.
        GameManager.instance = null;
        Assert.Empty(Logged(() => new NetworkConnect().OnCreatedRoom()));
    }

    [Fact]
    public void GameReset_To6_BecomesTheLimit_OtherValuesPass()
    {
        Host("MyRoom", false);
        // After hosting, the game's reset to 6 is replaced by the private limit 8, while any other
        // value such as 4 is kept.
        GameManager.instance.SetMaxPlayers(6);
        Assert.Equal(8, GameManager.instance.maxPlayers);
        GameManager.instance.SetMaxPlayers(4);
        Assert.Equal(4, GameManager.instance.maxPlayers);
    }

    [Fact]
    public void HostLobby_SetsTheMemberLimitToThePublicSetting()
    {
        var steam = new SteamLobbyManager();
        steam.HostLobby();
        Assert.Equal(12, ((SteamLobby)steam.currentLobby).MaxMembers);
    }

    /// <summary>
    /// Three lobby shapes for the fallback: a writable field, a setter method, and a read-only
    /// property that cannot be changed and so should trigger the warning.
    /// </summary>
    class FieldLobby { public int maxMembers = 6; }
    class MethodLobby { public int limit = 6; public void SetLobbyMemberLimit(int max) { limit = max; } }
    class ReadOnlyLobby { public int MaxMembers => 6; }

    [Fact]
    public void LobbyLimit_FallsBackToTheFieldThenTheMethod_ElseWarns()
    {
        var field = new FieldLobby();
        var method = new MethodLobby();
        HostLobbyPatch.Postfix(new SteamLobbyManager { currentLobby = field });
        HostLobbyPatch.Postfix(new SteamLobbyManager { currentLobby = method });
        Assert.Equal(12, field.maxMembers);
        Assert.Equal(12, method.limit);
        string log = Logged(() => HostLobbyPatch.Postfix(new SteamLobbyManager { currentLobby = new ReadOnlyLobby() }));
        Assert.Contains("[Warning:More Players Simple] [MorePlayers] 未能设置 Steam 大厅人数上限", log);
        // A manager with no lobby at all gives no warning.
        Assert.Empty(Logged(() => HostLobbyPatch.Postfix(new SteamLobbyManager())));
    }

    [Fact]
    public void ServerList_ListsTheRememberedOwnRoomAtThePublicSetting()
    {
        Host("MyRoom", false);
        // Clearing the current room leaves only the remembered name to identify the player's own
        // room in the list.
        PhotonNetwork.NetworkingClient.CurrentRoom = null;
        var page = new MenuPageServerList();
        page.CreateServerElement(new ServerListRoom { roomName = "MyRoom", maxPlayers = 6 });
        page.CreateServerElement(new ServerListRoom { roomName = "OtherRoom", maxPlayers = 6 });
        Assert.Equal(new[] { "MyRoom 12", "OtherRoom 6" }, page.elements);
    }

    [Fact]
    public void ServerList_KnowsTheCurrentRoomByName_AndLeavesARoomWithNoName()
    {
        PhotonNetwork.NetworkingClient.CurrentRoom = new Room { Name = "Joined" };
        var page = new MenuPageServerList();
        page.CreateServerElement(new ServerListRoom { roomName = "Joined", maxPlayers = 6 });
        // A room with no name keeps its 6 even though the remembered own-room name is also empty
        // after the constructor.
        page.CreateServerElement(new ServerListRoom { roomName = "", maxPlayers = 6 });
        Assert.Equal(new[] { "Joined 12", " 6" }, page.elements);
    }
}
