/*
 * Stand-in for the EOSExt EMP mod's player HUD handler, which these machines lack. The game's side
 * starts and ends a pulse with SetEMPed; the handler then answers IsEMPed() and shows or hides
 * every player's nav marker through ForPlayerNavMarker.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EOSExt.EMP.Impl.Handlers
{
    public sealed class EMPPlayerHudHandler
    {
        private bool _emped;

        public static EMPPlayerHudHandler Instance { get; } = new EMPPlayerHudHandler();

        public bool IsEMPed() => _emped;

        public void SetEMPed(bool emped)
        {
            _emped = emped;
            ForPlayerNavMarker(!emped);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForPlayerNavMarker(bool visible)
        {
            foreach (PlaceNavMarkerOnGO placer in Object.FindObjectsOfType<PlaceNavMarkerOnGO>())
                placer.SetMarkerVisible(visible);
        }
    }
}
