/*
 * Runs the client side of an SSH-2 connection over one socket: it swaps identification lines,
 * negotiates keys and installs packet codecs, authenticates the user, and multiplexes channels and
 * remote port forwarding. Whichever thread holds _receiveLock reads packets in ProcessPackets and
 * passes them to DispatchPacket. DispatchPacket fills the transport, authentication, forwarding
 * and global-request queues or hands packets to channels, while other threads wait on
 * WaitCondition callbacks that test those queues. Outgoing packets are serialized by the _sending
 * flag and _sendQueue. Calls must come in this order: Connect (or Negotiate on a pre-connected
 * socket), then Authenticate, then channel or forwarding calls.
 */
namespace ComponentPro.Net.SecureShell {

    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    using ComponentPro.Diagnostics;
    using ComponentPro.Net;
    using ComponentPro.Security.Authentication;

    /// <summary>
    /// Session state moves from Initial to Connected when the socket opens, then to KeyExchange and
    /// Ready. It goes back to KeyExchange on every renegotiation and ends at Terminated on close or
    /// socket end. Most public calls check this state under _syncRoot before doing any I/O.
    /// </summary>
    internal class SshSession : SessionBase, ISecureShellClient {

        #region Constants

        /// <summary>
        /// Port assigned to SSH by IANA, 22.
        /// </summary>
        public const int DefaultPort = 22;

        /// <summary>
        /// Written into the trace line that Connect emits, next to the assembly version.
        /// </summary>
        internal const string ComponentName = "SshSession";

        // Numbers lower than SSH_MAX_BANNER_LEN (32768 bytes) MUST NOT be used for MAX_PACKET_SIZE
        private const int InitialReceiveBufferSize = 32 * 1024;

        // must not exceed UINT32 MAX
        private const int MaxPacketSize = 1024 * 1024;

        // size of the send buffer, also the base of automatically chosen forwarding ports
        private const int SendBufferSize = 50000;

        #endregion

        // wait start tick
        private int _waitStart;

        // unencrypted channel
        private ISocket _socket;

        // stores the queried host name
        private string _hostName;

        // SSH session host key fingerprint
        private SecureShellFingerprint _fingerprint;

        // session id - computed by the first key exchange of the session
        private byte[] _sessionId;

        // holds session options
        private SshSessionOptions _options;

        // receive buffer position
        private int _receivedLength;

        // holds the most recently used channel
        private SshChannel _activeChannel;

        // session state
        private SshSessionState _state;

        // client state flags
        private bool _authenticated, _sending, _authenticating, _serviceAccepted;

        // contains error that occurred while sending a packet
        private Exception _sendError;

        // sent by client
        private byte[] _clientIdentification;

        // sent by server
        private byte[] _serverIdentificationBytes;

        // sent by server
        private string _serverIdentification;

        // set for OpenSSH servers
        private bool _isOpenSsh;

        // set for Sun_SSH_1*, OpenSSH_3*
        private bool _isLegacyServer;

        // starting point for automatically chosen forwarding ports
        private int _nextForwardPort;

        /// <summary>
        /// Created by the first GetSocketFactory call and returned again by every later call on
        /// this session.
        /// </summary>
        private TransportFactory _transportFactory;

        #region Events

        /// <summary>
        /// Occurs when the banner message is received.
        /// </summary>
        public event BannerEventHandler Banner;

        /// <summary>
        /// Occurs when the server is being authenticated via public key.
        /// </summary>
        public event HostKeyVerifyingEventHandler HostKeyVerifying;

        /// <summary>
        /// Occurs when a authentication request is received from the server.
        /// </summary>
        public event SshAuthenticationRequestEventHandler AuthenticationRequest;

        /// <summary>
        /// Occurs when a password change request is received from the server.
        /// </summary>
        public event PasswordChangeRequestEventHandler PasswordChangeRequest;

        #endregion

        #region Private Fields

        /// <summary>
        /// Receive timeout.
        /// </summary>
        private int _timeout = 60000;

        /// <summary>
        /// Encoding in use.
        /// </summary>
        private Encoding _encoding = Encoding.UTF8;

        /// <summary>
        /// Holds SSH session parameters.
        /// </summary>
        private SshParameters _parameters = new SshParameters();

        /// <summary>
        /// Holds SSH algorithms in use.
        /// </summary>
        private NegotiatedAlgorithms _algorithms = NegotiatedAlgorithms.None;

        /// <summary>
        /// Holds input (decryption) channel object.
        /// </summary>
        private PacketCodec _inbound = new PlainPacketCodec();

        /// <summary>
        /// Holds outbound (encryption) channel object.
        /// </summary>
        private PacketCodec _outbound = new PlainPacketCodec();

        /// <summary>
        /// Reusable buffer for sending.
        /// </summary>
        private readonly byte[] _sendBuffer = new byte[SendBufferSize];

        /// <summary>
        /// Buffer passed to the receive methods.
        /// </summary>
        private byte[] _receiveBuffer = new byte[InitialReceiveBufferSize];

        /// <summary>
        /// Reusable buffer for packet composition.
        /// </summary>
        private readonly PacketWriter _packetWriter;

        /// <summary>
        /// Channel hash.
        /// </summary>
        private readonly Hashtable _channels = new Hashtable();

        // for accessing internal state in a thread-safe manner
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Queue of packets waiting to be sent.
        /// </summary>
        private readonly Queue _sendQueue = new Queue();

        /// <summary>
        /// Queue of authentication packets received.
        /// </summary>
        private readonly Queue _authenticationQueue = new Queue();

        /// <summary>
        /// Queue of transport layer packets received.
        /// </summary>
        private readonly Queue _transportQueue = new Queue();

        /// <summary>
        /// Queue of requests.
        /// </summary>
        private readonly Queue _requestQueue = new Queue();

        /// <summary>
        /// Holds port => channel request queue mapping.
        /// </summary>
        private readonly Hashtable _forwardingQueues = new Hashtable();

        // held by the thread that receives packets
        private object _receiveLock = new object();

        /// <summary>
        /// Guards state checks, the send queue, the authentication and transport queues and the
        /// keeper decision in ProcessPackets. Connect holds it through the whole handshake. That
        /// works because Monitor locks are reentrant for the thread that already owns them, while
        /// other threads block on it until the handshake ends.
        /// </summary>
        internal object SyncRoot { get { return _syncRoot; } } // synchronization root

        /// <summary>
        /// Gets or sets the length of time until a receive call will time out.
        /// The value is specified in milliseconds. Value -1 means infinite.
        /// </summary>
        public int Timeout {
            // Int32.MaxValue is the internal marker for no limit, so the getter maps it back to
            // -1; setting Int32.MaxValue directly also reads back as -1.
            get { return _timeout == Int32.MaxValue ? -1 : _timeout; }
            set {
                // Both -1 and 0 select no limit; anything below -1 is refused.
                if (value < -1) {
                    throw new ArgumentOutOfRangeException( "value", value, "Argument is out of range of valid values.");
                } else if (value < 1) {
                    _timeout = Int32.MaxValue;
                } else if (value < 1000) {
                    // Positive values under one second are raised to one second, so setting 250
                    // stores 1000 and reads back as 1000.
                    _timeout = 1000;
                } else {
                    _timeout = value;
                }
            }
        }

        /// <summary>
        /// Holds underlaying non-encrypted stream.
        /// </summary>
        public ISocket BaseSocket { get { return _socket; } }

        /// <summary>
        /// Gets or sets the encoding that should be used to encode command and server responses.
        /// </summary>
        public Encoding Encoding {
            get { return _encoding; }
            set {
                // The encoding decodes server strings such as the identification line and banners
                // and encodes the client identification. The constructor gave _packetWriter UTF-8,
                // and changing this property does not touch that writer.
                if (value == null) {
                    throw new ArgumentNullException( "value");
                }
                if (_encoding == value ) {
                    return;
                }
                _encoding = value;
            }
        }

        /// <summary>
        /// Gets the IPEndPoint to which this object is connected.
        /// </summary>
        public EndPoint RemoteEndPoint { get { return _socket.RemoteEndPoint; } }
        
        /// <summary>
        /// Gets the EndPoint to which this object connection is bound.
        /// </summary>
        public EndPoint LocalEndPoint { get { return _socket.LocalEndPoint; } }
        
        /// <summary>
        /// Gets or Sets whether the object has semi-permanent connection to the resource.
        /// </summary>
        public bool Connected { get { return _socket.Connected; } }

        /// <summary>
        /// Gets the value that indicates whether the session is authenticated.
        /// </summary>
        public bool IsAuthenticated { get { return _authenticated; } }

