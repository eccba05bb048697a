/*
 * Harmony postfixes that adjust game behaviour while the shop is open. One forces the input check
 * to return false. Another unlocks and shows the cursor after every cursor handler update. Two
 * more add the shop button to the pause menu's main page, once when it starts and again each time
 * it is enabled. Both logging patches report only their first exception.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using TMPro;

namespace Summit_Supply_Shop
{
    internal sealed partial class ShopMenu : MonoBehaviour
    {
        private static partial class Patch_CanDoInput
        {
            /// <summary>
            /// Runs after the original method and overrides its result, so game input is blocked
            /// for as long as the shop is open.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                try
                {
                    if (IsOpen)
                        __result = false;
                }
                catch (Exception ex)
                {
                    if (_logged) return;
                    _logged = true;
                    Plugin.LogError("Input patch failed: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(CursorHandler), "Update")]
        private static class Patch_CursorHandler
        {
            private static bool _logged;

            /// <summary>
            /// Runs after each CursorHandler.Update, so it undoes any lock or hiding the handler
            /// applied in the same frame.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    if (!IsOpen) return;
                    if (Cursor.lockState != CursorLockMode.None)
                        Cursor.lockState = CursorLockMode.None;
                    if (!Cursor.visible)
                        Cursor.visible = true;
                }
                catch (Exception ex)
                {
                    if (_logged) return;
                    _logged = true;
                    Plugin.LogError("Cursor patch failed: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
        private static class Patch_PauseStart
        {
            private static void Postfix(PauseMenuMainPage __instance)
            {
                InjectPauseButton(__instance);
            }
        }

        /// <summary>
        /// Runs on every enable as well as on Start, so InjectPauseButton is called more than once
        /// for the same page.
        /// </summary>
        [HarmonyPatch(typeof(PauseMenuMainPage), "OnEnable")]
        private static class Patch_PauseEnable
        {
            private static void Postfix(PauseMenuMainPage __instance)
            {
                InjectPauseButton(__instance);
            }
        }

        private enum ShopFrame
        {
            None,
            Overlay,
            PhoneWide,
            PhoneTall,
        }
    }
}
