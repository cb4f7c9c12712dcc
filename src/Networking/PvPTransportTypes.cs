using System;

namespace _9_Kings_Mod.Networking
{
    /// <summary>
    /// A link to one opponent. SteamPvPManager is the one the program creates; PvPTransportHost
    /// hands the active one to the match controller.
    /// </summary>
    public interface IPvPTransport
    {
        string TransportName { get; }
        PvPConnectionState State { get; }
        bool IsHost { get; }
        string OpponentName { get; }
        int LastPingMs { get; }

        bool SendText(PvPPacketType type, string text, bool compress = false);

        event Action<ulong, string>? OnOpponentJoined;
        event Action<ulong>? OnOpponentLeft;
        event Action<PvPPacket>? OnPacketReceived;
    }

    public enum PvPConnectionState
    {
        Disconnected,
        CreatingLobby,
        JoiningLobby,
        InLobbyWaitingForOpponent,
        Connected
    }

    /// <summary>
    /// One byte on the wire. PvPPacketCodec.TryDecodeHeader accepts exactly 1 to 12.
    /// </summary>
    public enum PvPPacketType : byte
    {
        Handshake = 1,
        Ping = 2,
        Pong = 3,
        Disconnect = 4,
        ChatMessage = 5,
        KingdomSnapshot = 6,
        MatchConfig = 7,
        KingSelected = 8,
        ReadyState = 9,
        BattleResult = 10,
        MatchForfeit = 11,
        RematchReady = 12
    }

    /// <summary>
    /// The header's flags byte.
    /// </summary>
    [Flags]
    public enum PvPPacketFlags : byte
    {
        None = 0,
        GZipCompressed = 1
    }
}