        /// <summary>
        /// Gets or sets session parameters.
        /// </summary>
        public SshParameters Parameters {
            get { return _parameters; }
            set {
                // Changes are refused while the current parameters report IsReadOnly;
                // ExchangeIdentification stores the AsReadOnly form of the parameters when a
                // connection starts.
                if (_parameters.IsReadOnly) {
                    throw new InvalidOperationException( "Cannot change parameters that are being used for a session.");
                }
                // Null resets to a fresh default SshParameters instead of being stored.
                if (value == null) {
                    value = new SshParameters();
                }
                // A read-only instance is cloned before it is stored. A writable one is stored as
                // given, so the caller's later edits still reach this session until
                // ExchangeIdentification freezes it.
                if (value.IsReadOnly) { // read only?
                    _parameters = value.Clone();
                } else { // no
                    _parameters = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets options for this session.
        /// </summary>
        public SshSessionOptions Options {
            // The flags are read when used: WaitForServerIdentification in ExchangeIdentification
            // and PasswordBeforePublicKey in Authenticate. A change therefore affects only later
            // reads.
            get { return _options; }
            set { _options = value; }
        }

        /// <summary>
        /// Gets information about algorithms used in the current session.
        /// </summary>
        public NegotiatedAlgorithms Algorithms { get { return _algorithms; } }

        /// <summary>
        /// Gets session host key fingerprint.
        /// </summary>
        public SecureShellFingerprint Fingerprint { get { return _fingerprint; } }

        /// <summary>
        /// Gets the state of this connection.
        /// </summary>
        public SshSessionState State { get { return _state; } }

        /// <summary>
        /// Gets string identifying the server.
        /// </summary>
        public string ServerId { get { return _serverIdentification; } }

        /// <summary>
        /// Gets whether the client waits for the server's identification before sending its own.
        /// </summary>
        public bool WaitForServerWelcomeMessage { get { return (_options & SshSessionOptions.WaitForServerIdentification) != 0; } }

        /// <summary>
        /// These pass-through properties report what the parameters allow, not what was negotiated;
        /// the negotiated choices are in Algorithms after a key exchange.
        /// </summary>
        public SshMacAlgorithm MacAlgorithms { get { return _parameters.MacAlgorithm; } }

        public SshEncryptionAlgorithm EncryptionAlgorithms { get { return _parameters.EncryptionAlgorithm; } }

        public SshEncryptionMode EncryptionModes { get { return _parameters.EncryptionMode; } }

        public SshAuthenticationMethod AuthenticationMethods { get { return _parameters.AuthenticationMethods; } }

        public SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get { return _parameters.KeyExchangeAlgorithm; } }

        public SshHostKeyAlgorithm HostKeyAlgorithms { get { return _parameters.HostKeyAlgorithm; } }

        public bool EnableCompression { get { return _parameters.Compression; } }

        #endregion
        #region Derived members

        /// <summary>
        /// Returns true when the server identification contains "-2.", then the second marker
        /// tested next, then one of the listed version fragments. PerformKeyExchange then derives
        /// 16-byte MAC keys for SHA1. For example, a line containing the marker and "-2.2.0"
        /// matches, while one with neither "-2." fragment fails at the first test.
        /// </summary>
        private bool IsAffectedFSecure() {
            if (_serverIdentification == null) {
                return false;
            }
            // Every version fragment tested below contains "-2.", so a string without it cannot
            // match and returns early.
            if (_serverIdentification.IndexOf( "-2.") < 0) {
                return false;
            }
            if (_serverIdentification.IndexOf( "F-SECURE") < 0) {
                return false;
            }
            if (_serverIdentification.IndexOf( "-2.0.") >= 0) {
                return true;
            }
            // The trailing space limits this test to exactly "-2.1 ", so later fragments such as
            // "-2.1.5" do not match; "-2.1.0" is tested on its own below.
            if (_serverIdentification.IndexOf( "-2.1 ") >= 0) {
                return true;
            }
            if (_serverIdentification.IndexOf( "-2.1.0") >= 0) {
                return true;
            }
            if (_serverIdentification.IndexOf( "-2.2.0") >= 0) {
                return true;
            }
            if (_serverIdentification.IndexOf( "-2.3.0") >= 0) {
                return true;
            }
            // 3.0.1 uses HMAC-MD5 - OK
            return false;
        }

        #endregion
        #region Basic event handling members

        /// <summary>
        /// Traces a message together with a byte range under the "SecureShell" category. Receive
        /// and SendMessage use it for packet contents, and a count of zero logs the header line
        /// without any data.
        /// </summary>
        internal void WriteTrace( TraceEventType eventType, string message, byte[] data, int offset, int count) {
            XTrace.WriteLine( null, this, eventType, base.Id, message, "SecureShell", data, offset, count);
        }

        /// <summary>
        /// Plain trace line under the "SSH" category, tagged with the session Id from the base
        /// class.
        /// </summary>
        internal void WriteTrace( TraceEventType eventType, string message) {
            XTrace.WriteLine( null, this, eventType, base.Id, message, "SSH");
        }

        /// <summary>
        /// Formats with String.Format in the current culture before tracing; args must match the
        /// placeholders or the format call throws.
        /// </summary>
        internal void WriteTrace( TraceEventType eventType, string format, params object[] args) {
            XTrace.WriteLine( null, this, eventType, base.Id, String.Format( format, args), "SSH");
        }

        /// <summary>
        /// Records only the exception text; every caller in this class rethrows the exception
        /// itself afterwards.
        /// </summary>
        internal void TraceError( Exception error) {
            WriteTrace( TraceEventType.Error, error.ToString());
        }

        #endregion

        // must be public
        public SshSession() : this((ISocket) null) {
            // CTOR
        }

        /// <summary>
        /// Wraps an existing Socket in TcpSocket. If that socket is already connected, the state
        /// starts at Connected, and Negotiate rather than Connect starts the handshake.
        /// </summary>
        public SshSession( Socket socket) : this(new TcpSocket( socket)) {
            // CTOR
        }

        /// <summary>
        /// With a null socket the field stays null, and Connect creates a TcpSocket when it runs.
        /// </summary>
        public SshSession( ISocket socket) {
            if (socket != null) {
                _socket = socket;

                // session state depending on stream state
                if (_socket.GetState() == SessionState.Connected) {
                    // A socket already connected moves the session straight to Connected. Connect
                    // then refuses the session because it requires Initial, while Negotiate runs
                    // ExchangeIdentification for it.
                    _state = SshSessionState.Connected;
                }
            }

            _hostName = null;
            
            // One writer is reused by SendMessage for every packet that goes out; it always
            // encodes with UTF-8.
            _packetWriter = new PacketWriter( Encoding.UTF8);

        } //constructor

        #region SSH protocol methods

        /// <summary>
        /// Gets a value indicating whether there is some data to be read. Note that error
        /// may occur nonetheless as session may have terminated.
        /// </summary>
        internal bool HasReceivedData { get { return _receivedLength > 0; } }

        /// <summary>
        /// Receives enough bytes to make at least count bytes available.
        /// </summary>
        private bool Receive( int count) {
            // _receivedLength counts the valid bytes at the start of _receiveBuffer, so a request
            // that buffered data already satisfies does no socket I/O.
            if (_receivedLength >= count) {
                return true;
            }

            // After termination only bytes left in the buffer can be used; false tells
            // ReceivePacket that the connection is gone.
            if (_state == SshSessionState.Terminated) {
                return false;
            }

            // The buffer grows only when the request exceeds its capacity. A request of
            // MaxPacketSize (1 MiB) or more is a protocol error, raised before anything is
            // allocated.
            if (count > _receiveBuffer.Length) {
                if (count >= MaxPacketSize) {
                    throw new SshException( DisconnectReason.ProtocolError,
                        string.Format( "Received a packet that is too long - {0} bytes.", count));
                }

                // grow buffer capacity
                int nLen = _receiveBuffer.Length;
                // Capacity doubles until it fits. From 32768, a request for 40000 bytes grows the
                // buffer to 65536, and one for 70000 grows it to 131072.
                while (nLen < count)
                    nLen *= 2;

                byte[] aNew = new byte[ nLen];
                // Only the valid prefix is copied; the rest of the new array is free space for the
                // next reads.
                Array.Copy( _receiveBuffer, 0, aNew, 0, _receivedLength);
                _receiveBuffer = aNew;
            }

            // The timeout is measured from the start of this call, not from the last byte
            // received, so a slow trickle can still time out.
            int nStart = Environment.TickCount;

            do {
                // Polls in one-second steps (1,000,000 microseconds) so the elapsed time can be
                // checked between waits. Subtracting TickCount values as ints stays correct across
                // the counter's wraparound.
                if (!_socket.Poll( 1000000, SelectMode.SelectRead)) {
                    int nWait = Environment.TickCount - nStart;
                    if (nWait > _timeout) {
                        throw new SshException( SshExceptionStatus.Timeout,
                            "The operation was not completed within the specified time limit.");
                    }
                    continue;
                }
                // Reads as much as fits after the buffered bytes, which may be more than count;
                // any surplus stays buffered as the start of the next packet.
                int nPosition = _socket.Receive(
                    _receiveBuffer, _receivedLength, _receiveBuffer.Length - _receivedLength, SocketFlags.None);
                // Zero bytes means the peer closed the socket. The session is marked Terminated
                // and the socket closed under _syncRoot, and false is returned instead of
                // throwing.
                if (nPosition == 0) {
                    // connection closed

                    // disconnect
                    lock (_syncRoot) {
                        _state = SshSessionState.Terminated;
                        _socket.Close();
                    }

                    WriteTrace( TraceEventType.Verbose, "SSH connection closed.");

                    return false;
                }

                // Traces only the newly received range, which starts at the old end of the
                // buffered data.
                WriteTrace( TraceEventType.Transfer, "Received SSH data: ", _receiveBuffer, _receivedLength, nPosition);

                _receivedLength += nPosition;
            } while (_receivedLength < count);

            return true;
        }

        /// <summary>
        /// Sends a single message.
        /// </summary>
        /// <param name="packet">Message to send.</param>
        /// <param name="force">True if the message has to be sent even while keys are being exchanged.</param>
        internal void SendMessage(SshMessage packet, bool force) {
            // Set when another thread already owns sending and this packet was handed to it
            // through _sendQueue.
            bool bQueued = false;
            while (true) {
                lock (_syncRoot) {
                    // Only KeyExchange and Ready accept packets; Connected, Initial and Terminated
                    // throw here. Close relies on this throw being caught when it runs before the
                    // key exchange.
                    if (_state != SshSessionState.KeyExchange && _state != SshSessionState.Ready) {
                        throw new SshException( DisconnectReason.ProtocolError,
                            "Cannot perform requested operation in current session state.");
                    }
                    // During a key exchange only callers passing force get through, as the key
                    // exchange code and protocol replies in this class do. Other callers retry in
                    // the Sleep(0) loop until the state leaves KeyExchange.
                    if (_state != SshSessionState.KeyExchange || force) {
                        // The first thread to arrive becomes the sender and drains the queue.
                        // Later threads enqueue their packet and wait for it to be marked sent.
                        if (!_sending) {
                            _sending = true;
                        } else {
                            // another thread is sending, it will send this packet too
                            bQueued = true;
                            _sendQueue.Enqueue( packet);
                        }
                        break;
                    }
                }
                // wait until the key exchange is finished
                Thread.Sleep( 0);
            }

            if (bQueued) {
                // A queued caller spins until the sending thread marks its packet sent or records
                // an error; it never touches the socket itself.
                while (packet.IsSent == false) {
                    if (_sendError != null) {
                        throw new SshException( DisconnectReason.ProtocolError,
                            "Error while sending packet.", _sendError);
                    }
                    Thread.Sleep( 0);
                }
                return;
            }

            try {
                while (true) {
                    try {
                        // The shared writer is reset and refilled for each packet. This is correct
                        // only because the _sending flag admits one writer at a time.
                        _packetWriter.SetLength( 0);
                        packet.Write( _packetWriter);
                        byte[] aBuf = _packetWriter.GetBuffer();
                        // The first byte of the serialized message is its SSH message code, which
                        // the trace line reports.
                        byte uCode = aBuf[ 0];
                        int nLength = (int) _packetWriter.Length;

                        // authentication requests may carry a password
                        int nTraced = uCode == (byte) SshMessageType.SSH_MSG_USERAUTH_REQUEST ? 0 : nLength;
                        WriteTrace( TraceEventType.Transfer, String.Format( "-> Packet {0} ({1} bytes).",
                            (SshMessageType) uCode, nLength), aBuf, 0, nTraced);

                        // Encode writes the packet for the wire into _sendBuffer (SendBufferSize
                        // bytes) and returns the byte count to send. The codec is PlainPacketCodec
                        // before the first key exchange and PacketEncoder after it.
                        nLength = _outbound.Encode( aBuf, nLength, _sendBuffer);
                        _socket.Send( _sendBuffer, 0, nLength, SocketFlags.None);

                        // mark packet as sent
                        packet.IsSent = true;

                        lock (_syncRoot) {
                            if (_sendQueue.Count == 0) {
                                // cleared under the same lock, so no packet is queued after this check
                                _sending = false;
                                return;
                            }
                            // Queued packets go out in FIFO order, each reusing the writer and
                            // send buffer on the next pass of the loop.
                            packet = (SshMessage) _sendQueue.Dequeue();
                        }
                    } catch (Exception e) {
                        // Any send failure is fatal. The error is stored for waiting queued
                        // callers, the session is closed, and the wrapped exception goes to this
                        // caller. Close's disconnect attempt finds _sending still set, gets
                        // queued, and fails on the _sendError check, which Close swallows.
                        Exception aError = new SshException( DisconnectReason.ProtocolError,
                            "Error while sending packet.", e);
                        lock (_syncRoot) {
                            _sendError = e;
                        }
                        Close( aError);
                        throw aError;
                    }
                }
            } finally {
                lock (_syncRoot) {
                    // after an error; the way out without one has cleared the flag already
                    if (_sendError != null) {
                        _sending = false;
                    }
                }
            }
        } //SendMessage

        /// <summary>
        /// Sends a message.
        /// </summary>
        internal void SendMessage( SshMessage packet) {
            // Unforced send, so during a key exchange the caller blocks until the state returns to
            // Ready.
            SendMessage( packet, false);
        } //SendMessage

        /// <summary>
        /// Receives a packet.
        /// </summary>
        private int ReceivePacket( out byte[] packet) {
            // receive and decrypt packet length field
            if (!Receive( _inbound.BlockSize)) {
                // False from Receive means the socket closed before a first block arrived; a null
                // packet and length 0 tell ProcessPackets to stop.
                packet = null;
                return 0;
            }
            // DecodeHeader works on the first block and returns the size the whole packet takes in
            // the buffer, MAC included. That is the amount removed from the buffer below.
            int nMacLength = _inbound.DecodeHeader( _receiveBuffer);

            // receive more data if needed
            if (nMacLength > _receivedLength && !Receive( nMacLength)) {
                // Once a header has been read, a close before the rest of the packet arrives is an
                // error rather than a clean end.
                throw new SshException( SshExceptionStatus.ConnectionClosed,
                    "The session was closed by the remote connection end.");
            }

            // Returns the payload length and the payload array. Its first byte is the message code
            // that ProcessPackets and DispatchPacket switch on.
            int nLength = _inbound.DecodePayload( _receiveBuffer, out packet);

            // remove packet from cache
            _receivedLength -= nMacLength;
            // The bytes after this packet slide to the front so the next packet starts at offset
            // 0. For example, 100 buffered bytes holding a 64-byte packet leave 36 bytes, copied
            // from index 64 to 0.
            Array.Copy(_receiveBuffer, nMacLength, _receiveBuffer, 0, _receivedLength);

            return nLength;
        } //ReceivePacket

        /// <summary>
        /// Forcibly disconnects from SSH server.
        /// </summary>
        internal void Close(Exception error) {
            // Initial and Terminated sessions return at once. Connected, KeyExchange and Ready
            // continue, and the finally block ends them in Terminated with the socket closed, even
            // on the early return below.
            SshSessionState nState = _state;
            if (nState == SshSessionState.Initial || nState == SshSessionState.Terminated) {
                return; //already disconnected
            }

            try {
                bool bRemote = false;
                uint uCode;
                string sMessage;
                // With an error the reason defaults to ProtocolError, and an SshException's
                // positive Reason overrides it. Without an error the reason is ByApplication with
                // the text "Session closed.".
                if (error != null) {
                    uCode = (uint) DisconnectReason.ProtocolError;
                    SshException aE = error as SshException;
                    if (aE != null) {
                        // Exceptions marked not to send a disconnect return here, but the finally
                        // block still terminates the session.
                        if (!aE.SendDisconnect) {
                            // error does not require sending disconnect message
                            return;
                        }
                        // Errors flagged Remote, such as the one DispatchTransportPacket throws
                        // for a received disconnect, are not answered with a disconnect of our
                        // own.
                        bRemote = aE.Remote;
                        if (aE.Reason > 0) {
                            uCode = (uint) aE.Reason;
                        }
                        sMessage = aE.Message;
                    } else {
                        // Exceptions that are not SSH exceptions reach the server only as
                        // "Internal error.", without their own text.
                        sMessage = "Internal error.";
                    }
                } else {
                    uCode = (uint) DisconnectReason.ByApplication;
                    sMessage = "Session closed.";
                }
                if (!bRemote) {
                    try {
                        DisconnectMessage aC = new DisconnectMessage( uCode, sMessage);
                        // Forced so the disconnect can go out during a key exchange. In Connected
                        // state SendMessage throws, the empty catch absorbs it, and so no
                        // disconnect is sent before the key exchange starts.
                        SendMessage( aC, true);
                    } catch {
                        // cannot ensure delivery
                    }
                }
            } finally {
                lock (_syncRoot) {
                    _state = SshSessionState.Terminated;
                    _socket.Close();
                }
            }
        } //Close

        /// <summary>
        /// Forciby closes the object.
        /// </summary>
        public void Close() {
            // Sends a ByApplication disconnect when the session is active, and traces then
            // rethrows any failure.
            try {
                Close((Exception) null);
            } catch (Exception e) {
                TraceError(e);
                throw;
            }
        } //Close

        /// <summary>
        /// Starts measuring the wait time.
        /// </summary>
        internal void StartWait() {
            // Sets the reference point that CheckTimeout compares against. WaitForPacket,
            // OpenChannel, SendGlobalRequest and AcceptForwardedChannel call it before they wait.
            _waitStart = Environment.TickCount;
        } //StartWait

        /// <summary>
        /// Determines whether the wait has taken too long.
        /// </summary>
        internal void CheckTimeout() {
            // With Timeout at -1 or 0 the stored value is Int32.MaxValue, so the elapsed check
            // below effectively cannot trip.
            if (_timeout <= 0) {
                return;
            }
            int nWait = Environment.TickCount - _waitStart;
            // For example, with Timeout 60000 and StartWait at tick 1000, a call at tick 61500
            // sees 60500 elapsed and throws Timeout.
            if (nWait > _timeout) {
                throw new SshException( SshExceptionStatus.Timeout,
                    "The operation was not completed within the specified time limit.");
            }
        } //CheckTimeout

        /// <summary>
        /// Performs key renegotiation and/or message processing.
        /// </summary>
        /// <param name="condition">Provides condition that must be satisfied for wait to end. The wait
        /// continues while the method returns KeepWaiting. If null, only pending data is processed.
        /// </param>
        internal object ProcessPackets( WaitCondition condition, params object[] args) {
            // True when this thread owns _receiveLock and so is the one reading and decoding
            // packets from the socket; one thread holds that role at a time.
            bool bKeeper;
            lock (_syncRoot) {
                switch (_state) {
                    // A terminated session that still has buffered bytes processes them, so
                    // packets received before the close are dispatched; a terminated session with
                    // an empty buffer returns null.
                    case SshSessionState.Terminated:
                        if (_receivedLength == 0) {
                            return null;
                        }
                        break;
                    case SshSessionState.KeyExchange:
                    case SshSessionState.Ready:
                        break;
                    default:
                        throw new SshException( DisconnectReason.ProtocolError,
                            "Cannot perform requested operation in current session state.");
                }

                // test if we are the keeper thread
                bKeeper = Monitor.TryEnter( _receiveLock);
            }

            object aRes;
            // Monitor locks are reentrant. A keeper thread that calls back in here, for example
            // PerformKeyExchange waiting through WaitForPacket, gets the lock again and stays
            // keeper, and the matching Exit in finally keeps the count balanced.
            if (!bKeeper) {

                // not proceeding as the receiving thread
                if (condition == null) {
                    // Without a condition a non-keeper has nothing to wait for, because the keeper
                    // thread dispatches whatever arrives.
                    return null;
                }

                // do until all is done - we have to force the condition re-check
                do {
                    // While another thread reads, this one re-tests its condition and tries for
                    // the lock every millisecond. When the keeper leaves, this thread takes over
                    // the reading.
                    aRes = condition( args);

                    // we're done once the condition is fulfiled
                    if (aRes != KeepWaiting) {
                        // Any result other than the KeepWaiting sentinel, null included, ends the
                        // wait and is returned as it is.
                        return aRes;
                    }
                } while (Monitor.TryEnter( _receiveLock, 1) == false);
            }

            // we're the keeper thread

            try {
                while (true) {
                    // got condition to end wait?
                    if (condition != null) {
                        // The keeper tests its condition before each packet, so anything an
                        // earlier dispatch already queued is seen without blocking on the socket.
                        aRes = condition( args);
                        if (aRes != KeepWaiting) {
                            return aRes;
                        }
                    } else {
                        // nothing to receive?
                        if (_receivedLength == 0 && !_socket.Poll( 1, SelectMode.SelectRead)) {
                            // With no condition only pending input is handled: buffered bytes, or
                            // a socket readable within 1 microsecond. Otherwise the call returns
                            // null here.
                            return null;
                        }
                    }

                    // received packet?
                    byte[] aPacket;
                    // Blocks in Receive until a whole packet is in, throwing Timeout if that takes
                    // longer than the session Timeout.
                    int nLength = ReceivePacket( out aPacket);
                    // Zero length means the socket closed; Receive has already marked the session
                    // Terminated, which the waiting callers check.
                    if (nLength == 0) {
                        // connection closed
                        return null;
                    }

                    WriteTrace( TraceEventType.Transfer, String.Format("<- Packet {0} ({1} bytes).",
                        (SshMessageType) aPacket[0], nLength), aPacket, 0, nLength);

                    // handle key re-exchange request
                    if (aPacket[0] == (byte) SshMessageType.SSH_MSG_KEXINIT && _state != SshSessionState.KeyExchange) {
                        // A server KEXINIT while Ready starts a renegotiation on this keeper
                        // thread. The state switches to KeyExchange first so unforced senders
                        // pause. The payload is then copied to its exact length and passed as the
                        // server's offer, with host key verification off.
                        _state = SshSessionState.KeyExchange;
                        byte[] aKexInit = new byte[ nLength];
                        Array.Copy( aPacket, 0, aKexInit, 0, nLength);
                        PerformKeyExchange( aKexInit, false);
                    } else {
                        // Every other packet goes to DispatchPacket, which queues it or hands it
                        // to a channel. That includes a KEXINIT during an exchange already in
                        // progress, which reaches the transport queue.
                        DispatchPacket( aPacket, 0, nLength);
                    }
                }
            } catch (Exception e) {
                // Any failure while reading or dispatching closes the session before rethrowing,
                // so waiting threads see Terminated.
                Close( e);
                throw;
            } finally {
                // Released under _syncRoot, the same lock held around TryEnter, so the keeper
                // decision of another thread and this release cannot interleave.
                lock (_syncRoot) {
                    Monitor.Exit( _receiveLock);
                }
            }
        } //ProcessPackets

        /// <summary>
        /// Distributes packet.
        /// </summary>
        private void DispatchPacket(byte[] data, int offset, int count) {
            // Packets are routed by message code: 0, then 1–49 transport, 50–79 user
            // authentication, 80–89 global requests and replies, 90–127 channel messages; 128 and
            // above are rejected.
            byte uCode = data[ offset];
            if (uCode == 0) {
                // undefined packets must be responded to
                UnimplementedMessage aFl = new UnimplementedMessage(_inbound.SequenceNumber);
                // Forced so the reply can go out during a key exchange; it carries the inbound
                // codec's current sequence number.
                SendMessage( aFl, true);
            } else if (uCode < 50) {
                DispatchTransportPacket( data, offset, count); //transport layer
            } else if (uCode < 80) { //authentication
                // A user authentication request arriving from the server gets an unimplemented
                // reply and is not queued.
                if (uCode == (byte) SshMessageType.SSH_MSG_USERAUTH_REQUEST) {
                    //not implemented
                    UnimplementedMessage aFl = new UnimplementedMessage(_inbound.SequenceNumber);
                    SendMessage( aFl, true);
                    return;
                }

                // received a authentication packet - must save for later processing
                byte[] aDat = new byte[ count];
                // Authentication packets are copied to their exact length. They are queued only
                // while an authentication call has set _authenticating; otherwise they are a
                // protocol error that ends the session.
                Array.Copy( data, offset, aDat, 0, count);
                lock (_syncRoot) {
                    if (_authenticating) {
                        _authenticationQueue.Enqueue( aDat);
                        return;
                    }
                }

                // we're not checking authentication at the time, message is not expected
                throw new SshException( DisconnectReason.ProtocolError,
                    string.Format( CultureInfo.InvariantCulture, "Unexpected packet {0}.",
                    uCode));

            } else if (uCode < 90) { //channel client
                SshMessageType nCode = (SshMessageType) uCode;
                switch (nCode) {
                    // Global requests from the server are never granted: those that want a reply
                    // get a request failure, and the rest are dropped.
                    case SshMessageType.SSH_MSG_GLOBAL_REQUEST: //global requests
                        #region Global request

                        GlobalRequestMessage aAq = new GlobalRequestMessage(data, offset, count, _encoding);
                        if (aAq.WantReply == false) {
                            break;
                        }

                        RequestFailureMessage aAs = new RequestFailureMessage();
                        SendMessage( aAs, true);
                        break;

                        #endregion
                    case SshMessageType.SSH_MSG_REQUEST_SUCCESS:
                    case SshMessageType.SSH_MSG_REQUEST_FAILURE: //request reply
                        #region Request reply

                        PendingGlobalRequest aReq;
                        lock (_requestQueue.SyncRoot) {
                            // Replies carry no request id, so they are paired with pending
                            // requests in sending order; a reply with nothing pending ends the
                            // session.
                            if (_requestQueue.Count == 0) {
                                throw new SshException( SshExceptionStatus.UnexpectedMessage,
                                    String.Format( "Unexpected {0} message received.", "SSH_MSG_REQUEST_FAILURE"));
                            }
                            aReq = (PendingGlobalRequest) _requestQueue.Dequeue();
                        }

                        try {
                            if (nCode == SshMessageType.SSH_MSG_REQUEST_SUCCESS) {
                                RequestSuccessMessage aRep = new RequestSuccessMessage(
                                    data, offset, count, _encoding, aReq.RequestType);
                                // The success reply is handed to the pending request. The finally
                                // block calls Complete() on every path, so the waiter in
                                // SendGlobalRequest sees the request completed even after a
                                // failure reply or a parse error.
                                aReq.Complete( aRep);

                                // For a fixed-port forward the port is the one sent in the
                                // request; for port 0 it is the port the server returns in its
                                // reply. Other request kinds leave nPort at 0 and create no queue.
                                int nPort = 0;
                                switch (aReq.RequestType) {
                                    case GlobalRequestType.ForwardPort:
                                        nPort = (int) (uint) aReq.Request.Data[ 1];
                                        break;
                                    case GlobalRequestType.ForwardAnyPort:
                                        nPort = (int) (uint) aReq.Data[ 0];
                                        break;
                                }

                                if (nPort != 0) {
                                    lock (_forwardingQueues.SyncRoot) {

                                        // A second success for a port that already has a queue is
                                        // treated as a protocol error.
                                        if (_forwardingQueues.ContainsKey( nPort)) {
                                            throw new SshException( SshExceptionStatus.UnexpectedMessage,
                                                String.Format( "Unexpected {0} message received.", "SSH_MSG_REQUEST_SUCCESS"));
                                        }

                                        // incoming connection requests for the port are queued here
                                        _forwardingQueues.Add( nPort, new Queue());
                                    }
                                }
                            } else {
                                // A failure reply is only parsed. ForwardRemotePort and
                                // CancelForwarding treat the resulting null data as refusal.
                                new RequestFailureMessage( data, offset, count, _encoding);
                            }
                        } finally {
                            aReq.Complete();
                        }
                        break;

                        #endregion
                    default:
                        // Other codes in 80–89 get an unimplemented reply, forced past any key
                        // exchange.
                        UnimplementedMessage aFl = new UnimplementedMessage( _inbound.SequenceNumber);
                        SendMessage(aFl, true);
                        break;
                }
            } else if (uCode < 128) { //channel server
                // Channel opens from the server are taken only for forwarded-tcpip connections to
                // a port that ForwardRemotePort set up; they wait in that port's queue for
                // AcceptForwardedChannel.
                if (uCode == (byte) SshMessageType.SSH_MSG_CHANNEL_OPEN) {
                    ChannelOpenMessage aAr = new ChannelOpenMessage( data, offset, count, _encoding);

                    // connection request
                    if (aAr.ChannelType == "forwarded-tcpip") {

                        // find the queue
                        int nPort = (int) (uint) aAr.Data[ 1];
                        Queue aQueue;
                        lock (_forwardingQueues.SyncRoot) {
                            // The port comes from the open request's data. A port that was
                            // cancelled or never forwarded finds no queue here.
                            aQueue = _forwardingQueues[ nPort] as Queue;
                        }

                        // enqueue the packet if there is a port
                        if (aQueue != null) {
                            lock (aQueue.SyncRoot) {
                                aQueue.Enqueue( aAr);
                            }
                            return;
                        }
                    }

                    // closed port
                    ChannelOpenFailureMessage aAt = new ChannelOpenFailureMessage( aAr.SenderChannel, 1, "Not supported.");
                    // Everything else, such as other channel types or unknown ports, is refused
                    // with reason code 1, and no channel is created.
                    SendMessage( aAt, true);
                    return;
                }

                // Other channel messages need the code byte plus a four-byte recipient channel id
                // read after it, so anything shorter than five bytes is rejected.
                if (count < 5) {
                    throw new SshException(
                        DisconnectReason.ProtocolError, String.Format(
                        CultureInfo.InvariantCulture, "Unsupported packet {0}.", uCode));
                }

                // channel id
                uint uChannel = RandomGenerator.GetUInt32( data, offset + 1);

                // lookup the channel
                SshChannel aXn = _channels[ uChannel] as SshChannel;
                // An id missing from _channels is accepted in few cases. Code 101 from servers
                // flagged _isOpenSsh is dropped. Extended data whose id matches the channel
                // RemoveChannel last removed goes to that channel, and so does any channel request
                // while such a channel exists. Everything else ends the session.
                if (aXn == null) {

                    // packet 101 from OpenSSH is ignored
                    if (data[ offset] == 101 && _isOpenSsh) {
                        WriteTrace( TraceEventType.Verbose, "Ignoring packet 101.");
                        return;
                    }

                    // packets for the most recently used channel are still accepted
                    if (_activeChannel != null && _activeChannel.LocalId == uChannel
                        && data[ offset] == (byte) SshMessageType.SSH_MSG_CHANNEL_EXTENDED_DATA) {
                        aXn = _activeChannel;
                    } else if (_activeChannel != null && data[ offset] == (byte) SshMessageType.SSH_MSG_CHANNEL_REQUEST) {
                        aXn = _activeChannel;
                    } else {
                        throw new SshException( DisconnectReason.ProtocolError,
                            "Packet for non-existent channel received.");
                    }
                }
                // The channel parses and acts on its own messages.
                aXn.HandlePacket( data, offset, count);

            } else {
                // Codes 128 and above lie outside every range handled here.
                throw new SshException(
                    DisconnectReason.ProtocolError, String.Format(
                    CultureInfo.InvariantCulture, "Unsupported packet {0}.", uCode));
            }
        } //DispatchPacket

        /// <summary>
        /// Distributes transport layer packet.
        /// </summary>
        private void DispatchTransportPacket(byte[] data, int offset, int count) {
            // Disconnect, debug, ignore and service rejection are handled in place. NEWKEYS, code
            // 6, KEXINIT and codes 30–49 fall through to the transport queue, where WaitForPacket
            // callers such as PerformKeyExchange and RequestAuthenticationService read them.
            byte uCode = data[ offset];
            switch (uCode) {
                case 1:
                    DisconnectMessage aOn = new DisconnectMessage(data, offset, count, _encoding);
                    string sMessage = aOn.Description;
                    // The server's description becomes the exception text, with its first letter
                    // upper-cased and trailing periods removed, e.g. "connection timed out."
                    // becomes "Connection timed out". The exception is flagged remote, so Close
                    // sends nothing back.
                    if (sMessage.Length > 0) {
                        char chUp = Char.ToUpper( sMessage[ 0], CultureInfo.InvariantCulture);
                        sMessage = chUp + sMessage.Substring( 1);
                        sMessage = sMessage.TrimEnd( '.');
                    }
                    throw new SshException( aOn.Reason, true, sMessage);

                case 2:
                case 4:
                    // debug info and ignore messages
                    return;

                case 3:
                    //service request was rejected message (server side)
                    throw new SshException( SshExceptionStatus.OperationFailure,
                        "Requested service is not implemented.");

                case (byte) SshMessageType.SSH_MSG_NEWKEYS:
                    // NEWKEYS is valid only inside a key exchange; anywhere else it ends the
                    // session.
                    if (_state != SshSessionState.KeyExchange) {
                        throw new SshException( SshExceptionStatus.UnexpectedMessage,
                            String.Format( "Unexpected {0} message received.", "SSH_MSG_NEWKEYS"));
                    }

                    // The current inbound codec is closed and cleared here. PerformKeyExchange
                    // kept its own reference in aInboundOld and installs the new PacketDecoder
                    // after it reads this NEWKEYS from the transport queue.
                    lock (_inbound) {
                        if (_inbound == null) {
                            throw new SshException( DisconnectReason.ProtocolError,
                                "Duplicate SSH_MSG_NEWKEYS received.");
                        }

                        _inbound.Close();
                        _inbound = null;
                    }
                    break;

                case 6:
                case (byte) SshMessageType.SSH_MSG_KEXINIT:
                    break;

                default:
                    // Codes below 30 that are not listed above end the session; codes 30–49 are
                    // queued for whatever reads the transport queue next.
                    if (data[ offset] < (byte) 30) {
                        throw new SshException( DisconnectReason.ProtocolError,
                            String.Format( CultureInfo.InvariantCulture, "Unexpected packet {0}.", data[ offset]));
                    }
                    break;
            }

            // hand over to the key exchange
            byte[] aData = new byte[ count];
            // A private copy of exactly count bytes is queued, so each queue entry is its own
            // array with the message code at index 0.
            Array.Copy( data, offset, aData, 0, count);
            lock (_syncRoot) {
                _transportQueue.Enqueue( aData);
            }
        } //DispatchTransportPacket

        /// <summary>
        /// Dequeues the first packet of the given queue if there is any.
        /// </summary>
        private object DequeuePacket(object[] args) {
            // WaitCondition used by WaitForPacket, where args[0] is the queue to read. It returns
            // null once the session has terminated, the oldest packet if there is one, and
            // otherwise KeepWaiting.
            Queue f = (Queue) args[ 0];
            if (_state == SshSessionState.Terminated) {
                return null;
            }
            byte[] aPack;
            // Queues are read under _syncRoot, the lock DispatchPacket and DispatchTransportPacket
            // hold while enqueuing.
            lock (_syncRoot) {
                if (f.Count > 0)
                    aPack = (byte[])f.Dequeue();
                else
                    aPack = null;
            }
            if (aPack != null) {
                return aPack;
            }
            return KeepWaiting;
        } //DequeuePacket

        /// <summary>
        /// Gets the first packet from the given queue.
        /// </summary>
        internal byte[] WaitForPacket( PacketQueue queueKind) {
            // Every kind other than Authentication selects the transport queue.
            Queue q;
            if (queueKind == PacketQueue.Authentication) {
                q = _authenticationQueue;
            } else {
                q = _transportQueue;
            }

            StartWait();

            WaitCondition aRes = new WaitCondition( DequeuePacket);
            // Blocks by driving ProcessPackets until DequeuePacket yields a packet; a keeper
            // thread reads and dispatches incoming packets itself meanwhile.
            object nResult = ProcessPackets( aRes, q);

            // Checked after the wait, so termination surfaces as ConnectionClosed rather than as a
            // null packet.
            if (_state == SshSessionState.Terminated) {
                throw new SshException( SshExceptionStatus.ConnectionClosed,
                    "The session was closed by the remote connection end.");
            }

            return (byte[]) nResult;
        } //WaitForPacket

        /// <summary>
        /// Connects to SSH server.
        /// </summary>
        public void Connect( string serverName) {
            // Uses port 22.
            Connect( serverName, DefaultPort);
        } //Connect

        /// <summary>
        /// Connects to SSH server.
        /// </summary>
        public void Connect( string serverName, int serverPort) {
            // A host name of only whitespace counts as empty, and ports must lie in 1–65535.
            if (serverName == null) {
                throw new ArgumentNullException( "serverName", "Hostname cannot be null.");
            }
            if (serverName.Trim().Length == 0) {
                throw new ArgumentException( "Hostname cannot be empty.", "serverName");
            }
            if ((serverPort < 1) || (serverPort > 65535)) {
                throw new ArgumentOutOfRangeException( "serverPort", serverPort, "Port is out of range of valid values.");
            }

            try {

                // The connect, the identification exchange and the first key exchange all run
                // while this thread holds _syncRoot.
                lock (_syncRoot) {
                    if (_state != SshSessionState.Initial) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "The session has already been connected.");
                    }
                    // The state is set before connecting, so a second Connect call is refused even
                    // when this one fails part way.
                    _state = SshSessionState.Connected;
                    if (_socket == null) {
                        _socket = new TcpSocket();
                    }
                    WriteTrace( TraceEventType.Information, "Connecting to {0}:{1} using {2} {3}.", serverName, serverPort,
                        ComponentName, GetType().Assembly.GetName().Version);
                    _socket.Connect( serverName, serverPort);
                    // Returns only after the first key exchange has finished and the state is
                    // Ready; on failure it closes the session and throws.
                    ExchangeIdentification();

                    // Host and Port are set only after the handshake succeeds.
                    Host = serverName;
                    Port = serverPort;

                    // Keeps the first host name used; Authenticate takes it as the GSSAPI target
                    // when the credentials name none.
                    if (_hostName == null) {
                        _hostName = serverName;
                    }
                }

            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        } //Connect

        /// <summary>
        /// Connects to SSH server.
        /// </summary>
        public void Connect( EndPoint endPoint) {
            // Runs the same handshake as the host-name overload, but Host, Port and _hostName stay
            // unset, so GSSAPI authentication then needs an explicit TargetName.
            try {
                lock (_syncRoot) {
                    if (_state != SshSessionState.Initial) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "The session has already been connected.");
                    }
                    _state = SshSessionState.Connected;
                    if (_socket == null) {
                        _socket = new TcpSocket();
                    }
                    WriteTrace( TraceEventType.Information, "Connecting to {0} using {1} {2}.", endPoint.ToString(),
                        ComponentName, GetType().Assembly.GetName().Version);
                    _socket.Connect( endPoint);
                    ExchangeIdentification();
                }

            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        } //Connect

