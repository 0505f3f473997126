// Stand-in for Photon's client library (Photon.Realtime, Photon.Pun) and its server: entering a
// room puts the client straight into a room made from the params, as its master client.
using Photon.Realtime;

namespace Photon.Realtime
{
    public class RoomOptions
    {
        public bool IsVisible = true;
        public byte MaxPlayers;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public class Room
    {
        public string Name;
        public bool IsVisible;
        public byte MaxPlayers;
    }

    public class LoadBalancingClient
    {
        public Room CurrentRoom;
        public bool IsMasterClient;

        public bool OpCreateRoom(EnterRoomParams enterRoomParams) { return EnterRoom(enterRoomParams); }
        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams) { return EnterRoom(enterRoomParams); }

        /// <summary>
        /// Real Photon only sends a request here and enters the room later through callbacks; this
        /// stub builds the room at once and always makes the client master.
        /// </summary>
        private bool EnterRoom(EnterRoomParams enterRoomParams)
        {
            RoomOptions options = enterRoomParams.RoomOptions ?? new RoomOptions();
            CurrentRoom = new Room { Name = enterRoomParams.RoomName, IsVisible = options.IsVisible, MaxPlayers = options.MaxPlayers };
            IsMasterClient = true;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static Room CurrentRoom { get { return NetworkingClient.CurrentRoom; } }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static bool IsMasterClient
        {
            get { return NetworkingClient.IsMasterClient; }
            set { NetworkingClient.IsMasterClient = value; }
        }
    }
}
