using System;
using System.IO;
using MovementStats;
using Xunit;

// The plugin, the game and the host keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the world in the stand-in host, as the start does, and reads what the host prints.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly StringWriter output = new StringWriter();
    protected readonly Host host;

    protected HostTest()
    {
        Console.SetOut(output);
        host = new Host();
    }

    protected Player player => host.player;

    /// <summary>
    /// Loads the plugin and runs one frame, in which it takes the local player as its own and resets the
    /// samples; samples taken before that frame don't count.
    /// </summary>
    protected Plugin Load()
    {
        var plugin = (Plugin)host.Load(typeof(Plugin));
        host.Frame();
        return plugin;
    }

    /// <summary>
    /// Runs physics frames, then one frame, and returns what that frame printed.
    /// </summary>
    protected string Step(int physicsFrames = 50, float seconds = 1f)
    {
        host.Physics(physicsFrames);
        var start = output.GetStringBuilder().Length;
        host.Frame(seconds);
        return output.ToString().Substring(start);
    }

    public void Dispose() => host.Dispose();
}