        /// <summary>
        /// Exchanges identification strings with the server and starts the key exchange.
        /// </summary>
        private void ExchangeIdentification() {
            try {
                // From here on the session holds the AsReadOnly form of its parameters, which the
                // Parameters setter checks.
                _parameters = _parameters.AsReadOnly();

                // produce client's welcome message
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // The client identification is this prefix followed by the executing assembly's
                // version.
                string sBanner = "SSH-2.0-ComponentProSSH_" + v;

                // Stored without a line ending, and this form is what PerformKeyExchange passes to
                // the key exchange. CR LF (bytes 13 and 10) is added only to the copy sent on the
                // wire.
                _clientIdentification = _encoding.GetBytes( sBanner);

                byte[] aCr = new byte[ _clientIdentification.Length + 2];
                _clientIdentification.CopyTo( aCr, 0);
                aCr[ aCr.Length - 2] = 13;
                aCr[ aCr.Length - 1] = 10;

                // By default the client sends first; with WaitForServerIdentification the send
                // waits until the server's SSH line has been read.
                bool bSendFirst = (_options & SshSessionOptions.WaitForServerIdentification) == 0;

                // send the message now unless the server's has to come first
                if (bSendFirst) {
                    _socket.Send( aCr, 0, aCr.Length, SocketFlags.None);
                }

                // wait for welcome message from server
                bool bComplete = false;
                // The receive buffer starts empty. Bytes read past the server's identification
                // line stay in it for ReceivePacket.
                _receivedLength = 0;
                int nStart = Environment.TickCount;
                int nLineCount = 0;
                while (!bComplete) {
                    // Polls in one-second steps, with the overall Timeout measured from the start
                    // of this wait.
                    if (!_socket.Poll( 1000000, SelectMode.SelectRead)) {
                        int nWait = (Environment.TickCount - nStart);
                        if (nWait > _timeout) {
                            throw new SshException( SshExceptionStatus.Timeout,
                                "Timeout exceeded while waiting for welcome message. Make sure you are " +
                                "connecting to an SSH or SFTP server.");
                        }
                        continue;
                    }
                    int nPosition;
                    try {
                        nPosition = _socket.Receive( _receiveBuffer, _receivedLength, _receiveBuffer.Length - _receivedLength, SocketFlags.None);
                    } catch (SocketException e) {

                        // connection reset is handled as closed connection
                        if (e.ErrorCode != 10054) {
                            throw e;
                        }
                        nPosition = 0;
                    }
                    if (nPosition == 0) {
                        // connection closed
                        lock (_syncRoot) {
                            _state = SshSessionState.Terminated;
                            _socket.Close();
                        }

                        throw new SshException( SshExceptionStatus.ConnectionClosed,
                            "The session was closed by the remote connection end. " +
                            "Make sure you are connecting to an SSH or SFTP server.");
                    }
                    // Scans only the newly received bytes for LF; the _receivedLength bytes kept
                    // from earlier reads form the start of the current line.
                    for (int i = 0; i < nPosition; i++) {
                        // LF means end of line
                        if (_receiveBuffer[ _receivedLength + i] == 0x0A) {
                            int nLen;

                            // check if CR is there
                            if (i > 0 && _receiveBuffer[ _receivedLength + i - 1] == 0x0D) {
                                // The length leaves out the CR of a CR LF ending. Because i counts
                                // within the new data, the earlier partial line is added next.
                                // Example: 10 bytes kept from before and an LF at i = 5 after a CR
                                // give a 14-byte line.
                                nLen = i - 1;
                            } else {
                                nLen = i;
                            }
                            nLen += _receivedLength;

                            // extract line
                            byte[] aFil= new byte[ nLen];
                            Array.Copy( _receiveBuffer, 0, aFil, 0, nLen);

                            string sBan = _encoding.GetString( aFil, 0, aFil.Length);
                            // nPosition becomes the number of new bytes after the LF, which are
                            // moved to the front of the buffer; i = -1 restarts the scan at index
                            // 0 of those moved bytes.
                            nPosition -= i + 1;

                            // remove line from buffer
                            Array.Copy( _receiveBuffer, _receivedLength + (i + 1), _receiveBuffer, 0, nPosition);
                            _receivedLength = 0;
                            i = -1;

                            nLineCount++;

                            // 1st line looking like an FTP greeting
                            if (nLineCount == 1 && sBan.Length >= 4
                                && Char.IsNumber( sBan[ 0]) && Char.IsNumber( sBan[ 1])
                                && Char.IsNumber( sBan[ 2]) && (sBan[ 3] == ' ' || sBan[ 3] == '-')
                                ) {
                                // A first line of three digits followed by a space or a dash has
                                // the shape of an FTP greeting and ends the connect at once with
                                // an explanatory error.
                                throw new SshException( DisconnectReason.ConnectionLost,
                                    "ComponentPro SFTP does not support FTP or FTP/SSL protocol. Use ComponentPro FTP or " +
                                    "FTP/SSL component instead.");
                            }

                            // server banner must be in form SSH-(\d+.\d+)-text
                            if (sBan.StartsWith( "SSH-") && sBan.Length >= 6) {
                                // Lines that do not start with "SSH-", or are shorter than six
                                // characters, are skipped, so a server may print other text before
                                // its identification.
                                bool bOk = false;

                                // Two version forms pass. A one-digit major version with a dot at
                                // index 5 passes for 2–9, or for exactly "SSH-1.99". A two-digit
                                // major version 10–99 also passes. E.g. "SSH-2.0-x" and
                                // "SSH-1.99-x" pass, "SSH-1.5-x" is rejected.
                                if (sBan[ 5] == '.') {

                                    // allow SSH-1.99 for backward compatibility
                                    if (sBan.StartsWith("SSH-1.99") || (sBan[4] >= '2' && sBan[4] <= '9')) {
                                        bOk = true;
                                    }
                                } else if (sBan[ 4] >= '1' && sBan[4] <= '9' && sBan[5] >= '0' && sBan[5] <= '9') {
                                    bOk = true;
                                }
                                if (!bOk) {
                                    throw new SshException( DisconnectReason.ProtocolVersionNotSupported,
                                        "Unsupported protocol version.");
                                }
                                WriteTrace( TraceEventType.Verbose, "Server is '{0}'.", sBan);

                                // store welcome info
                                _serverIdentification = sBan;
                                // _isOpenSsh later enables client-chosen ports in
                                // ForwardRemotePort and the dropping of code 101 for unknown
                                // channels; _isLegacyServer enables the keyboard-interactive retry
                                // after a rejected password.
                                _isOpenSsh = _serverIdentification.IndexOf("-OpenSSH_") >= 0;
                                _isLegacyServer = _serverIdentification.IndexOf("Sun_SSH_1") >= 0
                                    || _serverIdentification.IndexOf("OpenSSH_3.") >= 0;

                                bComplete = true;
                                // The line bytes without CR LF are kept and passed to the key
                                // exchange.
                                _serverIdentificationBytes =  aFil;
                                // Leaving the scan here keeps the remaining new bytes counted in
                                // nPosition, so the update below leaves them buffered as the start
                                // of the first binary packet.
                                break;
                            }
                        }
                    }
                    // Adds the unconsumed new bytes to the buffered count: either the start of an
                    // unfinished line, or the bytes that follow the identification.
                    _receivedLength += nPosition;

                    // A line that fills the whole 32 KiB receive buffer without an LF is refused;
                    // this loop does not grow the buffer.
                    if (_receivedLength >= _receiveBuffer.Length) {
                        throw new SshException( DisconnectReason.ProtocolError,
                            "Welcome message is too long.");
                    }
                } //while !bComplete

                // send the message now if it was held back
                if (!bSendFirst) {
                    _socket.Send( aCr, 0, aCr.Length, SocketFlags.None);
                }

                // progress to key exchange
                lock (_syncRoot) {
                    // KeyExchange is entered before PerformKeyExchange so its state check passes
                    // and unforced senders wait.
                    _state = SshSessionState.KeyExchange;
                }
            } catch (Exception e) {
                // From Connected, Close only marks the session Terminated and closes the socket,
                // since its disconnect attempt is rejected by SendMessage.
                Close( e);
                throw;
            }

            // Sits outside the try because PerformKeyExchange closes the session itself on
            // failure. Only this call passes true to verify the host key.
            PerformKeyExchange(null, true);
        } //ExchangeIdentification

