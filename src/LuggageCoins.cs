/*
 * Keeps a per-scene set of paid luggage ids that both the claim path and the host's delayed
 * fallback check. Whichever path reaches HostPay first pays, and the other is dropped. Initialize
 * subscribes once. ClearSceneState empties the set so ids do not carry into the next scene.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Summit_Supply_Shop
{
    // Pays coins when a luggage is opened, once per luggage.
    // The opening client claims the coins through GlobalEvents.OnLuggageOpened;
    // the host also patches OpenLuggageRPC and, after a short delay, pays the
    // nearest player if no claim arrived for that luggage.
    internal static class LuggageCoins
    {
        /// <summary>
        /// Gives the opener's claim time to reach the host before the fallback pays the nearest
        /// player.
        /// </summary>
        private const float FallbackDelaySeconds = 0.6f;
        /// <summary>
        /// Ids already paid in this scene; Add returning false is the duplicate check in HostPay.
        /// </summary>
        private static readonly HashSet<int> Paid = new HashSet<int>();
        private static bool _hooked;

        internal static void Initialize()
        {
            if (_hooked) return;
            try
            {
                GlobalEvents.OnLuggageOpened += OnLuggageOpened;
                // Set only after subscribing succeeds, so a failed hook is retried on the next
                // Initialize.
                _hooked = true;
            }
            catch (Exception e)
            {
                Plugin.LogError("Failed to hook luggage opening: " + e.Message);
            }
        }

        internal static void ClearSceneState()
        {
            Paid.Clear();
        }

        // Host-only. luggageId 0 means "unknown" and is paid unconditionally.
        internal static void HostPay(int actor, int luggageId)
        {
            if (!ShopNet.IsHost || actor <= 0) return;
            // Add both tests and records the id, so a second payment for the same luggage returns
            // here.
            if (luggageId != 0 && !Paid.Add(luggageId)) return;
            ShopNet.HostGrantLuggageCoins(actor);
        }

        private static void OnLuggageOpened(Luggage luggage, Character interactor)
        {
            try
            {
                // Every client sees the event, but only the opener's own client claims, so at most
                // one claim is sent.
                if (luggage == null || interactor == null || interactor != Character.localCharacter) return;
                ShopNet.ClaimLuggageCoins(LuggageId(luggage));
            }
            catch (Exception e)
            {
                Plugin.LogError("Luggage claim failed: " + e.Message);
            }
        }

        private static int LuggageId(Luggage luggage)
        {
            try
            {
                PhotonView view = luggage != null ? luggage.GetComponent<PhotonView>() : null;
                // A PhotonView's ViewID identifies the object across the network, so the host and
                // the claiming client agree on the id; the instance ID is only a fallback.
                if (view != null) return view.ViewID;
            }
            catch
            {
            }
            return luggage != null ? luggage.GetInstanceID() : 0;
        }

        // Nearest non-bot character within 6 units of the luggage.
        private static Character FindOpener(Luggage luggage)
        {
            if (luggage == null) return null;
            Character best = null;
            // The search starts at 6, so only characters strictly closer than that can win.
            float bestDistance = 6f;
            List<Character> all = Character.AllCharacters;
            if (all == null) return null;
            Vector3 position = luggage.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.isBot) continue;
                float distance = Vector3.Distance(c.Center, position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = c;
            }
            return best;
        }

        private static int ActorOf(Character character)
        {
            try
            {
                if (character != null && character.photonView != null && character.photonView.Owner != null)
                    return character.photonView.Owner.ActorNumber;
            }
            catch
            {
            }
            // 0 means no owner could be found; HostPay ignores actors of 0 or below.
            return 0;
        }

        [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
        private static class Patch_OpenLuggageRPC
        {
            /// <summary>
            /// Only the first failure is logged, so a recurring error does not flood the log on
            /// every opening.
            /// </summary>
            private static bool _logged;

            private static void Postfix(Luggage __instance)
            {
                try
                {
                    if (__instance == null || !ShopNet.IsHost) return;
                    int luggageId = LuggageId(__instance);
                    // If a claim has already paid this luggage, no fallback timer is started.
                    if (luggageId != 0 && Paid.Contains(luggageId)) return;
                    Luggage box = __instance;
                    ShopNet.RunAfter(FallbackDelaySeconds, () =>
                    {
                        // Checks again after the delay because the client's claim may have arrived
                        // meanwhile; an id of 0 always goes on to pay.
                        if (luggageId != 0 && Paid.Contains(luggageId)) return;
                        int actor = ActorOf(FindOpener(box));
                        if (actor > 0) HostPay(actor, luggageId);
                    });
                }
                catch (Exception e)
                {
                    if (!_logged)
                    {
                        _logged = true;
                        Plugin.LogError("Luggage coin patch failed: " + e.Message);
                    }
                }
            }
        }
    }
}
