// The host's part, which BepInEx and the game play for the plug-in: it loads the plug-in as
// BepInEx does, builds a small lobby out of the stand-ins in stubs/, runs its frames, types its
// chat lines and tells what the lobby shows.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MoreSettings.Example
{
    /// <summary>
    /// Builds one fixed scene in its constructor and then drives it. Step feeds one input line and
    /// runs a frame, Frame runs the lobby's Update and ends the frame's key presses, and Describe
    /// reports the scene as text. Objects are registered in static members (LocalPlayer, the
    /// HudManager singleton, AmongUsClient.Instance), and the scene roots are static too, so a
    /// second Host adds to the same scene rather than starting fresh.
    /// </summary>
    public class Host
    {
        public readonly LobbyBehaviour Lobby;
        public readonly HudManager Hud;
        public readonly AmongUsClient Client;
        public readonly MapBehaviour Overlay;
        /// <summary>
        /// How many chat lines Describe has already reported, so each call prints only the lines
        /// added since the previous one.
        /// </summary>
        private int chatLinesTold;

        public Host()
        {
            // The loops below fix the order of the Lobby's children: 0 Table, 1 Balloons, 2
            // Background, 3 Floor, 4 Wardrobe, 5 Laptop, 6 TableStand. The GetChild(0) and
            // GetChild(4) calls rely on it, so inserting a child earlier would shift where Pizza
            // and Shadow land.
            Lobby = Make("Lobby", null).AddComponent<LobbyBehaviour>();
            foreach (string clutter in new[] { "Table", "Balloons", "Background" })
            {
                GameObject gameObject = Make(clutter, Lobby);
                gameObject.AddComponent<SpriteRenderer>();
                gameObject.AddComponent<Collider2D>();
            }
            Make("Pizza", Lobby.transform.GetChild(0)).AddComponent<SpriteRenderer>(); // on the Table
            foreach (string name in new[] { "Floor", "Wardrobe", "Laptop", "TableStand" })
            {
                Make(name, Lobby).AddComponent<SpriteRenderer>();
            }
            Make("Shadow", Lobby.transform.GetChild(4)).AddComponent<SpriteRenderer>(); // in the Wardrobe

            foreach (string name in new[] { "Player", "Player2", "Player3" })
            {
                GameObject player = Make(name, null);
                // All three players start at (0, 0, -1), the position the tests expect back after
                // returning to the lobby.
                player.transform.position = new Vector3(0f, 0f, -1f);
                player.AddComponent<SpriteRenderer>();
                var control = player.AddComponent<PlayerControl>();
                // ??= keeps an existing LocalPlayer, so only "Player" becomes local, and only when
                // none was set before, for example by an earlier Host.
                PlayerControl.LocalPlayer ??= control;
            }

            Hud = Make("Hud", null).AddComponent<HudManager>();
            // Registering the HUD in its singleton slot, and the client in AmongUsClient.Instance
            // below, lets code that reaches them through those static members find these objects.
            DestroyableSingleton<HudManager>.Instance = Hud;
            Hud.Chat = Make("Chat", Hud).AddComponent<ChatController>();
            Hud.TaskPanel = Make("TaskPanel", Hud).AddComponent<TaskPanelBehaviour>();
            Hud.ReportButton = Make("ReportButton", Hud).AddComponent<ReportButton>();
            Hud.MapButton = Make("MapButton", Hud).AddComponent<PassiveButton>();
            Hud.MapButton.gameObject.AddComponent<SpriteRenderer>();

            Client = Make("Client", null).AddComponent<AmongUsClient>();
            AmongUsClient.Instance = Client;
            Client.AmHost = true;
            // A ship's position in this list is its index in ShipPrefabs: Skeld 0, Mira 1, Polus
            // 2, Dleks 3, Airship 4, Fungle 5. Each lambda captures its own loop variable, and
            // every InstantiateAsync call runs Ship again, so each request builds a fresh ship.
            foreach (string ship in new[] { "Skeld", "Mira", "Polus", "Dleks", "Airship", "Fungle" })
            {
                Client.ShipPrefabs.Add(new AssetReference(() => Ship(ship)));
            }

            Overlay = Make("MapOverlay", null).AddComponent<MapBehaviour>();
            Overlay.gameObject.SetActive(false);
            // There is one overlay child per map but none for Dleks, so overlay indices match ship
            // indices only for Skeld, Mira and Polus (Airship is 3 here but 4 among ships).
            foreach (string ship in new[] { "Skeld", "Mira", "Polus", "Airship", "Fungle" })
            {
                Make(ship + "Map", Overlay);
            }
        }

        // As BepInEx's chainloader does: create the assembly's [BepInPlugin] class and call Load().
        public static void LoadPlugin(Assembly assembly)
        {
            // First throws InvalidOperationException when no type carries [BepInPlugin];
            // CreateInstance needs a public parameterless constructor, and the cast fails if the
            // class does not derive from BasePlugin.
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            ((BasePlugin)Activator.CreateInstance(type)).Load();
        }

        // "tab" presses Tab; any other line is typed into chat by the local player. Then a frame runs.
        public void Step(string line)
        {
            // Only the exact lowercase word counts as a key press; "Tab" or " tab" is typed into
            // chat like any other line.
            if (line == "tab")
            {
                Input.KeysDown.Add(KeyCode.Tab);
            }
            else
            {
                Hud.Chat.AddChat(PlayerControl.LocalPlayer, line);
            }
            Frame();
        }

        public void Frame()
        {
            Lobby.Update();
            // Clearing after Update makes a press last exactly one frame; without it Tab would
            // still read as down on every later frame.
            Input.KeysDown.Clear();
        }

        public string Describe()
        {
            GameObject map = Plugin.SpawnedMapObject;
            Transform player = PlayerControl.LocalPlayer.transform;
            var text = new StringBuilder();
            // Number uses the invariant culture, so a mirrored map prints "x scale -1" and
            // positions always use a dot as the decimal separator.
            text.AppendLine(map == null ? "map: none" : $"map: {map.name}, x scale {Number(map.transform.localScale.x)}");
            // FindObjectsOfType without includeInactive counts only players whose objects are
            // active, so deactivated players drop out of the count.
            text.AppendLine($"player at ({Number(player.position.x)}, {Number(player.position.y)}, {Number(player.position.z)}), " +
                $"sorting order {player.GetComponent<SpriteRenderer>().sortingOrder}; " +
                $"players: {UnityEngine.Object.FindObjectsOfType<PlayerControl>().Count()}");
            // Inactive objects are searched too, but only those whose own flag is off are listed;
            // a child hidden only because its parent is off does not appear.
            text.AppendLine("hidden: " + Names(Lobby.GetComponentsInChildren<Transform>(true).Where(t => !t.gameObject.activeSelf)));
            text.AppendLine("renderers off: " + Names(Lobby.GetComponentsInChildren<Renderer>(true).Where(r => !r.enabled)));
            text.AppendLine($"task panel {On(Hud.TaskPanel.gameObject.activeSelf)}, report button {On(Hud.ReportButton.gameObject.activeSelf)}, " +
                $"map button {On(Hud.MapButton.gameObject.activeSelf)}");
            // Only direct children of the overlay are considered, and the list is filled even
            // while the overlay itself is closed.
            text.AppendLine($"overlay {(Overlay.gameObject.activeSelf ? "open" : "closed")}, active: " +
                Names(Overlay.GetComponentsInChildren<Transform>(true).Where(t => t.parent == Overlay.transform && t.gameObject.activeSelf)));
            foreach (string line in Hud.Chat.Lines.Skip(chatLinesTold))
            {
                text.AppendLine("chat: " + line);
            }
            chatLinesTold = Hud.Chat.Lines.Count;
            return text.ToString();
        }

        private static GameObject Make(string name, Component parent)
        {
            var gameObject = new GameObject(name);
            if (parent != null) gameObject.transform.SetParent(parent.transform);
            return gameObject;
        }

        // A new instance of a ship: its status, its sound, an emergency button and a room not yet shown.
        private static GameObject Ship(string name)
        {
            // Each call makes new objects named after the ship, so "Polus" gives "PolusShip";
            // nothing is reused between calls.
            GameObject ship = Make(name + "Ship", null);
            ship.AddComponent<ShipStatus>();
            ship.AddComponent<AudioSource>();
            Make("EmergencyButton", ship.transform);
            Make("Cafeteria", ship.transform).SetActive(false);
            return ship;
        }

        private static string Names(System.Collections.Generic.IEnumerable<Component> components)
        {
            string names = string.Join(", ", components.Select(c => c.name));
            // An empty sequence joins to "", which is reported as "none".
            return names == "" ? "none" : names;
        }

        private static string On(bool on)
        {
            return on ? "on" : "off";
        }

        private static string Number(float value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