        /// <summary>
        /// Performs key exchange.
        /// </summary>
        private void PerformKeyExchange( byte[] serverKexInit, bool verifyHostKey) {
            // Ready with no server offer is a client-started renegotiation from Negotiate, and
            // Ready with a server offer is refused. KeyExchange covers both the first exchange and
            // a server-started one, for which ProcessPackets already switched the state.
            lock (_syncRoot) {
                switch (_state) {
                    case SshSessionState.Ready:
                        if (serverKexInit != null) {
                            throw new SshException( SshExceptionStatus.OperationFailure,
                                "Cannot perform requested operation in current session state.");
                        }

                        // user initiated key renegotiation
                        _state = SshSessionState.KeyExchange;
                        break;
                    case SshSessionState.KeyExchange:
                        break;
                    default:
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Cannot perform requested operation in current session state.");
                }
            }

            WriteTrace( TraceEventType.Information, "Negotiation started.");

            try {
                // build client description and read server's
                KexInitMessage aDes = new KexInitMessage( _parameters, _serverIdentification);
                // Our KEXINIT goes out forced, and its serialized bytes are kept in aServ as the
                // client's offer. The server's offer is the one passed in, or else the next
                // transport packet.
                SendMessage( aDes, true);
                byte[] aServ = aDes.GetBytes( _encoding);

                // if no negotiation is yet in progress, await packet from server
                if (serverKexInit == null) {
                    serverKexInit = WaitForPacket( PacketQueue.Transport);
                }
                // aCli holds the server's offer, and each Negotiate call picks from it against our
                // offer in aDes; a null result means no common algorithm for that slot.
                KexInitMessage aCli = new KexInitMessage( serverKexInit, 0, serverKexInit.Length, _encoding);

                // encryption client to server
                SshEncryptionAlgorithm nC2SEnc;
                int nC2SBlockSize;
                string sC2SEncName;
                SymmetricAlgorithm aC2SEnc = aCli.NegotiateEncryptionClientToServer( aDes, out nC2SEnc, out nC2SBlockSize,
                    out sC2SEncName);

                // encryption server to client
                SshEncryptionAlgorithm nS2CEnc;
                int nS2CBlockSize;
                string sS2CEncName;
                SymmetricAlgorithm aS2CEnc = aCli.NegotiateEncryptionServerToClient( aDes, out nS2CEnc, out nS2CBlockSize,
                    out sS2CEncName);

                // MAC algs
                SshMacAlgorithm nMac1, nMac2;
                KeyedHashAlgorithm aHash1 = aCli.NegotiateMacClientToServer( aDes, out nMac1);
                KeyedHashAlgorithm aHash2 = aCli.NegotiateMacServerToClient( aDes, out nMac2);

                // compression
                string sCompC2s = aCli.NegotiateCompressionClientToServer( aDes);
                string sCompS2c = aCli.NegotiateCompressionServerToClient( aDes);

                // key exchange args
                SshKeyExchangeAlgorithm nKey;
                SshHostKeyAlgorithm nHka;
                SshKeyExchange aKey = aCli.NegotiateKeyExchange( aDes, out nKey, out nHka);

                // check
                bool bGuilty = aC2SEnc == null || aS2CEnc == null ||
                    aHash1 == null || aHash2 == null || aKey == null;

                // If the server sent a guessed key exchange packet and its guess was wrong, or
                // negotiation failed, that packet is read and dropped. It must carry a code of 30
                // or more.
                if (bGuilty || !aCli.GuessesMatch( aDes)) {
                    // skip the packet sent on a wrong guess
                    if (aCli.FirstKexPacketFollows) {
                        byte[] aPac = WaitForPacket( PacketQueue.Transport);
                        if (aPac[ 0] < 30) {
                            throw new SshException( DisconnectReason.ProtocolError,
                                string.Format( CultureInfo.InvariantCulture, "Unexpected packet {0}.", aPac[ 0]));
                        }
                    }
                }

                // A failed negotiation ends the exchange only after any guessed packet has been
                // discarded.
                if (bGuilty) {
                    throw new SshException( DisconnectReason.KeyExchangeFailed,
                        "The client and the server have no common algorithms.");
                }

                // remember old input channel
                PacketCodec aInboundOld = _inbound;

                // relay key exchange
                byte[] aSerFix, aHash, aHka;
                try {
                    // Gets both identification lines and both KEXINIT payloads, and returns three
                    // values: the secret input for key derivation, the exchange hash, and the host
                    // key that is fingerprinted below. The session is passed in so the exchange
                    // can send and wait for its own packets.
                    aKey.Exchange( this, _clientIdentification, _serverIdentificationBytes, aServ, serverKexInit, out aSerFix, out aHash, out aHka);

                    // verify host's key
                    _fingerprint = SecureShellFingerprint.Compute( aHka);
                    // The host key is checked only when verifyHostKey is set and a handler is
                    // attached; with no handler any key is accepted. A rejection fails the
                    // exchange with KeyExchangeFailed.
                    if (verifyHostKey && HostKeyVerifying != null) {
                        HostKeyVerifyingEventArgs e = new HostKeyVerifyingEventArgs(_fingerprint.Key,
                            _fingerprint.ToString(), nHka.ToString().ToLower());
                        HostKeyVerifying( this, e);
                        if (e.Accept == false) {
                            WriteTrace( TraceEventType.Information, "Fingerprint rejected.");
                            throw new SshException( DisconnectReason.KeyExchangeFailed,
                                "The fingerprint was rejected by the client.");
                        }
                    }

                    // compute session id if first kex on given session
                    if (_sessionId == null) {
                        // The first exchange hash becomes the session id and is cloned, so it
                        // stays fixed across renegotiations; public key and GSSAPI authentication
                        // use it.
                        _sessionId = (byte[]) aHash.Clone();
                    }

                    // generate keys and IVs
                    SHA1 aShaPro = SHA1.Create();
                    SshKeyDerivation aKeyGen = new SshKeyDerivation( aShaPro, aSerFix, aHash, _sessionId);
                    // Letters A–F select the IVs, encryption keys and MAC keys for each direction,
                    // as in SSH key derivation. Sizes follow the negotiated algorithms, e.g. a
                    // 128-bit block gives a 16-byte IV and a 256-bit key gives 32 bytes.
                    aC2SEnc.IV = aKeyGen.DeriveKey( 'A', aC2SEnc.BlockSize / 8);
                    aS2CEnc.IV = aKeyGen.DeriveKey( 'B', aS2CEnc.BlockSize / 8);
                    aC2SEnc.Key = aKeyGen.DeriveKey( 'C', aC2SEnc.KeySize / 8);
                    aS2CEnc.Key = aKeyGen.DeriveKey( 'D', aS2CEnc.KeySize / 8);

                    // F-Secure SSH uses a invalid length parameter for internals - fix it
                    if (nMac1 == SshMacAlgorithm.SHA1 && IsAffectedFSecure()) {
                        // For SHA1 on servers matched by IsAffectedFSecure, both MAC keys are 16
                        // bytes instead of the hash size.
                        aHash1.Key = aKeyGen.DeriveKey( 'E', 16);
                        aHash2.Key = aKeyGen.DeriveKey( 'F', 16);
                    } else {
                        // Otherwise each MAC key is the full hash size, e.g. 20 bytes for the
                        // 160-bit HMAC-SHA1.
                        aHash1.Key = aKeyGen.DeriveKey( 'E', aHash1.HashSize / 8);
                        aHash2.Key = aKeyGen.DeriveKey( 'F', aHash2.HashSize / 8);
                    }

                    // clean up
                    aShaPro.Clear();

                    // relay new key
                    NewKeysMessage aNeKe = new NewKeysMessage();
                    // NEWKEYS is sent before the outbound codec is switched, so it still goes out
                    // under the old keys and everything after it uses the new ones.
                    SendMessage( aNeKe, true);

                    if (aC2SEnc is RijndaelManaged || aS2CEnc is RijndaelManaged) {
                        WriteTrace( TraceEventType.Verbose, ".NET 3.5 not available - slow AES implementation will be used.");
                    }

                    // transform output channel
                    _outbound.Close();
                    // The new encoder wraps the previous codec, which was closed just before.
                    // Compression is flagged when negotiated and switched on now only for zlib;
                    // other non-null methods are switched on by ReceiveAuthenticationPacket after
                    // authentication succeeds.
                    _outbound = new PacketEncoder(
                        _outbound, aHash1, aC2SEnc, sCompC2s != null);
                    if (sCompC2s == "zlib") {
                        _outbound.EnableCompression();
                    }

                    // wait for server's new keys
                    byte[] apServ = WaitForPacket( PacketQueue.Transport);
                    // The server's NEWKEYS is parsed only to validate it; incoming decoding
                    // switches after it has arrived.
                    new NewKeysMessage(apServ, 0, apServ.Length, _encoding);

                } catch (Exception e) {
                    // Errors are rewrapped with a "Key exchange failed." prefix; SSH errors keep
                    // their reason and remote flag, other errors get KeyExchangeFailed.
                    SshException aX = e as SshException;
                    if (aX != null) {
                        throw new SshException(
                            aX.Reason, aX.Remote,
                            "Key exchange failed. " + e.Message, e);
                    }
                    throw new SshException( DisconnectReason.KeyExchangeFailed,
                        "Key exchange failed.", e);
                }
                // setup input decryption
                lock (_syncRoot) {
                    // The decoder is built on the codec reference saved before the exchange.
                    // Setting Ready in the same lock releases the unforced senders.
                    _inbound = new PacketDecoder(
                        aInboundOld, aHash2, aS2CEnc, sCompS2c != null);
                    if (sCompS2c == "zlib") {
                        _inbound.EnableCompression();
                    }

                    // remember algorithms
                    _algorithms = new NegotiatedAlgorithms( nMac1, nMac2, nC2SEnc, sC2SEncName,
                        nS2CEnc, sS2CEncName, nKey, nHka, nC2SBlockSize, nS2CBlockSize,
                        sCompC2s != null, sCompS2c != null);

                    // return to ready state
                    _state = SshSessionState.Ready;
                }

                WriteTrace( TraceEventType.Information, "Negotiation finished.");
            } catch (Exception e) {
                // Any failure closes the session, so a failed renegotiation also ends it.
                WriteTrace( TraceEventType.Verbose, "Negotiation failed: {0}", e);
                Close(e);
                throw;
            }
        } //PerformKeyExchange

