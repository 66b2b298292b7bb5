// Stand-in for the game's own classes that src/ uses: plain components with only the members that
// the plug-in reads, calls or patches, plus the few that a host needs (marked "Host:").
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class PlayerControl : MonoBehaviour
{
    public static PlayerControl LocalPlayer;
}

public class LobbyBehaviour : MonoBehaviour
{
    // The engine calls it once a frame; the plug-in patches it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

public class AmongUsClient : MonoBehaviour
{
    public static AmongUsClient Instance;

    public bool AmHost;

    public List<AssetReference> ShipPrefabs = new List<AssetReference>();
}

public class DestroyableSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance;
}

public class HudManager : DestroyableSingleton<HudManager>
{
    public ChatController Chat;

    public TaskPanelBehaviour TaskPanel;

    public ReportButton ReportButton;

    public PassiveButton MapButton;
}

public class ChatController : MonoBehaviour
{
    // Host: the lines that the chat has shown.
    public readonly List<string> Lines = new List<string>();

    // The plug-in patches it; Harmony binds the prefix's parameters by these names.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddChat(PlayerControl sourcePlayer, string chatText, bool censor = true)
    {
        Lines.Add(chatText);
    }
}

public class TaskPanelBehaviour : MonoBehaviour
{
}

public class ReportButton : MonoBehaviour
{
}

public class PassiveButton : MonoBehaviour
{
}

public class MapOptions
{
}

public class MapBehaviour : MonoBehaviour
{
    public void Show(MapOptions opts)
    {
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }
}

public class ShipStatus : MonoBehaviour
{
}
