// The host's part, as BepInEx and the game do it: load the plug-in on the manager object
// (Awake logs the report), tick a few frames, change one switch while it runs (hot reload),
// then quit (shutdown removes every patch). The working folder is the game folder: the
// .cfg it leaves under BepInEx/config is the user's to edit.
using BepInEx.Configuration;
using PeakSafeOptimizer;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
Plugin plugin = manager.AddComponent<Plugin>();
Tick(3);

ConfigEntry<bool> itemCollisionMode = plugin.Config.Bind("Scale", "ItemCollisionMode", true, "");
itemCollisionMode.Value = false;
Tick(1);
itemCollisionMode.Value = true;
Tick(1);

Object.Destroy(manager);

void Tick(int frames)
{
    for (int i = 0; i < frames; i++)
    {
        Time.frameCount++;
        Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
        Time.time += Time.deltaTime;
        Time.realtimeSinceStartup += Time.unscaledDeltaTime;
        manager.SendMessage("Update");
    }
}