        /// <summary>
        /// On a session still in Connected state this runs the full handshake; otherwise it starts
        /// a client-side renegotiation that skips host key verification. States outside Connected,
        /// KeyExchange and Ready end in the state error from PerformKeyExchange.
        /// </summary>
        public void Negotiate() {
            bool bBegin = false;
            lock (_syncRoot) {
                if (_state == SshSessionState.Connected) {
                    bBegin = true;
                } else {
                    bBegin = false;
                }
            }

            try {
                if (bBegin) {
                    ExchangeIdentification();
                } else {
                    PerformKeyExchange(null, false);
                }
            } catch (Exception e) {
                TraceError(e);
                throw;
            }
        }

        /// <summary>
        /// Gets the next authentication packet, handling banners.
        /// </summary>
        private byte[] ReceiveAuthenticationPacket() {
            while (true) {

                // A banner can arrive at any point during authentication, so it is consumed here
                // and the loop waits for the next packet.
                byte[] aPac = WaitForPacket( PacketQueue.Authentication);
                byte uCode = aPac[ 0];
                switch (uCode) {
                    case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                        WriteTrace( TraceEventType.Verbose, "Authentication successful.");
                        // Compression negotiated for use after authentication is switched on in
                        // both directions at success.
                        _inbound.EnableCompression();
                        _outbound.EnableCompression();
                        return aPac;
                    case (byte) SshMessageType.SSH_MSG_USERAUTH_BANNER: {
                        UserAuthBannerMessage aBan = new UserAuthBannerMessage(aPac, 0, aPac.Length, _encoding);
                        WriteTrace( TraceEventType.Information, "Received banner: {0}", aBan.Message);
                        // Handlers run on the thread doing the authentication, inside this wait.
                        if (Banner != null) {
                            Banner( this, new BannerEventArgs( aBan.Message));
                        }
                    }
                        break;
                    default:
                        return aPac;
                }
            }
        } //ReceiveAuthenticationPacket

        /// <summary>
        /// Changes user's password.
        /// </summary>
        /// <param name="userName">Username whose password to change.</param>
        /// <param name="oldPassword">Current password of the user</param>
        /// <param name="newPassword">User's new password.</param>
        public SshPasswordChangeResult ChangePassword(string userName, string oldPassword, string newPassword) {
            if (userName == null) {
                throw new ArgumentNullException( "userName");
            }
            if (oldPassword == null) {
                throw new ArgumentNullException( "oldPassword");
            }
            if (newPassword == null) {
                throw new ArgumentNullException( "newPassword");
            }

            try {
                // Uses the same _authenticating guard as Authenticate. AuthenticatePassword
                // therefore clears the flag before calling here and sets it again for a retry.
                lock (_syncRoot) {
                    if (_authenticating) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Authentication is already in progress.");
                    }
                    if (_authenticated) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Already authenticated.");
                    }
                    if (_state != SshSessionState.Ready) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Cannot perform requested operation in current session state.");
                    }
                    _authenticating = true;
                }

