/*
 * Turns the lobby on this client into a chosen ship map, driven by local chat commands. A Harmony
 * prefix on ChatController.AddChat catches the local player's "/map" messages, turns the argument
 * into a map id and passes it to SwitchMapScenery. That method spawns the ship prefab, hides lobby
 * clutter and moves the player and stations, and it saves positions and sorting so that the id -1
 * can undo it. A postfix on LobbyBehaviour.Update then runs each frame, treating a non-null
 * Plugin.SpawnedMapObject as the sign that a map is shown. State is shared through Plugin's static
 * fields and two static dictionaries on the patch class.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace MoreSettings
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// The id last passed to SwitchMapScenery, with -1 meaning the plain lobby. It is written
        /// before that method does anything else, so it holds the requested id even when no prefab
        /// could be spawned.
        /// </summary>
        public static int ActivePhysicalMapId = -1;
        /// <summary>
        /// The one shared flag for "a map is shown": the Update postfix reads non-null as
        /// mapIsActive. SwitchMapScenery releases or destroys the old instance and nulls this
        /// before it spawns the next one.
        /// </summary>
        public static GameObject SpawnedMapObject = null;
        /// <summary>
        /// Objects that HideLobbyClutterRecursive turned off. The postfix turns them off again each
        /// frame while a map exists, and the -1 path turns them back on and empties the list.
        /// </summary>
        public static List<GameObject> CachedLobbyClutter = new List<GameObject>();
        /// <summary>
        /// Keeps the host tip to one message per stretch of time without a map. It is reset only
        /// while the player is not host and no map is shown.
        /// </summary>
        public static bool HasShownHostTip = false;

        public override void Load()
        {
            // PatchAll applies every [HarmonyPatch] class in this assembly, so both the Update
            // postfix and the AddChat prefix become active here.
            var harmony = new Harmony(PluginInfo.PLUGIN_GUID);
            harmony.PatchAll();
            Log.LogInfo("More Settings mod loaded successfully!");
        }
    }
    /// <summary>
    /// The postfix runs after every LobbyBehaviour.Update call, so all the work below repeats once
    /// per frame while a lobby exists.
    /// </summary>
    [HarmonyPatch(typeof(LobbyBehaviour), "Update")]
    public static class LobbyUpdatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(LobbyBehaviour __instance)
        {
            if (__instance == null) return;

            // Every branch below keys off this single value, so spawning or clearing
            // SpawnedMapObject flips the HUD, clutter and player handling on the next frame.
            bool mapIsActive = (Plugin.SpawnedMapObject != null);
            
            // A host with no map gets the tip once. When the player is not host and no map is
            // shown, the flag resets, so a player who later becomes host sees the tip again. While
            // a map is shown the flag is left as it is.
            if (!mapIsActive && AmongUsClient.Instance != null && AmongUsClient.Instance.AmHost)
            {
                if (!Plugin.HasShownHostTip && DestroyableSingleton<HudManager>.Instance != null && 
                    DestroyableSingleton<HudManager>.Instance.Chat != null && 
                    PlayerControl.LocalPlayer != null)
                {
                    // The tip is sent as the local player, so it passes through
                    // ChatControllerAddChatPatch. It starts with "<color", not "/map", so the
                    // prefix returns true and the message is shown.
                    DestroyableSingleton<HudManager>.Instance.Chat.AddChat(PlayerControl.LocalPlayer, 
                        "<color=#00FF00>HOST TIP:</color> Type <color=#FFFF00>/map skeld</color>, <color=#FFFF00>reversed</color> (or <color=#FFFF00>dleks</color>), <color=#FFFF00>mira</color>, <color=#FFFF00>polus</color>, <color=#FFFF00>airship</color>, <color=#FFFF00>fungle</color>, or <color=#FFFF00>lobby</color> in chat to change the map background!", true);
                    
                    Plugin.HasShownHostTip = true;
                }
            }
            else if (!mapIsActive)
            {
                Plugin.HasShownHostTip = false;
            }
            // An object is turned off again only when neither it nor any ancestor has a protected
            // name. Clutter cached from inside a protected container is therefore left active
            // here.
            if (mapIsActive && Plugin.CachedLobbyClutter.Count > 0)
            {
                foreach (var obj in Plugin.CachedLobbyClutter)
                {
                    // Only deactivate if active and NOT a protected system component hierarchy
                    if (obj != null && obj.activeSelf && !IsProtectedHierarchy(obj.transform))
                    {
                        obj.SetActive(false);
                    }
                }

                // Remove other players from the lobby (not fully starting match)
                var players = UnityEngine.Object.FindObjectsOfType<PlayerControl>();
                // This runs every frame while a map is shown, so any PlayerControl that appears
                // later, apart from the local one, is destroyed in this client's scene on the next
                // frame.
                foreach (var p in players)
                {
                    if (p != null && p != PlayerControl.LocalPlayer)
                    {
                        UnityEngine.Object.Destroy(p.gameObject);
                    }
                }
            }

            // Dynamically set HUD elements
            if (DestroyableSingleton<HudManager>.Instance != null)
            {
                // Task Bar / Credits
                if (DestroyableSingleton<HudManager>.Instance.TaskPanel != null)
                {
                    // The task panel and the map button show only with a map, and the report
                    // button only without one. The chat object is forced on in both cases so that
                    // "/map lobby" can always be typed.
                    DestroyableSingleton<HudManager>.Instance.TaskPanel.gameObject.SetActive(mapIsActive);
                }

                // Report Button
                if (DestroyableSingleton<HudManager>.Instance.ReportButton != null)
                {
                    DestroyableSingleton<HudManager>.Instance.ReportButton.gameObject.SetActive(!mapIsActive);
                }

                // Chat Bubble
                if (DestroyableSingleton<HudManager>.Instance.Chat != null && DestroyableSingleton<HudManager>.Instance.Chat.gameObject != null)
                {
                    // Always show chat so the user can type /map changes
                    DestroyableSingleton<HudManager>.Instance.Chat.gameObject.SetActive(true);
                }

                // Map Button - ONLY active and visible when a map background is spawned
                if (DestroyableSingleton<HudManager>.Instance.MapButton != null)
                {
                    DestroyableSingleton<HudManager>.Instance.MapButton.gameObject.SetActive(mapIsActive);
                    // Both the GameObject and the button component are switched, and each
                    // SpriteRenderer below it as well, including inactive ones, so the icon also
                    // disappears when no map is shown.
                    DestroyableSingleton<HudManager>.Instance.MapButton.enabled = mapIsActive;

                    var renderers = DestroyableSingleton<HudManager>.Instance.MapButton.GetComponentsInChildren<SpriteRenderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r != null)
                        {
                            r.enabled = mapIsActive;
                        }
                    }
                }
                
                // Toggle any map button objects found anywhere in the HUD hierarchy
                SetMapButtonsActive(DestroyableSingleton<HudManager>.Instance.transform, mapIsActive);
            }
            // Tab works only while a map is spawned. FindObjectsOfType with true also returns
            // inactive MapBehaviour objects, which is what lets a closed overlay be found and
            // shown.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Only toggle the map overlay while a map background is spawned
                if (Plugin.SpawnedMapObject != null)
                {
                    var maps = UnityEngine.Object.FindObjectsOfType<MapBehaviour>(true);
                    foreach (var m in maps)
                    {
                        if (m != null)
                        {
                            try
                            {
                                // activeSelf picks the toggle direction: open overlays are closed
                                // and closed ones are shown with default MapOptions.
                                if (m.gameObject.activeSelf)
                                {
                                    m.Close();
                                }
                                else
                                {
                                    // If Close or Show throws, one more Show is tried, and any
                                    // second exception is swallowed, so a faulty overlay never
                                    // stops the postfix.
                                    m.Show(new MapOptions());
                                }
                            }
                            catch 
                            {
                                // Fallback safety
                                try { m.Show(new MapOptions()); } catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first over every descendant of parent. Names are lower-cased, then matched by the
        /// substrings "mapbutton" or "map_button", or by exact equality with "map". For example,
        /// "MapButton" matches but "MapRoom" does not.
        /// </summary>
        private static void SetMapButtonsActive(Transform parent, bool active)
        {
            if (parent == null) return;

            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child == null) continue;

                string name = child.name.ToLower();
                if (name.Contains("mapbutton") || name == "map" || name.Contains("map_button"))
                {
                    // Besides the GameObject, the Button's interactable flag and every Image and
                    // SpriteRenderer below it are set, including inactive ones.
                    child.gameObject.SetActive(active);
                    var btn = child.GetComponent<UnityEngine.UI.Button>();
                    if (btn != null) btn.interactable = active;

                    // Hide icons inside
                    var images = child.GetComponentsInChildren<UnityEngine.UI.Image>(true);
                    foreach (var img in images)
                    {
                        if (img != null) img.enabled = active;
                    }
                    var spriteRenderers = child.GetComponentsInChildren<SpriteRenderer>(true);
                    foreach (var sr in spriteRenderers)
                    {
                        if (sr != null) sr.enabled = active;
                    }
                }

                if (child.childCount > 0)
                {
                    // Matched children are searched too, so a map button nested inside another map
                    // button is switched as well.
                    SetMapButtonsActive(child, active);
                }
            }
        }

        /// <summary>
        /// Returns true when t or any ancestor has one of the listed substrings in its lower-cased
        /// name, and false once it passes the root, whose parent is null. Matching is by substring,
        /// so a name such as "Building" counts because it contains "ui".
        /// </summary>
        private static bool IsProtectedHierarchy(Transform t)
        {
            if (t == null) return false;
            string name = t.name.ToLower();
            // Keep critical lobby functionality + UI stand + elements alive
            if (name.Contains("wardrobe") || name.Contains("laptop") || name.Contains("computer") || 
                name.Contains("setting") || name.Contains("customization") || name.Contains("cosmetic") || 
                name.Contains("stand") || name.Contains("button") || name.Contains("ui") || name.Contains("chat") || 
                name.Contains("canvas") || name.Contains("hud") || name.Contains("menu") || name.Contains("hat") || 
                name.Contains("skin") || name.Contains("pet") || name.Contains("map"))
                return true;
                
            return IsProtectedHierarchy(t.parent);
        }

        /// <summary>
        /// The same name test as IsProtectedHierarchy, but it searches downward through t and all
        /// its descendants instead of up through its parents.
        /// </summary>
        private static bool ContainsProtectedChild(Transform t)
        {
            if (t == null) return false;
            string name = t.name.ToLower();
            if (name.Contains("wardrobe") || name.Contains("laptop") || name.Contains("computer") || 
                name.Contains("setting") || name.Contains("customization") || name.Contains("cosmetic") || 
                name.Contains("stand") || name.Contains("button") || name.Contains("ui") || name.Contains("chat") || 
                name.Contains("canvas") || name.Contains("hud") || name.Contains("menu") || name.Contains("hat") || 
                name.Contains("skin") || name.Contains("pet") || name.Contains("map"))
                return true;
                
            for (int i = 0; i < t.childCount; i++)
            {
                if (ContainsProtectedChild(t.GetChild(i))) return true;
            }
            return false;
        }

        // Run-time swaps the physical visual background scenery in the lobby screen
        public static void SwitchMapScenery(LobbyBehaviour lobby, int targetMapId)
        {
            // The id is stored and the overlays are synced before anything else, so both happen
            // even when the lobby is null or no prefab is found. Positions are cached before any
            // child is moved, because the restore below only works for children recorded here.
            Plugin.ActivePhysicalMapId = targetMapId;

            // sync UI
            UpdateMapOverlays(targetMapId);

            // Cache original positions of lobby and children so we can restore them correctly if
            // moved. A child is cached the first time it is seen, so a later lobby is cached too.
            if (lobby != null)
            {
                for (int i = 0; i < lobby.transform.childCount; i++)
                {
                    var child = lobby.transform.GetChild(i);
                    if (child != null && !originalPositions.ContainsKey(child))
                    {
                        originalPositions[child] = child.position;
                    }
                }
            }

            // Remove the previously spawned map
            if (Plugin.SpawnedMapObject != null)
            {
                // Releasing the Addressables instance frees its handle and destroys it. Destroy is
                // for an instance that Addressables does not track.
                if (!UnityEngine.AddressableAssets.Addressables.ReleaseInstance(Plugin.SpawnedMapObject))
                {
                    UnityEngine.Object.Destroy(Plugin.SpawnedMapObject);
                }
                // Cleared in every case, so the -1 path and a failed spawn both leave the postfix
                // seeing no map.
                Plugin.SpawnedMapObject = null;
            }

            // -1 reset original lobby
            if (targetMapId == -1)
            {
                // The -1 path undoes the switch in order: it re-activates the cached clutter,
                // re-enables every renderer and collider under the lobby, activates each direct
                // child and puts it back at its cached position, moves the player, and then
                // restores the saved sorting.
                foreach (var clutter in Plugin.CachedLobbyClutter)
                {
                    if (clutter != null) clutter.SetActive(true);
                }
                Plugin.CachedLobbyClutter.Clear();

                // Re-enable all lobby renderers
                if (lobby != null)
                {
                    var renderers = lobby.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r != null) r.enabled = true;
                    }
                    var colliders = lobby.GetComponentsInChildren<Collider2D>(true);
                    foreach (var c in colliders)
                    {
                        if (c != null) c.enabled = true;
                    }
                }

                // Restore lobby position and children
                for (int i = 0; i < lobby.transform.childCount; i++)
                {
                    var child = lobby.transform.GetChild(i);
                    if (child != null && child.gameObject != null)
                    {
                        child.gameObject.SetActive(true);
                        if (originalPositions.ContainsKey(child))
                        {
                            child.position = originalPositions[child];
                        }
                    }
                }

                // Restore local player position to lobby default
                if (PlayerControl.LocalPlayer != null)
                {
                    // The player is placed at a fixed (0, 0, -1) rather than at a saved position.
                    PlayerControl.LocalPlayer.transform.position = new Vector3(0, 0, -1);
                }

                // Put back the sorting layers and orders that the switches changed
                foreach (var sorting in originalSorting)
                {
                    // A renderer destroyed since it was saved compares equal to null under Unity's
                    // rules and is skipped.
                    if (sorting.Key == null) continue;
                    sorting.Key.sortingLayerName = sorting.Value.Layer;
                    sorting.Key.sortingOrder = sorting.Value.Order;
                }
                originalSorting.Clear();
                return;
            }

            // Find Map Config mapping (AmongUsClient.ShipPrefabs)
            int actualIndex = targetMapId == 3 ? 0 : targetMapId;
            // Map id 3 reuses prefab index 0 and mirrors it. For example, "/map dleks" gives 3,
            // then index 0 and flipX true. Every other id is used as the index directly.
            bool flipX = (targetMapId == 3);

            GameObject spawnedMap = null;
            if (AmongUsClient.Instance != null)
            {
                // An index outside ShipPrefabs leaves spawnedMap null. The lobby is still hidden
                // and the player moved below, but the postfix sees no map.
                if (actualIndex >= 0 && actualIndex < AmongUsClient.Instance.ShipPrefabs.Count)
                {
                    var assetRef = AmongUsClient.Instance.ShipPrefabs[actualIndex];
                    // WaitForCompletion blocks this call until the Addressables instance exists,
                    // so the rest of the method can work on it in the same frame.
                    spawnedMap = assetRef.InstantiateAsync(Vector3.zero, Quaternion.identity).WaitForCompletion();
                }
            }

            if (spawnedMap != null)
            {
                Plugin.SpawnedMapObject = spawnedMap;

                // Apply horizontal flip scaling transformation for reversed variants
                if (flipX)
                {
                    // A negative x scale mirrors the whole ship left to right around its origin.
                    spawnedMap.transform.localScale = new Vector3(-1f, 1f, 1f);
                }

                // Remove ship status logic from the spawned map
                ShipStatus[] shipStatuses = spawnedMap.GetComponentsInChildren<ShipStatus>(true);
                foreach (var ss in shipStatuses)
                {
                    // Only the ShipStatus components are removed, and their GameObjects stay.
                    // Destroy takes effect at the end of the frame.
                    if (ss != null) UnityEngine.Object.Destroy(ss);
                }

                // Disable audio, vision and fog components
                var components = spawnedMap.GetComponentsInChildren<Component>(true);
                foreach (var comp in components)
                {
                    if (comp != null)
                    {
                        // Under IL2CPP each one comes back as a plain Component wrapper, so the type
                        // name is the game-side one, and enabled is set through a cast to Behaviour.
                        // Types are matched by substring on the type name, and a matched type that
                        // is not a Behaviour is left as it is.
                        string typeName = comp.GetIl2CppType().Name;
                        if (typeName.Contains("AudioSource") || typeName.Contains("Vision") || typeName.Contains("Fog"))
                        {
                            var behaviour = comp.TryCast<Behaviour>();
                            if (behaviour != null) behaviour.enabled = false;
                        }
                    }
                }

                // Safely destroy emergency and meeting buttons
                Transform[] allTransforms = spawnedMap.GetComponentsInChildren<Transform>(true);
                foreach (Transform t in allTransforms)
                {
                    if (t == null || t.gameObject == null) continue;

                    string objName = t.gameObject.name.ToLower();
                    // Any object whose name contains "emergency", "meeting" or "button" is
                    // destroyed, and every other object is activated. The array was collected
                    // beforehand and Destroy is deferred, so children of a destroyed object are
                    // still visited here but go away with their parent.
                    if (objName.Contains("emergency") || objName.Contains("meeting") || objName.Contains("button"))
                    {
                        UnityEngine.Object.Destroy(t.gameObject);
                    }
                    else
                    {
                        // Re-enable parent active states so map layers are visible in background
                        t.gameObject.SetActive(true);
                    }
                }
            }

            Vector3 playerSpawnPos;
            // A spawn point per map id: ids 0 and 3 share one, and id 4 and any unknown id use (0,
            // 0, -1). The stations below are placed 1.2 units to the right of this point.
            switch (targetMapId)
            {
                case 0: playerSpawnPos = new Vector3(0, 0.2f, -1f); break;
                case 3: playerSpawnPos = new Vector3(0, 0.2f, -1f); break;
                case 1: playerSpawnPos = new Vector3(-4.4f, 2.2f, -1f); break;
                case 2: playerSpawnPos = new Vector3(16.6f, -2f, -1f); break;
                case 4: playerSpawnPos = new Vector3(0, 0f, -1f); break;
                case 5: playerSpawnPos = new Vector3(-9.5f, 0.5f, -1f); break;
                default: playerSpawnPos = new Vector3(0, 0f, -1f); break;
            }

            // Hide lobby tables/benches
            Plugin.CachedLobbyClutter.Clear();
            // The cache is rebuilt on every switch. Objects hidden by an earlier switch are still
            // children of the lobby, so the walk finds and caches them again.
            HideLobbyClutterRecursive(lobby.transform);

            // Also disable any major background images/mask/background quads directly on LobbyBehaviour that aren't in our protected lists
            if (lobby != null)
            {
                // A renderer under a protected name, on itself or any ancestor, stays enabled.
                // Every other renderer under the lobby is turned off, which hides the lobby art
                // that is not listed as clutter.
                var renderers = lobby.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers)
                {
                    if (r != null)
                    {
                        if (IsProtectedHierarchy(r.transform))
                        {
                            r.enabled = true;
                        }
                        else
                        {
                            string nameLower = r.gameObject.name.ToLower();
                            if (nameLower.Contains("setting") || nameLower.Contains("menu") || nameLower.Contains("ui") || 
                                nameLower.Contains("chat") || nameLower.Contains("wardrobe") || nameLower.Contains("laptop") || 
                                nameLower.Contains("computer") || nameLower.Contains("customization") || nameLower.Contains("canvas") || 
                                nameLower.Contains("cosmetic") || nameLower.Contains("stand") || nameLower.Contains("button") || 
                                nameLower.Contains("map"))
                            {
                                r.enabled = true;
                            }
                            else
                            {
                                r.enabled = false;
                            }
                        }
                    }
                }
                // Colliders follow the same rule, so the player is not blocked by invisible lobby
                // geometry while the protected stations stay solid.
                var colliders = lobby.GetComponentsInChildren<Collider2D>(true);
                foreach (var c in colliders)
                {
                    if (c != null && c.gameObject != null)
                    {
                        if (IsProtectedHierarchy(c.transform))
                        {
                            c.enabled = true;
                        }
                        else
                        {
                            string nameLower = c.gameObject.name.ToLower();
                            if (nameLower.Contains("wardrobe") || nameLower.Contains("customization") || 
                                nameLower.Contains("laptop") || nameLower.Contains("computer") || 
                                nameLower.Contains("setting") || nameLower.Contains("button") || nameLower.Contains("stand") || 
                                nameLower.Contains("ui") || nameLower.Contains("chat") || nameLower.Contains("map"))
                            {
                                c.enabled = true;
                            }
                            else
                            {
                                c.enabled = false;
                            }
                        }
                    }
                }

                // Retain wardrobe and settings computer station structural Transform active states
                for (int i = 0; i < lobby.transform.childCount; i++)
                {
                    // Only the lobby's direct children with station names are moved. Several such
                    // children all go to the same point, for example (17.8, -2, -1) for Polus,
                    // whose spawn is (16.6, -2, -1).
                    Transform child = lobby.transform.GetChild(i);
                    if (child != null)
                    {
                        string childNameLower = child.name.ToLower();
                        if (childNameLower.Contains("wardrobe") || childNameLower.Contains("cosmetic") || childNameLower.Contains("stand") || 
                            childNameLower.Contains("laptop") || childNameLower.Contains("computer") || childNameLower.Contains("setting"))
                        {
                            child.gameObject.SetActive(true);
                            // Place the station beside the player spawn point
                            child.position = playerSpawnPos + new Vector3(1.2f, 0, 0);
                        }
                    }
                }

                // Ensure computer station canvas renderers and sprites remain visible
                var allTransforms = lobby.GetComponentsInChildren<Transform>(true);
                // Each matching transform is activated, and all renderers below it move to the
                // "Players" layer at order 2000. TryAdd keeps the first saved value, so a second
                // switch does not overwrite the true original with 2000.
                foreach (var t in allTransforms)
                {
                    if (t != null)
                    {
                        string tName = t.name.ToLower();
                        if (tName.Contains("wardrobe") || tName.Contains("cosmetic") || tName.Contains("stand") || 
                            tName.Contains("laptop") || tName.Contains("computer") || tName.Contains("setting") || 
                            tName.Contains("chat") || tName.Contains("ui") || tName.Contains("menu") || tName.Contains("map"))
                        {
                            t.gameObject.SetActive(true);
                            var childRenderers = t.GetComponentsInChildren<Renderer>(true);
                            foreach (var r in childRenderers)
                            {
                                if (r != null)
                                {
                                    r.enabled = true;
                                    // Move to foreground sorting order top layer to prevent occlusion or invisibility
                                    originalSorting.TryAdd(r, (r.sortingLayerName, r.sortingOrder));
                                    r.sortingLayerName = "Players";
                                    r.sortingOrder = 2000;
                                }
                            }
                        }
                    }
                }
            }

            // force move local player
            if (PlayerControl.LocalPlayer != null)
            {
                // The player is moved, every other PlayerControl is destroyed in this scene, and
                // the local sprites go to order 2500 so they draw above the stations at 2000.
                // Their earlier sorting is saved for the -1 path as well.
                PlayerControl.LocalPlayer.transform.position = playerSpawnPos;

                var allPlayers = UnityEngine.Object.FindObjectsOfType<PlayerControl>();
                foreach (var p in allPlayers)
                {
                    if (p != null && p != PlayerControl.LocalPlayer)
                    {
                        UnityEngine.Object.Destroy(p.gameObject);
                    }
                }

                var localPlayerRenderers = PlayerControl.LocalPlayer.GetComponentsInChildren<SpriteRenderer>(true);
                foreach (var r in localPlayerRenderers)
                {
                    if (r != null)
                    {
                        originalSorting.TryAdd(r, (r.sortingLayerName, r.sortingOrder));
                        r.sortingLayerName = "Players";
                        r.sortingOrder = 2500; // Top overlay order
                    }
                }
            }
        }

        /// <summary>
        /// For each child: if it or any descendant has a protected name, it is activated and
        /// searched. Otherwise, if its name has a clutter word, it is turned off and cached without
        /// searching deeper; failing both, the walk descends into it. Because the protected test
        /// comes first, a "Table" holding a "ChatStand" child stays visible.
        /// </summary>
        private static void HideLobbyClutterRecursive(Transform parent)
        {
            if (parent == null) return;

            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child == null || child.gameObject == null) continue;

                string name = child.gameObject.name.ToLower();

                if (ContainsProtectedChild(child))
                {
                    child.gameObject.SetActive(true);
                    HideLobbyClutterRecursive(child);
                    continue;
                }

                // Identify and prune away default bench, balloon, dropship, border, background, dark ambient, and shadow casing elements
                if (name.Contains("table") || name.Contains("pizza") || name.Contains("balloon") || name.Contains("chair") ||
                    name.Contains("dropship") || name.Contains("shuttle") || name.Contains("dropshipanim") ||
                    name.Contains("sidebar") || name.Contains("border") || name.Contains("background") || name.Contains("dark") ||
                    name.Contains("mask") || name.Contains("shadow") || name.Contains("lighting") || name.Contains("occlusion"))
                {
                    child.gameObject.SetActive(false);
                    Plugin.CachedLobbyClutter.Add(child.gameObject);
                }
                else
                {
                    HideLobbyClutterRecursive(child);
                }
            }
        }

        /// <summary>
        /// Only direct children of each MapBehaviour are considered, and only those whose names
        /// contain a map name are switched. isMatch decides whether each is shown. For id 4,
        /// "AirshipMap" is shown and "SkeldMap" hidden. For -1 the default arm is true, so all of
        /// them show.
        /// </summary>
        private static void UpdateMapOverlays(int mapId)
        {
            MapBehaviour[] mapBehaviours = UnityEngine.Object.FindObjectsOfType<MapBehaviour>(true);
            foreach (MapBehaviour map in mapBehaviours)
            {
                if (map == null) continue;
                Transform[] transforms = map.GetComponentsInChildren<Transform>(true);
                foreach (Transform t in transforms)
                {
                    if (t == null || t.parent != map.transform) continue;
                    string name = t.name.ToLower();

                    bool isMatch = mapId switch
                    {
                        0 => name.Contains("skeld") || (name.Contains("ship") && !name.Contains("airship")) || name.Contains("normal"),
                        3 => name.Contains("skeld") || (name.Contains("ship") && !name.Contains("airship")) || name.Contains("normal"),
                        1 => name.Contains("mira") || name.Contains("hq"),
                        2 => name.Contains("polus") || name.Contains("outpost"),
                        4 => name.Contains("airship"),
                        5 => name.Contains("fungle"),
                        _ => true
                    };

                    if (name.Contains("skeld") || name.Contains("mira") || name.Contains("polus") || name.Contains("airship") || name.Contains("fungle"))
                    {
                        t.gameObject.SetActive(isMatch);
                    }
                }
            }
        }

        /// <summary>
        /// Keyed by Transform, and filled by SwitchMapScenery once for each lobby child.
        /// </summary>
        private static Dictionary<Transform, Vector3> originalPositions = new Dictionary<Transform, Vector3>();

        /// <summary>
        /// The sorting layer and order that each renderer had before the switches moved it to the
        /// top. The -1 path puts them back and empties it.
        /// </summary>
        private static Dictionary<Renderer, (string Layer, int Order)> originalSorting = new Dictionary<Renderer, (string Layer, int Order)>();
    }
    /// <summary>
    /// Harmony prefix: returning false skips the original AddChat, so the message is not added to
    /// the chat.
    /// </summary>
    [HarmonyPatch(typeof(ChatController), "AddChat")]
    public static class ChatControllerAddChatPatch
    {
        /// <summary>
        /// Only the local player's own messages are checked. Chat from others always passes
        /// through.
        /// </summary>
        public static bool Prefix(PlayerControl sourcePlayer, string chatText)
        {
            // Local commands
            if (sourcePlayer == PlayerControl.LocalPlayer && !string.IsNullOrEmpty(chatText))
            {
                // The prefix test ignores case and needs no space, so "/mapskeld" and "/MAP  Polus
                // " both work: the text after the first four characters is trimmed and
                // lower-cased, giving "skeld" or "polus".
                if (chatText.StartsWith("/map", System.StringComparison.OrdinalIgnoreCase))
                {
                    string args = chatText.Length > 4 ? chatText.Substring(4).Trim().ToLower() : "";
                    // Every recognised word sets an id. A bare "/map", which leaves an empty
                    // argument, or an unknown word such as "/maps", falls to the else branch and
                    // only hides the message.
                    int targetMap = -1;

                    if (args == "skeld" || args == "0" || args == "normal")
                        targetMap = 0;
                    else if (args == "reversed" || args == "revskeld" || args == "3" || args == "rev" || args == "dleks")
                        targetMap = 3;
                    else if (args == "mira" || args == "mirahq" || args == "1")
                        targetMap = 1;
                    else if (args == "polus" || args == "2")
                        targetMap = 2;
                    else if (args == "airship" || args == "4")
                        targetMap = 4;
                    else if (args == "fungle" || args == "5")
                        targetMap = 5;
                    else if (args == "lobby" || args == "none" || args == "off")
                        targetMap = -1;
                    else
                    {
                        // Unknown argument: suppress the local message
                        return false;
                    }

                    // If no LobbyBehaviour is found, nothing changes, yet the command is still
                    // kept out of the chat.
                    LobbyBehaviour lobby = UnityEngine.Object.FindObjectOfType<LobbyBehaviour>();
                    if (lobby != null)
                    {
                        LobbyUpdatePatch.SwitchMapScenery(lobby, targetMap);
                    }

                    // Return false to prevent "/map" from showing up in normal chat
                    return false;
                }
            }

            // Always return true so chat continues displaying normally for anything else
            return true;
        }
    }
}
