/*
 * Ticks the add-on each frame: with the enabled setting missing or off it restores borrowed name
 * state and stops there; otherwise lobby, emp poll, emp guard install and markers run in that
 * order.
 */
using System;
using UnityEngine;

namespace SelroTra.HelldiversTag
{
    public sealed class TagDriver : MonoBehaviour
    {
        public TagDriver(IntPtr pointer) : base(pointer)
        {
        }

        private void Update()
        {
            try
            {
                if (Plugin.Enabled == null || !Plugin.Enabled.Value)
                {
                    Plugin.RestoreAllBorrowed();
                    return;
                }

                float now = Time.unscaledTime;
                Plugin.TickLobby();
                EmpBridge.Poll(now, true);
                Plugin.TryInstallEmpGuard(now);
                Plugin.TickMarkers(now, EmpBridge.IsEmped);
            }
            catch (Exception e)
            {
                Plugin.ReportDriverFailure(e);
                // Disabling the component stops Update after the first failure.
                enabled = false;
            }
        }
    }
}
