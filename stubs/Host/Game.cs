/*
 * Stand-in for the game's own types, which these machines lack: the nav-marker placer with its
 * nameplate chain, the player agent and manager, and the lobby's network players and slots.
 * UpdateName writes the native prefix, the name and, while extra info is visible, a line break and
 * the extra info into the nameplate text. Methods that Harmony patches are kept from inlining.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

public class PlaceNavMarkerOnGO : MonoBehaviour
{
    private string _name = "";
    private string _extraInfo = "";

    public PlaceNavMarkerOnGO(IntPtr pointer) : base(pointer) { }

    public Player.PlayerAgent m_player;
    public NavMarker m_marker;
    /// <summary>The game's own tag in front of a bot's name, empty for people.</summary>
    public string m_namePrefix = "";

    public bool ExtraInfoVisible { get; private set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(string name, string extraInfo)
    {
        _name = name;
        _extraInfo = extraInfo;
        Render();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMarkerVisible(bool visible) => m_marker.gameObject.SetActive(visible);

    public void SetExtraInfoVisible(bool visible)
    {
        ExtraInfoVisible = visible;
        Render();
    }

    private void Render()
    {
        bool extra = ExtraInfoVisible && !string.IsNullOrEmpty(_extraInfo);
        m_marker.m_playerNameSubObj.m_text.text = m_namePrefix + _name + (extra ? "\n" + _extraInfo : "");
    }
}

public class NavMarker : MonoBehaviour
{
    public NavMarker(IntPtr pointer) : base(pointer) { }

    public NavMarkerComponent m_playerNameSubObj;
}

public class NavMarkerComponent : MonoBehaviour
{
    public NavMarkerComponent(IntPtr pointer) : base(pointer) { }

    public TextMeshPro m_text;
}

namespace Player
{
    public class PlayerAgent : MonoBehaviour
    {
        public PlayerAgent(IntPtr pointer) : base(pointer) { }

        public SNetwork.SNet_Player Owner;
        public string PlayerName;

        public int PlayerSlotIndex => Owner == null ? -1 : Owner.PlayerSlotIndex();
    }

    public static class PlayerManager
    {
        public static PlayerAgent LocalAgent;

        public static bool IsLocalAgent(PlayerAgent agent) => agent != null && agent == LocalAgent;
    }
}

namespace SNetwork
{
    public class SNet_Player : Il2CppObjectBase
    {
        public SNet_Player() : base(IL2CPP.NewObject()) { }

        public string NickName;
        public ulong Lookup;
        public Color PlayerColor;

        /// <summary>The player's position in the lobby's slots, or -1 while it holds none.</summary>
        public int PlayerSlotIndex() => SNet.Slots.SlottedPlayers.IndexOf(this);
    }

    public sealed class SNet_SlotManager
    {
        public readonly Il2CppSystem.Collections.Generic.List<SNet_Player> SlottedPlayers =
            new Il2CppSystem.Collections.Generic.List<SNet_Player>();
    }

    public static class SNet
    {
        public static SNet_SlotManager Slots { get; } = new SNet_SlotManager();
    }
}
