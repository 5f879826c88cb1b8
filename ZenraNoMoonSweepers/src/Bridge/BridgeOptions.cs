/*
 * Holds bridge connection settings as mutable fields with defaults: identity strings, an
 * advertised capability list that starts empty, and millisecond timings and queue limits.
 */
namespace ZenraNo.MoonSweepers.Bridge;

using System;

internal sealed class BridgeOptions {
    /// <summary>
    /// The only nullable field; it stays null unless a discovery file path is set.
    /// </summary>
    internal string? DiscoveryFile;
    internal string PluginVersion = "0";
    internal string Game = "moon-sweepers";
    // Empty string means unknown, like the other optional fields.
    internal string GameBuild = "";
    internal string[] Capabilities = Array.Empty<string>();
    internal int DiscoveryPollMs = 3000;
    internal int ReconnectMinMs = 1000;
    internal int ReconnectMaxMs = 15000;
    internal int ConnectTimeoutMs = 1000;
    internal int HandshakeTimeoutMs = 3000;
    internal int SilenceTimeoutMs = 20000;
    internal int MaxQueuedCommands = 64;
    internal int MaxQueuedOutgoing = 64;
}
