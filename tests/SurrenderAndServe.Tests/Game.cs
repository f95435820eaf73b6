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
    private readonly bool _ownsFolder;

    /// <summary>Starts the game in a new working folder, or in the given one (which the caller then owns).</summary>
    public Game(bool betterChases = false, string folder = null)
    {
        _ownsFolder = folder == null;
        Folder = folder ?? NewFolder();
        _domain = AppDomain.CreateDomain("game", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        _game = (GameProxy)_domain.CreateInstanceAndUnwrap(typeof(GameProxy).Assembly.FullName, typeof(GameProxy).FullName);
        _game.Start(Folder, betterChases);
    }

    public string Folder { get; }

    /// <summary>A new, empty working folder with its scripts/ folder.</summary>
    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sas-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "scripts"));
        return folder;
    }

    /// <summary>Everything the game printed so far.</summary>
    public string Output => _game.Output;

    /// <summary>Runs the GameHost commands, then returns what the game printed meanwhile.</summary>
    public string Run(params string[] commands) => _game.Run(commands);

    /// <summary>
    /// Runs frames until the game has printed the text after what the previous RunUntil found (it may
    /// already have, during a Run); returns the output from there on.
    /// </summary>
    public string RunUntil(string text, int timeoutMs = 20000)
    {
        string printed = _game.RunUntil(text, timeoutMs);
        Assert.True(printed.Contains(text), $"'{text}' did not show within {timeoutMs} ms:\n{printed}");
        return printed;
    }

    /// <summary>Runs the command every quarter second until what it prints contains the text; returns that output.</summary>
    public string Poll(string command, string text, int timeoutMs = 20000)
    {
        string printed = "";
        for (int waited = 0; waited <= timeoutMs && !printed.Contains(text); waited += 250) printed = Run("wait 250", command);
        Assert.True(printed.Contains(text), $"'{text}' did not show within {timeoutMs} ms:\n{printed}");
        return printed;
    }

    /// <summary>Reads a value of the mod, e.g. "CustodyManager.Instance._state".</summary>
    public string Read(string path) => _game.Read(path);

    public void Call(string path, params object[] arguments) => _game.Call(path, arguments);

    /// <summary>Sets a field of the mod.</summary>
    public void Set(string path, object value) => _game.Set(path, value);

    /// <summary>Gives a Random field of the mod a seed, so its rolls are known.</summary>
    public void Seed(string path, int seed) => _game.Seed(path, seed);

    public void Dispose()
    {
        _game.Stop();
        AppDomain.Unload(_domain);
        if (_ownsFolder) Delete(Folder);
    }

    public static void Delete(string folder)
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}

/// <summary>Lives in the game's AppDomain and drives the runtime there.</summary>
public sealed class GameProxy : MarshalByRefObject
{
    private readonly StringWriter _output = new StringWriter();
    private Assembly _mod;
    private int _found;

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
        int from = _found;
        double until = Host.NowMs + timeoutMs;
        int at;
        while ((at = _output.ToString().IndexOf(text, from, StringComparison.Ordinal)) < 0 && Host.NowMs < until) Host.RunFrame();
        if (at >= 0) _found = at + text.Length;
        return _output.ToString().Substring(from);
    }

    public string Read(string path) => Render(Resolve(path, out _, out _));

    public void Call(string path, object[] arguments)
    {
        object owner = Resolve(path.Substring(0, path.LastIndexOf('.')), out _, out _);
        owner.GetType().GetMethod(path.Substring(path.LastIndexOf('.') + 1), All).Invoke(owner, arguments);
    }

    public void Set(string path, object value)
    {
        object owner = Resolve(path.Substring(0, path.LastIndexOf('.')), out _, out _);
        owner.GetType().GetField(path.Substring(path.LastIndexOf('.') + 1), All).SetValue(owner, value);
    }

    public void Seed(string path, int seed) => Set(path, new Random(seed));

    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public void Stop() => Host.Out = TextWriter.Null;

    private object Resolve(string path, out object owner, out Type type)
    {
        string[] parts = path.Split('.');
        type = _mod.GetType(parts[0]) ?? typeof(Script).Assembly.GetType(parts[0]);
        owner = null;
        object value = null;
        foreach (string part in parts.Skip(1))
        {
            FieldInfo field = type.GetField(part, All);
            value = field != null ? field.GetValue(owner) : type.GetProperty(part, All).GetValue(owner);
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
