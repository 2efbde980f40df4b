using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// Builds the program's scene through its own start, over a temporary persistentDataPath, and
/// runs the player loop's frames as the program does.
/// </summary>
public abstract class SceneTest : IDisposable
{
    // Two folders deep, as a user's home (/home/USER) is.
    protected readonly string folder = Directory.CreateDirectory(Path.Combine("/tmp", Path.GetRandomFileName())).FullName;
    HttpListener server;

    protected SceneTest()
    {
        PlayerLoop.Reset();
        Application.persistentDataPath = folder;
        Application.platform = RuntimePlatform.LinuxPlayer;
    }

    public virtual void Dispose()
    {
        PlayerLoop.Reset();
        server?.Close();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The scene, with versionFileURL pointed at this machine: at a listener serving the text,
    /// or, with none, at a closed port.
    /// </summary>
    protected MainScene StartScene(string versionText = null)
    {
        Environment.SetEnvironmentVariable(MainScene.VERSION_URL_SETTING, "http://127.0.0.1:" + Serve(versionText) + "/version.txt");
        return MainScene.Build();
    }

    int Serve(string text)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        if (text == null) return port;
        server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        server.BeginGetContext(result =>
        {
            HttpListenerResponse response = server.EndGetContext(result).Response;
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }, null);
        return port;
    }

    protected static void RunUntil(Func<bool> condition, float seconds = 10f)
    {
        Assert.True(PlayerLoop.RunUntil(condition, seconds), "timed out");
    }

    protected static void RunFor(float seconds)
    {
        PlayerLoop.RunUntil(() => false, seconds);
    }

    protected static void Press(KeyCode key)
    {
        Input.PressKey(key);
        PlayerLoop.Frame();
        Input.ReleaseKey(key);
    }
}
