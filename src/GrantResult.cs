/*
 * Lists the possible outcomes of a grant: it failed, or the item went to a pocket, the backpack,
 * or was dropped.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;
using Zorro.Core.CLI;
using TMPro;
using Object = UnityEngine.Object;

namespace Summit_Supply_Shop
{
    internal enum GrantResult
    {
        Failed,
        Pocket,
        Backpack,
        Dropped,
    }
}
