/*
 * Tests the plug-in end to end through the example Host. The fixture loads it with console output
 * captured, builds the lobby and records its children's positions before anything moves. Each test
 * types lines with Step, runs extra frames with Frame, and checks the static Plugin fields, the
 * scene tree, the HUD and the chat lines. The constructor restores the shared state first: hosting
 * on, back to the lobby, overlay closed and chat emptied last, so the reset's own frame leaves no
 * lines behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MoreSettings;
using MoreSettings.Example;
using UnityEngine;
using Xunit;

// The plug-in is loaded once, as BepInEx does, into the example's one lobby; its state is static,
// so the tests share them, run one at a time and each starts from "/map lobby".
public class PluginTests : IClassFixture<PluginTests.Loaded>
{
    /// <summary>
    /// xUnit makes one Loaded for the whole class and passes it to each test's constructor.
    /// </summary>
    public class Loaded
    {
        public readonly string Log;
        public readonly Host Host;
        public readonly Vector3[] LobbyPositions;

        public Loaded()
        {
            var console = new StringWriter();
            TextWriter before = Console.Out;
            // Output is redirected only around Load and restored in finally even if Load throws,
            // so Log holds just what loading wrote.
            Console.SetOut(console);
            try
            {
                Host.LoadPlugin(Assembly.Load("MoreSettings"));
            }
            finally
            {
                Console.SetOut(before);
            }
            Log = console.ToString();
            Host = new Host();
            // Positions of the lobby's direct children in order, Table through TableStand, taken
            // before any map is spawned; BackToTheLobbyRestoresIt compares against them.
            LobbyPositions = Children(Host.Lobby.transform).Select(t => t.position).ToArray();
        }
    }

    private const string Tip = "<color=#00FF00>HOST TIP:</color>";
    private readonly Loaded loaded;
    private readonly Host host;

    public PluginTests(Loaded loaded)
    {
        this.loaded = loaded;
        host = loaded.Host;
        host.Client.AmHost = true;
        host.Step("/map lobby");
        host.Overlay.Close();
        host.Hud.Chat.Lines.Clear();
    }

    private static Transform[] Children(Transform parent)
    {
        return Enumerable.Range(0, parent.childCount).Select(parent.GetChild).ToArray();
    }

    private static GameObject Find(string name)
    {
        // Inactive objects are included so hidden clutter is found; First throws when the name is
        // absent and otherwise returns the earliest match in scene order.
        return UnityEngine.Object.FindObjectsOfType<Transform>(true).First(t => t.name == name).gameObject;
    }

    private static PlayerControl AddPlayer()
    {
        // A bare PlayerControl on a new root with no SpriteRenderer; it does not become
        // LocalPlayer, which the Host already set.
        return new GameObject("Guest").AddComponent<PlayerControl>();
    }

    [Fact]
    public void LoadLogsItsLineAndPatchesTheChat()
    {
        Assert.Contains("[Info   :MoreSettings] More Settings mod loaded successfully!", loaded.Log);
        host.Step("/map lobby");
        host.Step("hello");
        // A plain line from the local player still reaches the chat once the plug-in is loaded.
        Assert.Equal(new[] { "hello" }, host.Hud.Chat.Lines);
    }

    [Fact]
    public void HostTipComesOnceWhileHostingWithoutAMap()
    {
        host.Client.AmHost = false;
        // One frame while not hosting, then two while hosting, must give exactly one tip: it is
        // not repeated every frame.
        host.Frame();
        host.Client.AmHost = true;
        host.Frame();
        host.Frame();
        Assert.Single(host.Hud.Chat.Lines, line => line.StartsWith(Tip));

        // Dropping and regaining host status allows one more tip, so the count goes from 1 to 2.
        host.Client.AmHost = false;
        host.Frame();
        host.Client.AmHost = true;
        host.Frame();
        Assert.Equal(2, host.Hud.Chat.Lines.Count(line => line.StartsWith(Tip)));

        host.Client.AmHost = false;
        host.Frame();
        host.Client.AmHost = true;
        // With a map switched in, regaining host status adds no tip and the count stays at 2.
        host.Step("/map polus");
        host.Frame();
        Assert.Equal(2, host.Hud.Chat.Lines.Count(line => line.StartsWith(Tip)));
    }

    [Fact]
    public void MapNamesSwitchToTheirIdsAndAreNotShown()
    {
        // Aliases and digits share an id, and lobby, none and off all give -1; "Polus ", with a
        // capital and a trailing space, must still give 2.
        var names = new (string Name, int Id)[]
        {
            ("skeld", 0), ("0", 0), ("normal", 0), ("reversed", 3), ("revskeld", 3), ("3", 3), ("rev", 3),
            ("dleks", 3), ("lobby", -1), ("mira", 1), ("mirahq", 1), ("1", 1), ("none", -1), ("Polus ", 2),
            ("2", 2), ("off", -1), ("airship", 4), ("4", 4), ("fungle", 5), ("5", 5),
        };
        foreach (var (name, id) in names)
        {
            host.Step("/map " + name);
            Assert.Equal(id, Plugin.ActivePhysicalMapId);
            // A ship object must exist exactly when the id is not -1: none after "off", one after
            // "4".
            Assert.Equal(id != -1, Plugin.SpawnedMapObject != null);
        }
        Assert.Empty(host.Hud.Chat.Lines);
    }

    [Fact]
    public void UnknownNamesAreSwallowedAndOtherLinesShownWithoutSwitching()
    {
        host.Step("/map mira");
        GameObject ship = Plugin.SpawnedMapObject;
        // An unknown name and a bare "/map" are both kept out of chat and leave Mira in place.
        host.Step("/map moon");
        host.Step("/map");
        Assert.Empty(host.Hud.Chat.Lines);

        host.Step("hello");
        // The same command from a player other than the local one is shown as ordinary chat and
        // switches nothing; AddChat runs no frame, so Frame follows.
        host.Hud.Chat.AddChat(AddPlayer(), "/map polus");
        host.Frame();
        Assert.Equal(new[] { "hello", "/map polus" }, host.Hud.Chat.Lines);
        Assert.Equal(1, Plugin.ActivePhysicalMapId);
        Assert.Same(ship, Plugin.SpawnedMapObject);
    }

    [Fact]
    public void SwitchingSpawnsOneCleanedShip()
    {
        host.Step("/map polus");
        GameObject ship = Plugin.SpawnedMapObject;
        Assert.Equal("PolusShip", ship.name);
        // Host.Ship built the ship with a ShipStatus, an AudioSource, an EmergencyButton and an
        // inactive Cafeteria; after switching the status is gone, the sound is off and only the
        // Cafeteria remains, now active.
        Assert.Null(ship.GetComponent<ShipStatus>());
        Assert.False(ship.GetComponent<AudioSource>().enabled);
        Assert.Equal(new[] { "Cafeteria" }, Children(ship.transform).Select(t => t.name));
        Assert.True(Children(ship.transform)[0].gameObject.activeSelf);

        host.Step("/map dleks");
        // Dleks is the Skeld ship mirrored: the same name with an x scale of -1.
        Assert.Equal("SkeldShip", Plugin.SpawnedMapObject.name);
        Assert.Equal(-1f, Plugin.SpawnedMapObject.transform.localScale.x);
        // Exactly one ship remains in the scene, inactive objects included, so the Polus ship was
        // removed when Dleks replaced it.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(true), t => t.name.EndsWith("Ship"));
        Assert.Equal(new[] { "SkeldMap" }, Children(host.Overlay.transform).Where(t => t.gameObject.activeSelf).Select(t => t.name));
    }

    [Fact]
    public void SwitchingHidesTheLobbyAndPlacesThePlayer()
    {
        AddPlayer();
        host.Step("/map polus");
        // Expected Polus spawn; the stations go 1.2 further along x, at (17.8, -2, -1), compared
        // exactly.
        var spawn = new Vector3(16.6f, -2f, -1f);

        foreach (string clutter in new[] { "Table", "Balloons", "Background" })
        {
            Assert.False(Find(clutter).activeSelf);
            Assert.Contains(Find(clutter), Plugin.CachedLobbyClutter);
        }
        // The floor stays active but its renderer is off.
        Assert.False(Find("Floor").GetComponent<Renderer>().enabled);
        foreach (string station in new[] { "Wardrobe", "Laptop" })
        {
            Assert.True(Find(station).activeSelf);
            Assert.Equal(spawn + new Vector3(1.2f, 0f, 0f), Find(station).transform.position);
            var renderer = Find(station).GetComponent<Renderer>();
            Assert.True(renderer.enabled);
            Assert.Equal(("Players", 2000), (renderer.sortingLayerName, renderer.sortingOrder));
        }

        Assert.Equal(spawn, PlayerControl.LocalPlayer.transform.position);
        // The player's order 2500 draws above the stations' 2000.
        Assert.Equal(2500, PlayerControl.LocalPlayer.GetComponent<SpriteRenderer>().sortingOrder);
        // Player2, Player3 and the guest are no longer among the active PlayerControls; only the
        // local player is.
        Assert.Equal(new[] { PlayerControl.LocalPlayer }, UnityEngine.Object.FindObjectsOfType<PlayerControl>());
        Assert.Equal(new[] { "PolusMap" }, Children(host.Overlay.transform).Where(t => t.gameObject.activeSelf).Select(t => t.name));
    }

    [Fact]
    public void BackToTheLobbyRestoresIt()
    {
        host.Step("/map polus");
        host.Step("/map lobby");

        // Returning must undo every step: no ship anywhere, lobby children active with renderers
        // and colliders on and back at their recorded positions, the player at (0, 0, -1), every
        // overlay map active.
        Assert.Null(Plugin.SpawnedMapObject);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(true), t => t.name.EndsWith("Ship"));
        Assert.All(Children(host.Lobby.transform), t => Assert.True(t.gameObject.activeSelf));
        Assert.All(host.Lobby.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.All(host.Lobby.GetComponentsInChildren<Collider2D>(true), c => Assert.True(c.enabled));
        Assert.Equal(loaded.LobbyPositions, Children(host.Lobby.transform).Select(t => t.position));
        Assert.Equal(new Vector3(0f, 0f, -1f), PlayerControl.LocalPlayer.transform.position);
        Assert.All(Children(host.Overlay.transform), t => Assert.True(t.gameObject.activeSelf));

        // A later lobby, as after a match: its own stations go back too.
        var nextLobby = new GameObject("NextLobby").AddComponent<LobbyBehaviour>();
        var laptop = new GameObject("Laptop").transform;
        laptop.SetParent(nextLobby.transform);
        laptop.position = new Vector3(3f, 1f, 0f);
        // Switches a second lobby to Polus (2) and back; its Laptop must return to (3, 1, 0).
        // Destroy removes NextLobby so later Find calls do not meet its Laptop.
        LobbyUpdatePatch.SwitchMapScenery(nextLobby, 2);
        LobbyUpdatePatch.SwitchMapScenery(nextLobby, -1);
        UnityEngine.Object.Destroy(nextLobby.gameObject);
        Assert.Equal(new Vector3(3f, 1f, 0f), laptop.position);
    }

    [Fact]
    public void HudFollowsTheMapEachFrame()
    {
        HudManager hud = host.Hud;
        foreach (bool map in new[] { true, false })
        {
            // Each pass first sets every HUD piece opposite to what the frame should leave, and
            // the chat off, so the assertions show that the frame set them.
            hud.TaskPanel.gameObject.SetActive(!map);
            hud.ReportButton.gameObject.SetActive(map);
            hud.Chat.gameObject.SetActive(false);
            hud.MapButton.gameObject.SetActive(!map);
            hud.MapButton.enabled = !map;
            hud.MapButton.GetComponent<SpriteRenderer>().enabled = !map;
            host.Step(map ? "/map polus" : "/map lobby");

            Assert.Equal(map, hud.TaskPanel.gameObject.activeSelf);
            Assert.Equal(!map, hud.ReportButton.gameObject.activeSelf);
            Assert.True(hud.Chat.gameObject.activeSelf);
            Assert.Equal(map, hud.MapButton.gameObject.activeSelf);
            Assert.Equal(map, hud.MapButton.enabled);
            Assert.Equal(map, hud.MapButton.GetComponent<SpriteRenderer>().enabled);
            if (map)
            {
                // A Table shown again after the switch is hidden on the next frame, so hiding is
                // repeated each frame.
                Find("Table").SetActive(true);
                host.Frame();
                Assert.False(Find("Table").activeSelf);
            }
        }
    }

    [Fact]
    public void TabTogglesTheOverlayOnlyWithAMap()
    {
        // Without a map, Tab leaves the overlay closed; with one, each press toggles it.
        host.Step("tab");
        Assert.False(host.Overlay.gameObject.activeSelf);

        host.Step("/map polus");
        host.Step("tab");
        Assert.True(host.Overlay.gameObject.activeSelf);
        host.Step("tab");
        Assert.False(host.Overlay.gameObject.activeSelf);
    }

    [Fact]
    public void HidingKeepsProtectedSubtreesAndStopsAtHiddenClutter()
    {
        host.Step("/map polus");

        // TableStand stays shown. Shadow, inside the still-active Wardrobe, is hidden and cached,
        // while Pizza under the hidden Table keeps its own flag and is not cached.
        Assert.True(Find("TableStand").activeSelf);
        Assert.False(Find("Shadow").activeSelf);
        Assert.Contains(Find("Shadow"), Plugin.CachedLobbyClutter);
        Assert.True(Find("Pizza").activeSelf);
        Assert.DoesNotContain(Find("Pizza"), Plugin.CachedLobbyClutter);
    }
}
