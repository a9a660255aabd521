/*
 * Internal enums naming the kind and lifecycle state of channels, authentication, port forwarding,
 * key exchange and pending requests; only ChannelFlags is a bit set.
 */
using System;

namespace ComponentPro.Net
{
    internal enum ChannelType
    {
        Session = 0,
        DirectTcpIp = 1,
        ForwardedTcpIp = 2
    }

    /// <summary>
    /// WantReply is bit 0 while ExtendedData and EndOfFile are bits 16 and 17, so they combine
    /// without overlap, e.g. WantReply | EndOfFile = 0x20001.
    /// </summary>
    [Flags]
    internal enum ChannelFlags
    {
        None = 0,
        WantReply = 1,
        ExtendedData = 0x10000,
        EndOfFile = 0x20000
    }

    internal enum AuthenticationStage
    {
        None = 0,
        Started = 1,
        Partial = 2,
        Succeeded = 4,
        Failed = 5
    }

    internal enum ForwardingKind
    {
        Local = 0,
        Remote = 1
    }

    internal enum ChannelState
    {
        Opening = 0,
        Open = 1,
        Closed = 2
    }

    internal enum KeyExchangeState
    {
        Idle = 0,
        InProgress = 1,
        Done = 2
    }

    internal enum RequestState
    {
        Pending = 0,
        Succeeded = 1,
        Failed = 2
    }
}
