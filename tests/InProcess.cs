using BepInEx;
using Photon.Pun;
using Summit_Supply_Shop;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// For rule tests that call the plug-in's classes directly, in this process: a game folder for
    /// its files, and on demand a fresh example world in a room of one, without the plug-in loaded.
    /// Static plug-in state lives on between such tests, so each one makes its own wallets and items.
    /// </summary>
    internal static class InProcess
    {
        static InProcess()
        {
            Paths.SetGame(Game.NewDir(), "PEAK.exe");
        }

        public static void Files() { }

        public static Example.World World()
        {
            Files();
            Engine.Reset();
            PhotonNetwork.Reset();
            var world = new Example.World();
            world.Start();
            world.LoadItemDatabase();
            PhotonNetwork.ConnectOffline("Me", "user-me");
            Engine.RunFrame();
            ItemCatalog.TryRefresh();
            return world;
        }
    }
}
