using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;

/// <summary>
/// One channel of a session (RFC 4254). Received data waits in a buffer as large as the local
/// window, and the window is adjusted once half of it has been read; sent data keeps within the
/// remote window and packet size. The session's receiving thread hands the channel its packets
/// through HandlePacket.
/// </summary>
internal class SshChannel {
    private readonly SshSession session;
    private readonly uint localId;
    private readonly ChannelType type;
    private readonly int windowSize;
    private readonly Encoding encoding;
    private readonly CircularBuffer received;
    private readonly ChannelExitStatus exitStatus = new ChannelExitStatus();
    private ChannelState state = ChannelState.Opening;
    private Exception openError;
    private uint remoteId;
    private long remoteWindow;
    private int remoteMaxPacket;
    private int consumed;
    private bool endOfFile, closeSent;
    private RequestState requestState = RequestState.Succeeded;

    /// <summary>
    /// Raised for data of another stream than the normal one, such as a command's error output.
    /// </summary>
    public event EventHandler<SshExtendedDataReceivedEventArgs> ExtendedDataReceived;

    public SshChannel(SshSession session, uint id, ChannelType type, int windowSize, Encoding encoding) {
        this.session = session;
        this.localId = id;
        this.type = type;
        this.windowSize = windowSize;
        this.encoding = encoding;
        this.received = new CircularBuffer(windowSize);
    }

    public SshSession Session {
        get {
            return session;
        }
    }

    /// <summary>
    /// The local channel number.
    /// </summary>
    public uint LocalId {
        get {
            return localId;
        }
    }

    public ChannelType ChannelType {
        get {
            return type;
        }
    }

    /// <summary>
    /// The local window size.
    /// </summary>
    public int WindowSize {
        get {
            return windowSize;
        }
    }

    public ChannelState State {
        get {
            return state;
        }
    }

    /// <summary>
    /// Why the server refused to open the channel, or null.
    /// </summary>
    public Exception OpenError {
        get {
            return openError;
        }
    }

    /// <summary>
    /// The exit status or signal of the command that ran on this channel.
    /// </summary>
    public ChannelExitStatus ExitStatus {
        get {
            return exitStatus;
        }
    }

    /// <summary>
    /// The number of received bytes waiting to be read.
    /// </summary>
    public int Available {
        get {
            return received.Length;
        }
    }

    /// <summary>
    /// Handles a channel packet (types 91 to 100) addressed to this channel.
    /// </summary>
    public void HandlePacket(byte[] data, int offset, int count) {
        switch ((SshMessageType)data[offset]) {
            case SshMessageType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
                var confirmation = new ChannelOpenConfirmationMessage(data, offset, count, encoding);
                remoteId = confirmation.SenderChannel;
                remoteWindow = confirmation.InitialWindowSize;
                remoteMaxPacket = confirmation.MaximumPacketSize;
                state = ChannelState.Open;
                break;
            case SshMessageType.SSH_MSG_CHANNEL_OPEN_FAILURE:
                var failure = new ChannelOpenFailureMessage(data, offset, count, encoding);
                string[] reasons = { "administratively prohibited", "connect failed", "unknown channel type", "resource shortage" };
                string reason = failure.ReasonCode >= 1 && failure.ReasonCode <= 4 ? reasons[failure.ReasonCode - 1] : failure.ReasonCode.ToString(CultureInfo.InvariantCulture);
                openError = new SshException(SshExceptionStatus.OperationFailure, string.Format(CultureInfo.InvariantCulture, "Cannot open channel; {0}. {1}.", reason, failure.Description.TrimEnd('.')));
                state = ChannelState.Closed;
                session.RemoveChannel(this);
                break;
            case SshMessageType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
                lock (this)
                    remoteWindow += new ChannelWindowAdjustMessage(data, offset, count, encoding).BytesToAdd;
                break;
            case SshMessageType.SSH_MSG_CHANNEL_DATA:
                var message = new ChannelDataMessage(data, offset, count, encoding);
                if (message.Count > received.FreeSpace)
                    throw new SshException(DisconnectReason.ProtocolError, "Window overflow.");
                received.Write(message.Buffer, message.Offset, message.Count);
                break;
            case SshMessageType.SSH_MSG_CHANNEL_EXTENDED_DATA:
                var extended = new ChannelExtendedDataMessage(data, offset, count, encoding);
                Consume(extended.Data.Length);
                if (ExtendedDataReceived != null)
                    ExtendedDataReceived(this, new SshExtendedDataReceivedEventArgs((int)extended.DataTypeCode, extended.Data, 0, extended.Data.Length));
                break;
            case SshMessageType.SSH_MSG_CHANNEL_EOF:
                endOfFile = true;
                break;
            case SshMessageType.SSH_MSG_CHANNEL_CLOSE:
                endOfFile = true;
                SendClose();
                state = ChannelState.Closed;
                session.RemoveChannel(this);
                break;
            case SshMessageType.SSH_MSG_CHANNEL_REQUEST:
                HandleRequest(new ChannelRequestMessage(data, offset, count, encoding));
                break;
            case SshMessageType.SSH_MSG_CHANNEL_SUCCESS:
            case SshMessageType.SSH_MSG_CHANNEL_FAILURE:
                var reply = new ChannelMessage(data, offset, count, encoding);
                requestState = reply.MessageType == SshMessageType.SSH_MSG_CHANNEL_SUCCESS ? RequestState.Succeeded : RequestState.Failed;
                break;
            default:
                throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unsupported packet {0}.", data[offset]));
        }
    }

