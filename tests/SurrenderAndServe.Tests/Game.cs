using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GTA;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game per test: the mod started in the game stand-in as GameHost starts it, in an AppDomain of
/// its own (so the mod's static state starts fresh) and a working folder of its own.
/// </summary>
public sealed class Game : IDisposable
{
    private readonly AppDomain _domain;
    private readonly GameProxy _game;

    public Game(bool betterChases = false, string folder = null)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "sas-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        _domain = AppDomain.CreateDomain("game", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        _game = (GameProxy)_domain.CreateInstanceAndUnwrap(typeof(GameProxy).Assembly.FullName, typeof(GameProxy).FullName);
        _game.Start(Folder, betterChases);
    }

    public string Folder { get; }

    /// <summary>Everything the game printed so far.</summary>
    public string Output => _game.Output;

    /// <summary>Runs the GameHost commands, then returns what the game printed meanwhile.</summary>
    public string Run(params string[] commands) => _game.Run(commands);

    /// <summary>Runs frames until the game prints a line containing the text; returns what it printed meanwhile.</summary>
    public string RunUntil(string text, int timeoutMs = 20000)
    {
        string printed = _game.RunUntil(text, timeoutMs);
        Assert.True(printed.Contains(text), $"'{text}' did not show within {timeoutMs} ms:\n{printed}");
        return printed;
    }

    /// <summary>Reads a value of the mod, e.g. "CustodyManager.Instance._state".</summary>
    public string Read(string path) => _game.Read(path);

    public void Call(string path, params object[] arguments) => _game.Call(path, arguments);

    public void Dispose()
    {
        _game.Stop();
        AppDomain.Unload(_domain);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>Lives in the game's AppDomain and drives the runtime there.</summary>
public sealed class GameProxy : MarshalByRefObject
{
    private readonly StringWriter _output = new StringWriter();
    private Assembly _mod;

    public string Output => _output.ToString();

    public void Start(string folder, bool betterChases)
    {
        Directory.SetCurrentDirectory(folder);
        Host.Out = _output;
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        Host.Start(Path.Combine(bin, "SurrenderAndServe.dll"), betterChases ? Path.Combine(bin, "bcplus", "Better Chases+.dll") : null);
        _mod = typeof(MessageHub).Assembly;
    }

    public string Run(string[] commands)
    {
        int from = _output.GetStringBuilder().Length;
        foreach (string command in commands) Commands.Enqueue(command);
        do Host.RunFrame(); while (!Commands.Idle);
        return _output.ToString().Substring(from);
    }

    public string RunUntil(string text, int timeoutMs)
    {
        int from = _output.GetStringBuilder().Length;
        double until = Host.NowMs + timeoutMs;
        while (Host.NowMs < until && _output.ToString().IndexOf(text, from, StringComparison.Ordinal) < 0) Host.RunFrame();
        return _output.ToString().Substring(from);
    }

    public string Read(string path) => Render(Resolve(path, out _, out _));

    public void Call(string path, object[] arguments)
    {
        object owner = Resolve(path.Substring(0, path.LastIndexOf('.')), out _, out _);
        string name = path.Substring(path.LastIndexOf('.') + 1);
        owner.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, arguments);
    }

    public void Stop() => Host.Out = TextWriter.Null;

    private object Resolve(string path, out object owner, out Type type)
    {
        string[] parts = path.Split('.');
        type = _mod.GetType(parts[0]) ?? typeof(Script).Assembly.GetType(parts[0]);
        owner = null;
        object value = null;
        foreach (string part in parts.Skip(1))
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            FieldInfo field = type.GetField(part, all);
            value = field != null ? field.GetValue(owner) : type.GetProperty(part, all).GetValue(owner);
            owner = value;
            type = value?.GetType();
            if (value == null) break;
        }
        return value;
    }

    private static string Render(object value)
    {
        switch (value)
        {
            case null: return "null";
            case Entity entity: return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", entity.Position.X, entity.Position.Y, entity.Position.Z);
            case string text: return text;
            case IEnumerable items: return string.Join(";", items.Cast<object>().Select(Render));
            case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
            default: return value.ToString();
        }
    }
}
