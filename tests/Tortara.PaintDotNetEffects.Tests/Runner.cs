using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using PaintDotNet;
using PaintDotNet.Effects;

namespace Tortara.PaintDotNetEffects.Tests;

/// <summary>
/// Runs effects as the host does, through the stand-in's EffectRunner.
/// </summary>
internal static class Runner
{
    public static Surface Image(int width, int height, Func<int, int, uint> pixel)
    {
        var surface = new Surface(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                surface[x, y] = ColorBgra.FromUInt32(pixel(x, y));
        return surface;
    }

    /// <summary>
    /// "name=value" is a setting and "x,y,w,h" a selection rectangle; the colours are black and
    /// white.
    /// </summary>
    public static Surface Apply(Effect effect, Surface source, params string[] settingsAndSelection)
    {
        var settings = settingsAndSelection.Where(s => s.Contains('='))
            .Select(s => new System.Collections.Generic.KeyValuePair<string, string>(s[..s.IndexOf('=')], s[(s.IndexOf('=') + 1)..]));
        var selection = settingsAndSelection.Where(s => !s.Contains('='))
            .Select(s => s.Split(',').Select(int.Parse).ToArray())
            .Select(n => new Rectangle(n[0], n[1], n[2], n[3])).ToArray();
        return EffectRunner.Apply(effect, source, settings.ToList(), selection, ColorBgra.Black, ColorBgra.White);
    }
}

/// <summary>
/// The update check asks a fixed address; before any effect runs, every request of this process
/// is sent through a proxy on this machine, which records it and answers an older version.
/// </summary>
internal static class UpdateServer
{
    public static readonly ManualResetEventSlim Asked = new();
    public static int Requests;
    public static string FirstRequestLine;

    [ModuleInitializer]
    internal static void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        new Thread(() =>
        {
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var requestLine = reader.ReadLine();
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                Interlocked.CompareExchange(ref FirstRequestLine, requestLine, null);
                Interlocked.Increment(ref Requests);
                var body = "<download><version>1.0</version><whatsnew>old</whatsnew></download>";
                var response = $"HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";
                stream.Write(Encoding.ASCII.GetBytes(response));
                Asked.Set();
            }
        }) { IsBackground = true }.Start();
    }
}