    /// <summary>
    /// Keeps the exit status and signal of a command; other requests that want a reply are
    /// refused.
    /// </summary>
    private void HandleRequest(ChannelRequestMessage request) {
        var reader = new PacketReader(request.RequestData, 0, request.RequestData.Length, encoding);
        switch (request.RequestType) {
            case "exit-status":
                exitStatus.SetExitStatus(reader.ReadUInt32());
                return;
            case "exit-signal":
                exitStatus.SetExitSignal(reader.ReadString(), reader.ReadBoolean(), reader.ReadString());
                return;
        }
        if (request.WantReply && !closeSent)
            session.SendMessage(new ChannelMessage(SshMessageType.SSH_MSG_CHANNEL_FAILURE, remoteId), true);
    }

    /// <summary>
    /// Accepts a forwarded-tcpip channel that the server opens and returns the confirmation to
    /// send.
    /// </summary>
    public ChannelOpenConfirmationMessage Accept(ChannelOpenMessage request) {
        remoteId = request.SenderChannel;
        remoteWindow = request.InitialWindowSize;
        remoteMaxPacket = (int)Math.Min(request.MaximumPacketSize, int.MaxValue);
        state = ChannelState.Open;
        return new ChannelOpenConfirmationMessage(remoteId, localId, (uint)windowSize);
    }

    /// <summary>
    /// Sends a channel request, such as "exec" with its command, and waits for the server's
    /// reply; a refusal throws.
    /// </summary>
    public void Request(string requestType, params object[] data) {
        CheckOpen();
        requestState = RequestState.Pending;
        session.SendMessage(new ChannelRequestMessage(remoteId, requestType, true, data));
        Wait(delegate { return requestState != RequestState.Pending || state == ChannelState.Closed; });
        if (requestState != RequestState.Succeeded)
            throw new SshException(SshExceptionStatus.OperationFailure, "The request has failed.");
    }

    /// <summary>
    /// Starts measuring a wait.
    /// </summary>
    public void StartWait() {
        session.StartWait();
    }

    /// <summary>
    /// Handles the session's pending packets; with wait, until data, the end of the data or the
    /// channel's close arrives.
    /// </summary>
    public void Pump(bool wait) {
        if (wait)
            Wait(delegate { return received.Length > 0 || endOfFile || state != ChannelState.Open; });
        else
            session.ProcessPackets(null);
    }

    /// <summary>
    /// Waits up to the given time for data or the end of the data.
    /// </summary>
    public bool Poll(int microSeconds, SelectMode mode) {
        int start = Environment.TickCount;
        while (true) {
            if (received.Length > 0 || endOfFile || state != ChannelState.Open)
                return true;
            if (session.State == SshSessionState.Terminated || microSeconds >= 0 && (Environment.TickCount - start) * 1000L >= microSeconds)
                return false;
            session.ProcessPackets(null);
            if (received.Length == 0)
                Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Sends the data in packets that keep within the remote window and packet size, waiting for
    /// window adjusts as needed.
    /// </summary>
    public int Send(byte[] buffer, int offset, int count) {
        int sent = 0;
        while (sent < count) {
            CheckOpen();
            Wait(delegate { return remoteWindow > 0 || state != ChannelState.Open; });
            CheckOpen();
            int chunk;
            lock (this) {
                chunk = (int)Math.Min(Math.Min(count - sent, remoteWindow), remoteMaxPacket);
                remoteWindow -= chunk;
            }
            session.SendMessage(new ChannelDataMessage(remoteId, buffer, offset + sent, chunk));
            sent += chunk;
        }
        return sent;
    }

    /// <summary>
    /// Reads received data, waiting for some when none is there; 0 means the end of the data.
    /// </summary>
    public int Receive(byte[] buffer, int offset, int count) {
        if (received.Length == 0 && !endOfFile && state == ChannelState.Open)
            Pump(true);
        int read = received.Read(buffer, offset, count);
        Consume(read);
        return read;
    }

    /// <summary>
    /// Tells the server that the data reached the end of the sent stream.
    /// </summary>
    public void SendEndOfFile() {
        CheckOpen();
        session.SendMessage(new ChannelMessage(SshMessageType.SSH_MSG_CHANNEL_EOF, remoteId));
    }

    /// <summary>
    /// Closes the channel and waits for the server to close its end.
    /// </summary>
    public void Close() {
        if (state != ChannelState.Open)
            return;
        SendClose();
        Wait(delegate { return state != ChannelState.Open; });
        state = ChannelState.Closed;
        session.RemoveChannel(this);
    }

    private void SendClose() {
        lock (this) {
            if (closeSent)
                return;
            closeSent = true;
        }
        if (session.State != SshSessionState.Terminated)
            session.SendMessage(new ChannelMessage(SshMessageType.SSH_MSG_CHANNEL_CLOSE, remoteId), true);
    }

    /// <summary>
    /// Counts read bytes and gives the server more window once half of it has been read.
    /// </summary>
    private void Consume(int count) {
        consumed += count;
        if (consumed >= windowSize / 2 && state == ChannelState.Open && !closeSent) {
            session.SendMessage(new ChannelWindowAdjustMessage(remoteId, (uint)consumed), true);
            consumed = 0;
        }
    }

    private void CheckOpen() {
        if (state != ChannelState.Open)
            throw new SshException(SshExceptionStatus.OperationFailure, "The channel has been closed.");
    }

    /// <summary>
    /// Lets the session handle packets until the condition holds; a session that ends first
    /// throws.
    /// </summary>
    private void Wait(Func<bool> condition) {
        session.StartWait();
        session.ProcessPackets(delegate { return condition() ? null : SshSession.KeepWaiting; });
        if (!condition() && session.State == SshSessionState.Terminated)
            throw new SshException(SshExceptionStatus.ConnectionClosed, "The session was closed by the remote connection end.");
    }
}