                try {
                    // Does nothing when the service was already accepted, as in the call from
                    // AuthenticatePassword.
                    RequestAuthenticationService();

                    // send query
                    SendMessage( new UserAuthRequestMessage( "ssh-connection", userName, oldPassword, newPassword, _encoding));

                    // process response
                    byte[] aPac = ReceiveAuthenticationPacket();
                    switch (aPac[ 0]) {
                        // Success here also marks the session authenticated.
                        case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                            _authenticated = true;
                            return SshPasswordChangeResult.Success;
                        // A repeated change request means the new password was refused; it is
                        // reported as an exception, not as a result value.
                        case (byte) SshMessageType.SSH_MSG_USERAUTH_PASSWD_CHANGEREQ:
                            // not accepted
                            throw new SshException( DisconnectReason.AuthenticationFailed,
                                "The password was not changed because the new password was not acceptable.");
                        case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                            UserAuthFailureMessage aFai = new  UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                            // AuthenticatePassword takes NotAuthenticated as the cue to log in
                            // again with the new password.
                            if (aFai.PartialSuccess) {
                                return SshPasswordChangeResult.NotAuthenticated;
                            }
                            return SshPasswordChangeResult.Failure;
                        default:
                            throw new SshException( DisconnectReason.AuthenticationFailed,
                                string.Format(CultureInfo.InvariantCulture, "Unsupported packet {0}.", aPac[ 0]));
                    }
                } finally {
                    // Cleared on every path, success included.
                    lock (_syncRoot) {
                        _authenticating = false;
                    }
                }
            } catch (Exception e) {
                TraceError(e);
                throw;
            }
        } //ChangePassword

        /// <summary>
        /// Authenticate user with private key.
        /// </summary>
        /// <param name="userName">User name to authenticate</param>
        /// <param name="privateKey">Private key to authenticate with.</param>
        public void Authenticate( string userName, SecureShellKey privateKey) {
            if (userName == null) {
                throw new ArgumentNullException( "userName");
            }
            if (privateKey == null) {
                throw new ArgumentNullException( "privateKey");
            }
            // Public key only. The password is null, so the password and keyboard-interactive
            // methods are not tried.
            Authenticate( userName, null, privateKey);
        } //Authenticate

        /// <summary>
        /// Authenticate user with password.
        /// </summary>
        public void Authenticate( string userName, string password) {
            if (userName == null) {
                throw new ArgumentNullException( "userName");
            }
            if (password == null) {
                throw new ArgumentNullException( "password");
            }
            // Password only: the shared method tries password and, where the server offers it,
            // keyboard-interactive.
            Authenticate( userName, password, null, null);
        } //Authenticate

        /// <summary>
        /// Authenticate user with password and/or public key.
        /// </summary>
        public void Authenticate( string userName, string password, SecureShellKey privateKey) {
            if (userName == null) {
                throw new ArgumentNullException( "userName");
            }
            // At least one of the password and the key must be given; with both, public key goes
            // first unless PasswordBeforePublicKey is set.
            if (password == null && privateKey == null) {
                throw new ArgumentException(
                    "Either private key or password must be specified.");
            }
            Authenticate( userName, password, privateKey, null);
        } //Authenticate

        /// <summary>
        /// Authenticate user with single signon.
        /// </summary>
        public void Authenticate( SspiCredentials credentials) {
            if (credentials == null) {
                throw new ArgumentNullException( "credentials");
            }
            // A missing user name becomes an empty string. The GSSAPI path is chosen only when the
            // server offers gssapi-with-mic and the parameters allow it.
            Authenticate( credentials.UserName ?? string.Empty, null, null, credentials);
        } //Authenticate

        /// <summary>
        /// Requests authentication service.
        /// </summary>
        private void RequestAuthenticationService() {
            // Runs once per session. The flag is set only after the server's reply has parsed as a
            // service accept, so a failure leaves it clear for the next call.
            if (!_serviceAccepted) {
                SendMessage( new ServiceRequestMessage( "ssh-userauth"), false);

                // then we wait for service acceptance from the server
                byte[] aPac = WaitForPacket( PacketQueue.Transport);
                new ServiceAcceptMessage(aPac, 0, aPac.Length, _encoding);
                // if we're here, no exception was thrown and service was accepted
                _serviceAccepted = true;
            }
        } //RequestAuthenticationService

        /// <summary>
        /// Authenticate user through gssapi-with-mic method.
        /// </summary>
        private void AuthenticateGssapi(string userName, string targetName, SspiCredentials credentials) {
            // Offers every mechanism the credentials support; the server's reply names the one it
            // picked.
            string[] aMechs = credentials.GetMechanismOids();
            WriteTrace( TraceEventType.Verbose, "Trying GSSAPI authentication ({0}).",
                string.Join( ", ", aMechs));

            // send request
            SendMessage( new UserAuthRequestMessage("ssh-connection", aMechs, userName), false);

            // get response type packet
            byte[] aPac = ReceiveAuthenticationPacket();
            string sMech;
            switch (aPac[ 0]) {
                case (byte) SshMessageType.SSH_MSG_USERAUTH_GSSAPI_RESPONSE:
                    GssapiResponseMessage aRes = new GssapiResponseMessage(aPac, 0, aPac.Length, _encoding);
                    sMech = aRes.Mechanism.Value;
                    WriteTrace( TraceEventType.Verbose, "Selected algorithm is {0}.", sMech);
                    break;

                case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                    // The failure reply is parsed for validation only; its method list is not
                    // reported.
                    new UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                    throw new SshException( DisconnectReason.AuthenticationFailed,
                        "Authentication through SSPI failed.");

                default:
                    throw new SshException( DisconnectReason.AuthenticationFailed,
                        string.Format( CultureInfo.InvariantCulture, "Unsupported packet {0}.", aPac[ 0]));
            }

            SspiContext aSspi = null;

            try {
                // Only the two mechanism ids below are mapped, to the NTLM and Kerberos SSPI
                // packages, and the Kerberos target gets a "host/" prefix.
                switch (sMech) {
                    case "1.3.6.1.4.1.311.2.2.10":
                        aSspi = new SspiContext( "NTLM",
                            SspiDirection.Outbound, targetName, SspiContextFlags.Confidentiality |
                            SspiContextFlags.Integrity, credentials.UserName,
                            credentials.Password, credentials.Domain);
                        break;
                    case "1.2.840.113554.1.2.2":
                        aSspi = new SspiContext( "Kerberos",
                            SspiDirection.Outbound, "host/" + targetName, SspiContextFlags.Confidentiality |
                            SspiContextFlags.Integrity, credentials.UserName,
                            credentials.Password, credentials.Domain);
                        break;
                    default:
                        throw new SshException( DisconnectReason.AuthenticationFailed,
                            "Unsupported SSPI mechanism.");
                }

                // process messages
                byte[] aSer = null;
                while (true) {

                    // get new gssapi token and send it
                    bool bOk = false;
                    // Each round feeds the server's last token to the context (null in the first
                    // round), sends any token it produced, and learns whether the context is
                    // complete.
                    byte[] aTok = aSspi.Initialize( aSer, out bOk);
                    if (aTok.Length > 0) {
                        SendMessage( new GssapiTokenMessage( aTok));
                    }

                    // gssapi is complete, send integrity check
                    if (bOk) {

                        // build message to integrity-check
                        PacketWriter aSec = new PacketWriter(_encoding);
                        // The MIC covers the session id, the user authentication request code, the
                        // user name, the service and the method name, in this order.
                        SshMessage.Write( aSec, _sessionId, false);
                        SshMessage.Write( aSec, (byte) SshMessageType.SSH_MSG_USERAUTH_REQUEST);
                        SshMessage.Write( aSec, userName);
                        SshMessage.Write( aSec, "ssh-connection");
                        SshMessage.Write( aSec, "gssapi-with-mic");
                        aTok = aSspi.GetMic( aSec.ToArray());

                        SendMessage( new GssapiMicMessage(aTok));
                    }

                    try {
                        // After the MIC has been sent, an OperationFailure from the wait is
                        // reported as a failed SSPI authentication.
                        aPac = ReceiveAuthenticationPacket();
                    } catch (SshException e) {
                        // integrity check not accepted
                        if (bOk && e.Status == SshExceptionStatus.OperationFailure) {
                            throw new SshException( DisconnectReason.ConnectionLost,
                                "Authentication through SSPI failed.");
                        }
                        throw;
                    }

                    // process packet
                    switch (aPac[ 0]) {
                        case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                            new UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                            throw new SshException( DisconnectReason.AuthenticationFailed,
                                "Authentication through SSPI failed.");

                        // Success counts only after the context completed and the MIC went out.
                        case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                            if (bOk) {
                                return;
                            }
                            throw new SshException( DisconnectReason.AuthenticationFailed,
                                string.Format( CultureInfo.InvariantCulture, "Unexpected packet {0}.", aPac[ 0]));

                        case (byte) SshMessageType.SSH_MSG_USERAUTH_GSSAPI_TOKEN:
                            // A token after completion is unexpected; before completion it feeds
                            // the next Initialize round.
                            if (bOk) {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    string.Format( CultureInfo.InvariantCulture, "Unexpected packet {0}.", aPac[ 0]));
                            }
                            GssapiTokenMessage aTokPac = new GssapiTokenMessage(aPac, 0, aPac.Length, _encoding);
                            aSer = aTokPac.Token;

                            break;

                        default:
                            throw new SshException( DisconnectReason.AuthenticationFailed,
                                string.Format( CultureInfo.InvariantCulture, "Unsupported packet {0}.", aPac[ 0]));
                    }
                } //while
            } catch (SspiException e) {
                // SSPI errors become AuthenticationFailed with their own message, and the context
                // is disposed on every path.
                throw new SshException( DisconnectReason.AuthenticationFailed,
                    e.Message, e);
            } finally {
                // clean up
                if (aSspi != null) {
                    aSspi.Dispose();
                }
            }
        } //AuthenticateGssapi

        /// <summary>
        /// Authenticate user through simple authentication (login and password).
        /// </summary>
        private bool AuthenticatePassword(string userName, string password, bool publicKeyTried) {
            // Returns true on success, and false when the password was rejected in a way the
            // caller may follow up; every other outcome throws. The loop repeats only after a
            // password change that needs a fresh login.
            while (true) {
                WriteTrace( TraceEventType.Verbose, "Trying password authentication for '{0}'.", userName);
                SendMessage( new UserAuthRequestMessage( "ssh-connection", userName, password, _encoding), false);

                // receive response
                byte[] aPac = ReceiveAuthenticationPacket();
                switch (aPac[ 0]) {
                    case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                        _authenticated = true;
                        UserName = userName;
                        return true;

                    case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                        UserAuthFailureMessage aFai = new UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                        if (aFai.PartialSuccess) {
                            // some methods OK, others didn't succeed
                            WriteTrace( TraceEventType.Verbose, "Partially successful.");
                        }
                        // publicKeyTried marks a password try made before a public key. A plain
                        // failure throws, and partial success returns false only while publickey
                        // is still offered.
                        if (publicKeyTried) {

                            if (aFai.PartialSuccess == false) {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    "A supplied password or user name is incorrect.");
                            }

                            // partial success - public key has to be allowed next
                            bool bPas = Array.IndexOf<string>( aFai.AuthenticationMethods,
                                "publickey") >= 0;
                            if (bPas == false) {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    string.Format( CultureInfo.InvariantCulture,
                                    "Authentication was partially successful, but server requires " +
                                    "additional authentication with: '{0}'.",
                                    string.Join( ",", aFai.AuthenticationMethods)));
                            }
                        } else {

                            // A standalone password try returns false only for a plain rejection
                            // while password is still listed; partial success, or password missing
                            // from the list, throws.
                            if (aFai.PartialSuccess) {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    string.Format( CultureInfo.InvariantCulture,
                                    "Authentication was partially successful, but server requires " +
                                    "additional authentication with: '{0}'.",
                                    string.Join( ",", aFai.AuthenticationMethods)));
                            }

                            if (Array.IndexOf<string>( aFai.AuthenticationMethods, "password") < 0) {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    string.Format( CultureInfo.InvariantCulture,
                                    "Authentication method not supported. Supported " +
                                    "methods: '{0}'.", string.Join( ",", aFai.AuthenticationMethods)));
                            }
                        }
                        return false;

                    case (byte) SshMessageType.SSH_MSG_USERAUTH_PASSWD_CHANGEREQ:
                        // allow the password change request
                        _authenticating = false;

                        // _authenticating was cleared just above so that ChangePassword passes its
                        // in-progress check.
                        PasswordChangeRequestMessage aPas = new PasswordChangeRequestMessage(aPac, 0, aPac.Length, _encoding);
                        bool bNac = false;
                        bool bRetry = false;
                        // The handler is asked for a new password until it cancels or a change
                        // works, and bNac tells it the previous attempt failed. No handler, or a
                        // cancel, ends in PasswordChangeRequired.
                        while (true) {
                            PasswordChangeRequestEventArgs e = new PasswordChangeRequestEventArgs(aPas.Prompt, aPas.Language, bNac);
                            if (PasswordChangeRequest == null) {
                                break;
                            }
                            PasswordChangeRequest( this, e);
                            if (e.Cancel) {
                                break;
                            }

                            SshPasswordChangeResult nRes = ChangePassword( userName, password,
                                e.NewPassword);
                            if (nRes == SshPasswordChangeResult.Success) {
                                _authenticated = true;
                                return true;
                            }
                            // With NotAuthenticated the outer loop logs in again using the new
                            // password.
                            if (nRes == SshPasswordChangeResult.NotAuthenticated) {
                                password = e.NewPassword;
                                bRetry = true;
                                break;
                            }
                            bNac = true;
                        }
                        if (bRetry) {
                            // Restores the flag so that authentication packets are queued again
                            // for the retried request.
                            _authenticating = true;
                            continue;
                        }

                        // not handled
                        throw new SshException( SshExceptionStatus.PasswordChangeRequired,
                            "The user must change the password first.");

                    default:
                        throw new SshException( DisconnectReason.AuthenticationFailed,
                            string.Format( CultureInfo.InvariantCulture, "Unsupported packet {0}.", aPac[ 0]));
                }
            }
        } //AuthenticatePassword

        /// <summary>
        /// Authenticate user through keyboard-interactive method.
        /// </summary>
        private bool AuthenticateInteractive(string userName, string password) {
            WriteTrace( TraceEventType.Verbose, "Trying interactive authentication for '{0}'.", userName);
            // An empty submethod list leaves the choice of prompts to the server.
            SendMessage( new UserAuthRequestMessage( "ssh-connection", userName, new string[0]), false);

            // nNac counts the info requests received, bEvent records that the event supplied
            // answers, and bPas records that the stored password was sent.
            int nNac = 0;
            bool bEvent = false;
            bool bPas = false;
            while (true) {
                // get server's request
                byte[] aPac = ReceiveAuthenticationPacket();
                switch (aPac[ 0]) {
                    case (byte) SshMessageType.SSH_MSG_USERAUTH_INFO_REQUEST:
                        break;

                    case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                        _authenticated = true;
                        UserName = userName;
                        return true;

                    case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                        UserAuthFailureMessage aFai = new UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                        // A failure before any prompt means the method is not usable. After
                        // prompts, if keyboard-interactive is still offered, a failure where only
                        // the stored password was sent returns false; answers from the event, or
                        // no password sent at all, throw.
                        if (nNac > 0) {
                            if (Array.IndexOf<string>( aFai.AuthenticationMethods, "keyboard-interactive") >= 0) {
                                if (bEvent || !bPas) {
                                    throw new SshException( DisconnectReason.AuthenticationFailed,
                                        "Supplied information not accepted by the server.");
                                }
                                return false;
                            }
                            if (aFai.PartialSuccess) {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    string.Format( CultureInfo.InvariantCulture,
                                    "Authentication was partially successful, but server requires " +
                                    "additional authentication with: '{0}'.",
                                    string.Join( ",", aFai.AuthenticationMethods)));
                            }
                        }
                        throw new SshException( DisconnectReason.AuthenticationFailed,
                            string.Format( CultureInfo.InvariantCulture,
                            "Authentication method not supported. Supported " +
                            "methods: '{0}'.", string.Join( ",", aFai.AuthenticationMethods)));

                    default:
                        throw new SshException(
                            DisconnectReason.AuthenticationFailed, String.Format(
                            CultureInfo.InvariantCulture, "Unexpected packet {0}.", aPac[ 0]));
                }
                nNac++;

                // server requests information
                UserAuthInfoRequestMessage aReq = new UserAuthInfoRequestMessage(aPac, 0, aPac.Length, _encoding);
                UserAuthInfoResponseMessage aRes = null;

                // send password
                if (bPas == false && aReq.Prompts.Length == 1
                        && aReq.Prompts[ 0].IndexOf( "assword:") >= 0) {
                    // The password answers at most one request, with a single prompt containing
                    // "assword:" such as "Password:"; later prompts go to the event.
                    bPas = true;
                    aRes = new UserAuthInfoResponseMessage(new string[] { password});
                }

                // The echo flags are negated for the event args. An empty item list from the
                // handler falls through to the checks below.
                if (aRes == null && AuthenticationRequest != null) {
                    // request event handling
                    SshAuthenticationRequestEventArgs e = new SshAuthenticationRequestEventArgs(
                        aReq.Name, aReq.Instruction, aReq.Prompts, Array.ConvertAll(aReq.Echoes, echo => !echo));
                    WriteTrace(TraceEventType.Information, "Authentication request event called.");
                    AuthenticationRequest(this, e);
                    if (e.Cancel) {
                        WriteTrace(TraceEventType.Information, "Authentication canceled.");
                        throw new SshException(
                            DisconnectReason.AuthenticationFailed, "Authentication canceled.");
                    }
                    if (e.Items.Count > 0) {
                        bEvent = true;
                        aRes = new UserAuthInfoResponseMessage( e.Items.GetResponses());
                    }
                }

                if (aRes == null && aReq.Prompts.Length == 0) {
                    // informative prompt, answered by an empty response
                    aRes = new UserAuthInfoResponseMessage(new string[] { });
                }

                // An unanswerable prompt ends authentication with the prompt text and the pass
                // count in the message, e.g. pass 2 for the second request.
                if (aRes == null) {
                    throw new SshException( DisconnectReason.AuthenticationFailed,
                        String.Format(
                        CultureInfo.InvariantCulture, "Authentication prompt '{0}' (pass {1}) " +
                        "cannot be answered programatically. Use AuthenticationRequest " +
                        "event instead.", String.Join(",", aReq.Prompts), nNac));
                }

                SendMessage( aRes, false);
            }
        } //AuthenticateInteractive

        /// <summary>
        /// Authenticate user with password and/or private key or single signon.
        /// </summary>
        private void Authenticate(string userName, string password, SecureShellKey privateKey, SspiCredentials credentials) {
            try {
                // Receives the GSSAPI target name when credentials are given.
                string sTask = null;

                lock (_syncRoot) {
                    if (_authenticating) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Authentication is already in progress.");
                    }
                    if (_authenticated) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Already authenticated.");
                    }
                    if (_state != SshSessionState.Ready) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Cannot perform requested operation in current session state.");
                    }
                    // GSSAPI needs a target name: the credentials' own, or else the host name
                    // given to Connect. With neither, the call fails before any packet is sent.
                    if (credentials != null) {
                        // target name used for gssapi only
                        sTask = credentials.TargetName;
                        if (sTask == null) {
                            sTask = _hostName;
                        }
                        if (sTask == null) {
                            throw new InvalidOperationException(
                                "The target hostname needs to be specified.");
                        }
                    }

                    // Set before the first request so that DispatchPacket queues the replies
                    // instead of treating them as unexpected.
                    _authenticating = true;
                }

                try {

                    // does nothing if the service was already accepted
                    RequestAuthenticationService();

                    string[] aAuthRes = null;
                    byte[] aPac;

                    // request allowed auth methods
                    SendMessage( new UserAuthRequestMessage("ssh-connection", userName), false);
                    // The request carrying only the user name probes the server: a failure lists
                    // the allowed methods, and a success means no further proof is needed.
                    while (aAuthRes == null) {

                        // get response type packet
                        aPac = ReceiveAuthenticationPacket();
                        byte uCode = aPac[ 0];
                        switch (uCode) {
                            case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                                UserAuthFailureMessage aFai = new UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                                aAuthRes = aFai.AuthenticationMethods;
                                WriteTrace( TraceEventType.Verbose,
                                    "Allowed authentication methods: {0}.", string.Join( ", ", aAuthRes));
                                break;

                            case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                                _authenticated = true;
                                UserName = userName;
                                return;

                            default:
                                throw new SshException(
                                    DisconnectReason.AuthenticationFailed, String.Format(
                                    CultureInfo.InvariantCulture, "Unsupported packet {0}.", aPac[ 0]));
                        }
                    } //while not aAuthRes

                    // Each method is tried only when the server lists it and the parameter flags
                    // allow it.
                    SshAuthenticationMethod nAmf = _parameters.AuthenticationMethods;

                    // choose authentication method
                    bool bGif = Array.IndexOf<string>(
                        aAuthRes, "gssapi-with-mic") >= 0 &&
                        (nAmf & SshAuthenticationMethod.GssapiWithMic) != 0;
                    bool bKey = Array.IndexOf<string>(
                        aAuthRes, "publickey") >= 0 &&
                        (nAmf & SshAuthenticationMethod.PublicKey) != 0;
                    bool bPad = Array.IndexOf<string>(
                        aAuthRes, "password") >= 0 &&
                        (nAmf & SshAuthenticationMethod.Password) != 0;
                    bool bKai = Array.IndexOf<string>(
                        aAuthRes, "keyboard-interactive") >= 0 &&
                        (nAmf & SshAuthenticationMethod.KeyboardInteractive) != 0;

                    // Methods are tried in this order: GSSAPI when credentials were given, public
                    // key (optionally preceded by a password try), password, then
                    // keyboard-interactive.
                    if (credentials != null) {
                        if (bGif) {
                            AuthenticateGssapi( userName, sTask, credentials);
                            _authenticated = true;
                            UserName = userName;
                            return;
                        }
                    }

                    if (privateKey != null) {
                        if (bKey) {
                            // With PasswordBeforePublicKey set, a password try comes first; false
                            // from it means the server still offers publickey after a partial
                            // success.
                            if (password != null) {
                                // try password first if requested
                                if (bPad && (_options & SshSessionOptions.PasswordBeforePublicKey) != 0
                                    && AuthenticatePassword( userName, password, true)) {
                                    _authenticated = true;
                                    UserName = userName;
                                    return;
                                }
                            }
                            WriteTrace( TraceEventType.Verbose, "Trying public key authentication for '{0}'.", userName);
                            // The signed request uses the session id fixed by the first key
                            // exchange.
                            SendMessage( new UserAuthRequestMessage( "ssh-connection", userName, _sessionId, privateKey), false);

                            // receive success or failure
                            aPac = ReceiveAuthenticationPacket();
                            switch (aPac[ 0]) {
                                case (byte) SshMessageType.SSH_MSG_USERAUTH_SUCCESS:
                                    _authenticated = true;
                                    UserName = userName;
                                    return;

                                case (byte) SshMessageType.SSH_MSG_USERAUTH_FAILURE:
                                    UserAuthFailureMessage aFai = new UserAuthFailureMessage(aPac, 0, aPac.Length, _encoding);
                                    // A plain failure ends authentication. Partial success
                                    // continues with password or keyboard-interactive, taken from
                                    // the server's new list alone, and requires a password.
                                    if (aFai.PartialSuccess == false) {
                                        throw new SshException( DisconnectReason.AuthenticationFailed,
                                            "A supplied public key was not accepted by the server or the user name is incorrect.");
                                    }

                                    // partially accepted, another method is required
                                    WriteTrace( TraceEventType.Verbose, "Partially successful.");
                                    bPad = Array.IndexOf<string>( aFai.AuthenticationMethods,
                                        "password") >= 0;
                                    bKai = Array.IndexOf<string>( aFai.AuthenticationMethods,
                                        "keyboard-interactive") >= 0;
                                    if (password == null || (!bPad && !bKai)) {
                                        throw new SshException( DisconnectReason.AuthenticationFailed,
                                            string.Format( CultureInfo.InvariantCulture,
                                            "Authentication was partially successful, but server requires " +
                                            "additional authentication with: '{0}'.",
                                            string.Join( ",", aFai.AuthenticationMethods)));
                                    }
                                    break;

                                default:
                                    throw new SshException(
                                        DisconnectReason.AuthenticationFailed, String.Format(
                                        CultureInfo.InvariantCulture, "Unsupported packet {0}.", aPac[ 0]));
                            }
                        }
                    }

                    if (password != null) {
                        if (bPad) {
                            // AuthenticatePassword sets the authenticated state itself on success.
                            // After a rejection, keyboard-interactive with the same password
                            // follows only when it is offered and the server is flagged
                            // _isLegacyServer; otherwise the call fails.
                            if (AuthenticatePassword( userName, password, false)) {
                                return;
                            }
                            // failed password authentication, try keyboard interactive on older servers
                            if (bKai && _isLegacyServer) {
                                WriteTrace( TraceEventType.Information,
                                    "Unsuccessful authentication, trying interactive instead.");
                            } else {
                                throw new SshException( DisconnectReason.AuthenticationFailed,
                                    "A supplied password or user name is incorrect.");
                            }
                        }

                        // Also reached directly when keyboard-interactive is offered but password
                        // is not.
                        if (bKai) {
                            if (AuthenticateInteractive( userName, password)) {
                                return;
                            }
                            throw new SshException( DisconnectReason.AuthenticationFailed,
                                "A supplied password or user name is incorrect.");
                        }
                    }

                    // no more authentication methods
                    throw new SshException( DisconnectReason.AuthenticationFailed,
                        string.Format( CultureInfo.InvariantCulture,
                        "No suitable authentication method is supported. Supported " +
                        "methods: '{0}'.", string.Join( ",", aAuthRes)));
                } finally {
                    // Cleared on every path, so a later call passes the in-progress check again.
                    lock (_syncRoot) {
                        _authenticating = false;
                    }
                }
            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        } //Authenticate

        #endregion
        #region Channel stuff

        /// <summary>
        /// The removed channel becomes _activeChannel, whose id DispatchPacket still accepts for
        /// extended data and channel requests.
        /// </summary>
        internal void RemoveChannel( SshChannel channel) {
            lock (_channels.SyncRoot) {
                _channels.Remove( channel.LocalId);
                _activeChannel = channel;
            }
        } //RemoveChannel

        /// <summary>
        /// Creates a new channel.
        /// </summary>
        private SshChannel CreateChannel( ChannelType channelType, int windowSize) {
            lock (_channels.SyncRoot) {

                uint uNum;

                // obtain channel id that is not yet in use
                if (_channels.Count == 0) {
                    // The first channel of an empty table gets id 0; later ones get random 32-bit
                    // ids, retried until one is not in the table.
                    uNum = 0;
                } else {
                    byte[] aBuf = new byte[ 4];
                    do {
                        RandomGenerator.GetBytes( aBuf, 0, aBuf.Length);
                        uNum = BitConverter.ToUInt32( aBuf, 0);
                    } while (_channels.ContainsKey( uNum));
                }

                // The channel is registered before its open request goes out, so the replies to
                // that request can be routed to it.
                SshChannel aGan = new SshChannel( this, uNum, channelType, windowSize, _encoding);
                _channels.Add( uNum, aGan);

                return aGan;
            }
        } //CreateChannel

        /// <summary>
        /// Determines if the channel is still being opened.
        /// </summary>
        private object IsChannelOpening( object[] args) {
            // WaitCondition for OpenChannel. It keeps waiting while the channel is Opening and
            // returns null once the channel has opened, failed, or the session has ended.
            SshChannel aChl = (SshChannel) args[ 0];
            if (_state == SshSessionState.Terminated) {
                return null;
            }
            if (aChl.State == ChannelState.Opening) {
                // keep waiting
                return KeepWaiting;
            }
            return null; // opened or failed
        } //IsChannelOpening

        /// <summary>
        /// Sends a request to open new channel.
        /// </summary>
        private SshChannel OpenChannel(ChannelType channelType, int windowSize, params object[] args) {
            try {
                lock (_syncRoot) {
                    // Ready is the only accepted state; authentication is not checked here.
                    if (_state != SshSessionState.Ready) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Cannot perform requested operation in current session state.");
                    }
                }
                // request channel opening
                SshChannel aChl = CreateChannel( channelType, windowSize);

                // Extra args, such as host and port for direct-tcpip, go into the open request.
                ChannelOpenMessage aReq = new ChannelOpenMessage(aChl, args);
                SendMessage( aReq);

                // wait until confirmed
                StartWait();
                WaitCondition aRes = new WaitCondition( IsChannelOpening);
                // Blocks until the server confirms or refuses the open; a refusal shows up as the
                // channel's OpenError, which is thrown below.
                ProcessPackets( aRes, aChl);

                if (_state == SshSessionState.Terminated) {
                    throw new SshException( SshExceptionStatus.ConnectionClosed,
                        "The session was closed by the remote connection end.");
                }
                if (aChl.OpenError != null) {
                    throw aChl.OpenError;
                }

                return aChl;
            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        } //OpenChannel

        /// <summary>
        /// Opens a session channel.
        /// </summary>
        public SshChannel OpenSession( ChannelType channelType, int windowSize) {
            if (channelType != ChannelType.Session) {
                throw new SshException( SshExceptionStatus.OperationFailure,
                    "This method can only open session channels.");
            }
            return OpenChannel( channelType, windowSize);
        } //OpenSession

        /// <summary>
        /// Opens a default session channel.
        /// </summary>
        public SshChannel OpenSession() {
            // Uses a default window of 128 KiB (131072 bytes).
            return OpenChannel( ChannelType.Session, 128 * 1024);
        } //OpenSession

        /// <summary>
        /// Opens a direct-tcpip channel.
        /// </summary>
        public SshChannel OpenDirectTcpIp( IPEndPoint endPoint) {
            // The address is sent in its text form, together with the endpoint's port.
            return OpenChannel( ChannelType.DirectTcpIp, 128 * 1024, endPoint.Address.ToString(), endPoint.Port);
        } //OpenDirectTcpIp

        /// <summary>
        /// Opens a direct-tcpip channel.
        /// </summary>
        public SshChannel OpenDirectTcpIp( string host, int port) {
            return OpenChannel( ChannelType.DirectTcpIp, 128 * 1024, host, port);
        } //OpenDirectTcpIp

        /// <summary>
        /// Builds credentials from name, password and domain and takes the GSSAPI path of
        /// Authenticate.
        /// </summary>
        public void AuthenticateGssApi(string userName, string password, string domain) {
            Authenticate( new SspiCredentials( userName, password, domain));
        }

        /// <summary>
        /// Forced, so it is sent even during a key exchange.
        /// </summary>
        public void KeepAlive() {
            // send keep-alive message
            SendMessage( new IgnoreMessage( null), true);
        } //KeepAlive

        #endregion
        #region Forwarding responses processing

        /// <summary>
        /// Determines if the response has been processed.
        /// </summary>
        private object IsRequestCompleted( object[] args) {
            // Returns the request's Data once it is complete, null once the session has
            // terminated, and otherwise KeepWaiting.
            PendingGlobalRequest aFwd = (PendingGlobalRequest) args[ 0];
            if (_state == SshSessionState.Terminated) {
                return null;
            }
            if (aFwd.IsCompleted) {
                return aFwd.Data;
            }
            return KeepWaiting; // still waiting
        } //IsRequestCompleted

        /// <summary>
        /// Sends a request and awaits response.
        /// </summary>
        /// <returns>Response values, null if the request failed.</returns>
        private object[] SendGlobalRequest(GlobalRequestMessage request, GlobalRequestType kind) {
            PendingGlobalRequest aReq = new PendingGlobalRequest(request, kind);

            object aRes;
            // Sending and enqueuing share one lock, so the pending queue holds requests in the
            // order they went out; DispatchPacket relies on that order to pair replies.
            lock (_requestQueue.SyncRoot) {

                // send request
                SendMessage(request);

                _requestQueue.Enqueue( aReq);
            }

            // wait for response
            StartWait();
            WaitCondition aAit = new WaitCondition( IsRequestCompleted);
            // Waits through ProcessPackets; the result is the completed request's data or null.
            aRes = ProcessPackets( aAit, aReq);

            if (_state == SshSessionState.Terminated) {
                throw new SshException( SshExceptionStatus.ConnectionClosed,
                    "The session was closed by the remote connection end.");
            }

            // Results that are not arrays, null included, give null, which callers treat as
            // refusal.
            return aRes as object[];
        }

        #endregion
        #region TCP Port forwarding

        /// <summary>
        /// Open socket for listening custom port on server and forwarding it to local resource.
        /// </summary>
        /// <param name="address">Address to listen on at the remote end.</param>
        /// <param name="port">Port to open on remote end for listening, 0 for any.</param>
        /// <returns>Object that must be used in CancelForwarding( ) call to stop forwarding.
        /// </returns>
		public SshForwardingHandle ForwardRemotePort( string address, int port) {
            // Port 0 asks for any port; 1–65535 asks for a fixed one.
            if (address == null) {
                throw new ArgumentNullException( "address");
            }
            if (port < 0 || port > 65535) {
                throw new ArgumentOutOfRangeException( "port", port,
                    "Port is out of range of valid values.");
            }

            try {

                // A fixed port that already has a local queue is refused before the server is
                // contacted.
                if (port != 0) {
                    // ensure no queue exists for the given port
                    lock (_forwardingQueues.SyncRoot) {
                        if (_forwardingQueues.ContainsKey(port)) {
                            throw new SshException( SshExceptionStatus.OperationFailure,
                                "The specified port is already forwarder.");
                        }
                    }
                }

                if (_nextForwardPort == 0) {
                    // Seeded from the tick count when zero, which gives 0–2999 for positive
                    // counts, and then advanced by 7 modulo 9997 on each try.
                    _nextForwardPort = Environment.TickCount % 3000;
                }

                // For servers flagged _isOpenSsh, a requested port 0 is replaced by ports the
                // client picks in 50000–59996. Each is requested as ForwardPort, with at most 16
                // requests to the server.
                if (port == 0 && _isOpenSsh) {
                    // choose the port ourselves

                    int nDrop = 0; // avoid endless loop if something acts weird
                    for (int i=0; i<16; i++) {
                        if (nDrop >= 1024) {
                            break;
                        }
                        // Example: with _nextForwardPort at 1234 the port tried is 51234, and the
                        // next try starts from 1241, that is port 51241.
                        int nPort = _nextForwardPort + SendBufferSize;
                        _nextForwardPort = (_nextForwardPort + 7) % 9997;
                        lock (_forwardingQueues.SyncRoot) {
                            // Ports already forwarded locally are skipped without counting as a
                            // try, and nDrop caps these skips at 1024.
                            if (_forwardingQueues.ContainsKey(nPort)) {
                                i--; // don't count this one
                                nDrop++;
                                continue;
                            }
                        }
                        GlobalRequestMessage aReq = new GlobalRequestMessage(
                            "tcpip-forward", true, address, nPort);
                        object[] aPtt = SendGlobalRequest( aReq, GlobalRequestType.ForwardPort);
                        // A non-null reply means the server bound the port, and DispatchPacket has
                        // already created its queue.
                        if (aPtt != null) {
                            port = nPort;
                            break;
                        }
                    }
                    if (port == 0) {
                        // we couldn't find a free port
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Unable to start port forwarding.");
                    }
                } else {
                    GlobalRequestMessage aReq = new GlobalRequestMessage(
                        "tcpip-forward", true, address, port);
                    // Port 0 is sent as ForwardAnyPort, so DispatchPacket reads the port the
                    // server assigned from the reply; a fixed port is sent as ForwardPort.
                    object[] aPtt = SendGlobalRequest( aReq, port == 0 ? GlobalRequestType.ForwardAnyPort : GlobalRequestType.ForwardPort);
                    if (aPtt == null) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "Unable to start port forwarding.");
                    }

                    if (port == 0) {
                        // the port assigned by the server
                        port = (int) (uint) aPtt[ 0];
                    }
                }

                // The handle carries the address and final port that CancelForwarding and
                // AcceptForwardedChannel look up.
                SshForwardingHandle aClient = new SshForwardingHandle( address, port);
                return aClient;
            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        }

        /// <summary>
        /// Stop forwarding.
        /// </summary>
        /// <param name="handle">Forwarding handle to discard.</param>
        public void CancelForwarding( SshForwardingHandle handle) {
            if (handle == null) {
                throw new ArgumentNullException( "handle");
            }

            try {
                int nPort = handle.Port;
                Queue aQueue;

                // unbind the queue
                lock (_forwardingQueues.SyncRoot) {
                    // The queue is unbound first, so connections arriving from now on are refused
                    // by DispatchPacket instead of being queued.
                    aQueue = _forwardingQueues[ nPort] as Queue;
                    if (aQueue == null) {
                        throw new SshException( SshExceptionStatus.OperationFailure,
                            "The specified forwarding hadle is no longer valid.");
                    }
                    _forwardingQueues.Remove( nPort);
                }

                // reject all pending connections
                ChannelOpenMessage aCon;
                while (true) {
                    lock (aQueue.SyncRoot) {
                        if (aQueue.Count > 0) {
                            aCon = (ChannelOpenMessage) aQueue.Dequeue();
                        } else {
                            aCon = null;
                        }
                    }
                    if (aCon == null) {
                        break;
                    }
                    // Pending connections that were never accepted are refused with reason 0 and
                    // an empty description.
                    ChannelOpenFailureMessage aCls = new ChannelOpenFailureMessage( aCon.SenderChannel, 0, "");
                    SendMessage( aCls);
                }

                // send query
                GlobalRequestMessage aReq = new GlobalRequestMessage(
                    "cancel-tcpip-forward", true, handle.Address, handle.Port);
                // The server is asked to stop listening last; a refused cancel throws even though
                // the local queue is already gone.
                object[] aRep = SendGlobalRequest( aReq, GlobalRequestType.CancelForwarding);
                if (aRep == null) {
                    throw new SshException( SshExceptionStatus.OperationFailure,
                        "Unable to start port forwarding.");
                }
            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        }

        /// <summary>
        /// Waits for a connection to port previously open with ForwardRemotePort( ).
        /// </summary>
        /// <param name="handle">Forwarding handle.</param>
        /// <param name="timeout">Time to wait in milliseconds.</param>
        public SshChannel AcceptForwardedChannel(SshForwardingHandle handle, int timeout) {
            if (handle == null) {
                throw new ArgumentNullException( "handle");
            }

            try {
                // A handle whose port has no queue, such as one already cancelled, is refused.
                int nPort = handle.Port;
                Queue q;
                lock (_forwardingQueues.SyncRoot) {
                    q = _forwardingQueues[ nPort] as Queue;
                }
                if (q == null) {
                    throw new SshException( SshExceptionStatus.OperationFailure,
                        "The specified forwarding hadle is no longer valid.");
                }

                // Timeout 1 means a single check, values above 1 are a limit in milliseconds, and
                // 0 or negative waits with no limit. For example, with 5000 the call returns null
                // on the first pass that comes more than 5000 ms after this tick with no request
                // queued.
                int nTime = Environment.TickCount;
                StartWait();

                // wait for data on queue
                while (true) {
                    // A null condition makes ProcessPackets handle only pending input, so each
                    // pass dispatches what has arrived and returns; the trailing arguments are not
                    // read.
                    ProcessPackets( null, q, nTime, timeout);
                    if (_state == SshSessionState.Terminated) {
                        throw new SshException( SshExceptionStatus.ConnectionClosed,
                            "The session was closed by the remote connection end.");
                    }

                    // see if there is a connection request to be processed
                    ChannelOpenMessage aReq;
                    lock (q.SyncRoot) {
                        if (q.Count > 0) {
                            aReq = (ChannelOpenMessage) q.Dequeue();
                        } else {
                            aReq = null;
                        }
                    }
                    if (aReq != null) {
                        // Accepting creates a local channel with a 128 KiB window, and its
                        // confirmation is sent to the server.
                        SshChannel aChl = CreateChannel(ChannelType.ForwardedTcpIp, 128 * 1024);
                        ChannelOpenConfirmationMessage aChc = aChl.Accept( aReq);
                        SendMessage( aChc);
                        return aChl;
                    }

                    // end if timeout passed
                    if (timeout == 1) {
                        return null;
                    }
                    if (timeout > 1) {
                        int nDur = Environment.TickCount - nTime;
                        if (nDur > timeout) {
                            // elapsed
                            break;
                        }
                    }
                }

                return null;
            } catch (Exception e) {
                TraceError( e);
                throw;
            }
        }

        public SshChannel AcceptForwardedChannel( SshForwardingHandle handle) {
            // A timeout of -1 waits until a connection arrives or the session ends.
            return AcceptForwardedChannel( handle, -1);
        }

        /// <summary>
        /// Every call returns the same factory, created under _syncRoot.
        /// </summary>
        public ISocketFactory GetSocketFactory() {
            lock( _syncRoot ) {
                if( _transportFactory == null ) {
                    _transportFactory = new TransportFactory( this);
                }
                return _transportFactory;
            }
        }

        /// <summary>
        /// Sentinel compared by reference: conditions return it to keep ProcessPackets waiting, and
        /// null or any other value ends the wait.
        /// </summary>
        internal static readonly object KeepWaiting = new object();

        /// <summary>
        /// Each CreateSocket call returns a new ChannelSocket over the same session.
        /// </summary>
        private class TransportFactory: ISocketFactory {
            private readonly SshSession _session;
            public TransportFactory( SshSession session) {
                _session = session;
            }
            public ISocket CreateSocket() {
                return new ChannelSocket( _session);
            }
        }

        /// <summary>
        /// Run by ProcessPackets before each packet, with the extra arguments that were passed to
        /// ProcessPackets.
        /// </summary>
        internal delegate object WaitCondition( object[] args);

        #endregion
    } //SshSession
}
