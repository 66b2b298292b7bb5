using System;
using System.IO;
using MoreSettings;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadLogsItsLineAndPatchesTheChat()
    {
        var console = new StringWriter();
        TextWriter before = Console.Out;
        Console.SetOut(console);
        try
        {
            new Plugin().Load();
        }
        finally
        {
            Console.SetOut(before);
        }
        Assert.Contains("[Info   :MoreSettings] More Settings mod loaded successfully!", console.ToString());

        PlayerControl.LocalPlayer = new GameObject("Player").AddComponent<PlayerControl>();
        var chat = new GameObject("Chat").AddComponent<ChatController>();
        chat.AddChat(PlayerControl.LocalPlayer, "/map lobby");
        chat.AddChat(PlayerControl.LocalPlayer, "hello");
        Assert.Equal(new[] { "hello" }, chat.Lines);
    }
}
