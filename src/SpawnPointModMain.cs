/*
 * Connects the spawn manager to the mod loader: it initializes the manager once at startup, then
 * each frame makes sure the menu page exists and runs the manager's update.
 */
using BoneLib.BoneMenu;
using MelonLoader;
using SpawnPointMod;
using UnityEngine;

[assembly: MelonInfo(typeof(SpawnPointModMain), "SydaTor Spawn", "1.0.0", "SydaTor")]

namespace SpawnPointMod
{
    public class SpawnPointModMain : MelonMod
    {
        private static bool _boneMenuCreated;

        public override void OnInitializeMelon()
        {
            SpawnPointManager.Initialize();
            MelonLogger.Msg("SydaTor Spawn initialized");
        }

        public override void OnUpdate()
        {
            EnsureBoneMenu();
            SpawnPointManager.Update();
        }

        private static void EnsureBoneMenu()
        {
            if (_boneMenuCreated) return;
            // The root page can be null early on, so the check repeats each frame; the flag is set
            // before the page is built so the page is made only once.
            if (Page.Root == null) return;

            _boneMenuCreated = true;

            Page mod = Page.Root.CreatePage("SydaTor Spawn", Color.magenta);
            mod.CreateFunction("Set Spawn Here", Color.green, SpawnPointManager.SetSpawnHere);
            mod.CreateFunction("Teleport To Spawn", Color.cyan, SpawnPointManager.TeleportToSpawn);
            mod.CreateFunction("Clear Spawn", Color.red, SpawnPointManager.ClearSpawn);
            mod.CreateFunction("Spawn Info", Color.white, delegate
            {
                Menu.DisplayDialog("Spawn Point", SpawnPointManager.GetInfoText());
            });

            MelonLogger.Msg("SydaTor Spawn: BoneMenu page created");
        }
    }
}
