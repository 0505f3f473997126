/*
 * Raises room player limits in a Photon-based game by patching room creation, Steam lobby hosting,
 * the game's own max-player setter and the server list. Two config values, one for public and one
 * for private rooms, set the limit that the room-entry prefixes write into RoomOptions.MaxPlayers
 * and copy into MaxPlayersApplier.Desired, along with the room name. After a room is created or
 * joined, the applier pushes Desired into GameManager.SetMaxPlayers on the master client, and a
 * prefix on that setter turns a requested 6 into Desired. Desired and SelfCreatedRoomName are
 * static state shared by all these patches, so the room-entry prefixes must run first for their
 * values to be used.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Reflection;
using UnityEngine;

namespace MorePlayersSimple
{
    [BepInPlugin("talbevo.MorePlayersSimple", "More Players Simple", "1.2.8")]
    public class MorePlayersSimplePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake before PatchAll, so every patch that logs can rely on it being set.
        /// </summary>
        internal static ManualLogSource Log;
        public static ConfigEntry<int> MaxPlayersPublic;
        public static ConfigEntry<int> MaxPlayersPrivate;
        /// <summary>
        /// Name of the last non-voice room this client created or join-or-created; the server list
        /// patch compares against it.
        /// </summary>
        internal static string SelfCreatedRoomName = string.Empty;

        private readonly Harmony harmony = new Harmony("talbevo.MorePlayersSimple");

        private void Awake()
        {
            Log = Logger;
            // The 1 to 20 range keeps the later (byte) casts from wrapping, so 20 never becomes a
            // larger or smaller byte value.
            MaxPlayersPublic = Config.Bind("常规", "公开房人数上限", 20,
                new ConfigDescription("公开房间最大玩家数（1-20）。修改后需重新开房才生效。",
                    new AcceptableValueRange<int>(1, 20)));
            MaxPlayersPrivate = Config.Bind("常规", "私人房人数上限", 6,
                new ConfigDescription("私人房间最大玩家数（1-20，默认 6 = 游戏原版）。通过 GameManager.SetMaxPlayers 生效；修改后需重新开房才生效。注意原版流程按 6 人设计，超过 6 人不保证所有流程稳定。",
                    new AcceptableValueRange<int>(1, 20)));
            // Patching comes after the Bind calls because the prefixes read both config entries as
            // soon as they fire.
            harmony.PatchAll();
            Log.LogInfo($"More Players Simple v1.2.8 loaded! Public={MaxPlayersPublic.Value}, Private={MaxPlayersPrivate.Value}");
        }
    }

    [HarmonyPatch(typeof(LoadBalancingClient), "OpCreateRoom")]
    public static class OpCreateRoomPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(EnterRoomParams enterRoomParams)
        {
            // A null RoomOptions is replaced so a limit can be written, and then the new object's
            // IsVisible decides public or private.
            if (enterRoomParams.RoomOptions == null) enterRoomParams.RoomOptions = new RoomOptions();
            bool isPublic = enterRoomParams.RoomOptions.IsVisible;
            // Visibility picks the config value: a private room with the default private setting
            // of 6 gets MaxPlayers 6, and a public room with the default gets 20.
            byte n = (byte)(isPublic ? MorePlayersSimplePlugin.MaxPlayersPublic.Value : MorePlayersSimplePlugin.MaxPlayersPrivate.Value);
            enterRoomParams.RoomOptions.MaxPlayers = n;
            MaxPlayersApplier.Desired = n;
            if (!string.IsNullOrEmpty(enterRoomParams.RoomName))
                MorePlayersSimplePlugin.SelfCreatedRoomName = enterRoomParams.RoomName;
            MorePlayersSimplePlugin.Log.LogInfo($"OpCreateRoom [{(isPublic ? "PUBLIC" : "PRIVATE")}]: MaxPlayers = {n}");
            // Returning true lets the original OpCreateRoom run with the edited parameters.
            return true;
        }
    }

    [HarmonyPatch(typeof(LoadBalancingClient), "OpJoinOrCreateRoom")]
    public static class OpJoinOrCreateRoomPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(EnterRoomParams enterRoomParams)
        {
            if (enterRoomParams.RoomOptions == null) enterRoomParams.RoomOptions = new RoomOptions();
            // Rooms whose name ends in "_voice_" get a fixed limit of 20 and do not touch Desired or
            // the remembered name, so joining the voice channel does not replace the game room's.
            bool isVoiceRoom = enterRoomParams.RoomName != null && enterRoomParams.RoomName.EndsWith("_voice_");
            bool isPublic = enterRoomParams.RoomOptions.IsVisible;
            byte n;
            if (isVoiceRoom)
                n = 20;
            else
                n = (byte)(isPublic ? MorePlayersSimplePlugin.MaxPlayersPublic.Value : MorePlayersSimplePlugin.MaxPlayersPrivate.Value);
            enterRoomParams.RoomOptions.MaxPlayers = n;
            if (!isVoiceRoom)
                MaxPlayersApplier.Desired = n;
            if (!isVoiceRoom && !string.IsNullOrEmpty(enterRoomParams.RoomName))
                MorePlayersSimplePlugin.SelfCreatedRoomName = enterRoomParams.RoomName;
            MorePlayersSimplePlugin.Log.LogInfo($"[JoinOrCreate] [{(isPublic ? "PUBLIC" : "PRIVATE")}]{(isVoiceRoom ? " [VOICE]" : "")}: MaxPlayers = {n}");
            return true;
        }
    }

    // Steam 大厅：建 Steam 大厅时把成员上限也抬到公开房的值
    [HarmonyPatch(typeof(SteamLobbyManager), "HostLobby")]
    public static class HostLobbyPatch
    {
        [HarmonyPostfix]
        public static void Postfix(SteamLobbyManager __instance)
        {
            try
            {
                // The lobby is reached through the private field currentLobby; if the field or its
                // value is missing, the method returns without logging.
                FieldInfo field = AccessTools.Field(typeof(SteamLobbyManager), "currentLobby");
                if (field == null) return;
                object lobby = field.GetValue(__instance);
                if (lobby == null) return;
                Type lobbyType = lobby.GetType();
                // The public limit is used here whatever the room's visibility.
                int max = MorePlayersSimplePlugin.MaxPlayersPublic.Value;
                // Three routes are tried in order: a writable MaxMembers property, a MaxMembers or
                // maxMembers field, then a SetLobbyMemberLimit method. The first one found is used
                // and the method returns.
                PropertyInfo prop = lobbyType.GetProperty("MaxMembers");
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(lobby, max);
                    MorePlayersSimplePlugin.Log.LogInfo($"[MorePlayers] Steam 大厅人数上限已设为 {max}（属性 MaxMembers）");
                    return;
                }
                FieldInfo maxField = lobbyType.GetField("MaxMembers") ?? lobbyType.GetField("maxMembers");
                if (maxField != null)
                {
                    maxField.SetValue(lobby, max);
                    MorePlayersSimplePlugin.Log.LogInfo($"[MorePlayers] Steam 大厅人数上限已设为 {max}（字段 maxMembers）");
                    return;
                }
                MethodInfo method = lobbyType.GetMethod("SetLobbyMemberLimit");
                if (method != null)
                {
                    method.Invoke(lobby, new object[] { max });
                    MorePlayersSimplePlugin.Log.LogInfo($"[MorePlayers] Steam 大厅人数上限已设为 {max}（SetLobbyMemberLimit）");
                    return;
                }
                MorePlayersSimplePlugin.Log.LogWarning("[MorePlayers] 未能设置 Steam 大厅人数上限：当前版本的 Lobby 类型里没有 MaxMembers 属性/字段。");
            }
            catch
            {
                // Any reflection or invocation exception is swallowed after this warning, so lobby
                // hosting itself is not interrupted.
                MorePlayersSimplePlugin.Log.LogWarning("Failed to set Steam lobby member limit.");
            }
        }
    }

    internal static class MaxPlayersApplier
    {
        /// <summary>
        /// Last limit chosen by a room-entry prefix, and 0 until one has run. While it is 0, Apply
        /// falls back to the config and the setter guard does nothing.
        /// </summary>
        internal static int Desired;
        internal static void Apply(string reason)
        {
            try
            {
                GameManager gm = GameManager.instance;
                if (gm == null) return;
                // Only the master client, or a client not in any room, changes the game's limit.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;

                int n = Desired;
                // Example: with Desired still 0 and a visible current room, the public value is
                // used, so the default gives SetMaxPlayers(20). With no current room, the private
                // value is used.
                if (n <= 0)
                    n = (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.IsVisible)
                        ? MorePlayersSimplePlugin.MaxPlayersPublic.Value
                        : MorePlayersSimplePlugin.MaxPlayersPrivate.Value;

                // This call also goes through SetMaxPlayersGuardPatch, which leaves it unchanged
                // unless n is 6.
                gm.SetMaxPlayers(n);
                MorePlayersSimplePlugin.Log.LogInfo($"[MaxPlayers] 已应用 {n}（{reason}）｜ GameManager.maxPlayers={gm.maxPlayers} ｜ 房间={(PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.MaxPlayers.ToString() : "无")}");
            }
            catch (Exception e)
            {
                MorePlayersSimplePlugin.Log.LogWarning("[MaxPlayers] 应用失败: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Runs after NetworkConnect.OnCreatedRoom, so the limit from the create prefix reaches
    /// GameManager once the room exists.
    /// </summary>
    [HarmonyPatch(typeof(NetworkConnect), "OnCreatedRoom")]
    public static class OnCreatedRoomMaxPlayersPatch
    {
        [HarmonyPostfix]
        public static void Postfix() { MaxPlayersApplier.Apply("房间已创建"); }
    }

    [HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
    public static class OnJoinedRoomMaxPlayersPatch
    {
        [HarmonyPostfix]
        public static void Postfix() { MaxPlayersApplier.Apply("已进入房间"); }
    }

    [HarmonyPatch(typeof(GameManager), "SetMaxPlayers")]
    public static class SetMaxPlayersGuardPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref int _target)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            int desired = MaxPlayersApplier.Desired;
            if (desired <= 0) return;
            // Only a request for exactly 6 is replaced. With Desired 12, a target of 6 becomes 12,
            // a target of 4 stays 4, and a Desired of 6 leaves it alone.
            if (_target == 6 && desired != _target) _target = desired;
        }
    }

    [HarmonyPatch(typeof(MenuPageServerList), "CreateServerElement")]
    public static class CreateServerElementPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(object _room)
        {
            if (_room == null) return true;
            // The room's roomName and maxPlayers are read as public instance fields by reflection.
            // If the object is null, a field is missing or the name is empty, the element is built
            // unchanged.
            FieldInfo roomNameField = _room.GetType().GetField("roomName", BindingFlags.Public | BindingFlags.Instance);
            if (roomNameField == null) return true;
            string roomName = roomNameField.GetValue(_room) as string;
            if (string.IsNullOrEmpty(roomName)) return true;
            // A room counts as this client's own if it matches the remembered name or, while in a
            // room, the current room's name.
            bool selfCreated = roomName == MorePlayersSimplePlugin.SelfCreatedRoomName;
            if (!selfCreated && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                selfCreated = roomName == PhotonNetwork.CurrentRoom.Name;
            if (selfCreated)
            {
                FieldInfo maxField = _room.GetType().GetField("maxPlayers", BindingFlags.Public | BindingFlags.Instance);
                if (maxField != null)
                    maxField.SetValue(_room, MorePlayersSimplePlugin.MaxPlayersPublic.Value);
            }
            // Always returns true, so the original method builds the element from the possibly
            // edited room object.
            return true;
        }
    }
}
