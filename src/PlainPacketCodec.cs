/*
 * Frames SSH packets with no encryption or MAC. Encode writes the length and padding-length fields
 * and appends random padding. Decoding is split in two: DecodeHeader reads the first 5 bytes and
 * returns the packet's full size, then DecodePayload copies the payload out, and the two must be
 * called in that order for each packet.
 */
using System;
using ComponentPro.Net;

/// <summary>
/// The codec before the first SSH_MSG_NEWKEYS: no cipher, no MAC, random padding to a multiple of
/// 8 bytes (at least 4). SequenceNumber is the number of the last packet, so the first is 0.
/// </summary>
internal class PlainPacketCodec : PacketCodec {
    /// <summary>
    /// Starts at uint.MaxValue so that the first increment wraps to 0.
    /// </summary>
    private uint sequenceNumber = uint.MaxValue;
    private int payloadLength = -1;
    private byte[] payload = new byte[0];

    public override uint SequenceNumber {
        get {
            return sequenceNumber;
        }
    }

    public override int BlockSize {
        get {
            return 8;
        }
    }

    public override int MacSize {
        get {
            return 0;
        }
    }

    public override int DecodeHeader(byte[] packet) {
        int packetLength = packet[0] << 24 | packet[1] << 16 | packet[2] << 8 | packet[3];
        int paddingLength = packet[4];
        // A first length byte above 0x7F makes packetLength negative. Padding must be at least 4
        // bytes and the payload at least 1.
        if (packetLength < 0 || paddingLength < 4 || packetLength - paddingLength - 1 < 1)
            throw new SshException(DisconnectReason.ProtocolError, "Received invalid packet.");
        payloadLength = packetLength - paddingLength - 1;
        return packetLength + 4;
    }

    public override int DecodePayload(byte[] packet, out byte[] output) {
        if (payloadLength < 0)
            throw new InvalidOperationException("Invalid decoder state.");
        if (payload.Length < payloadLength)
            payload = new byte[payloadLength];
        Array.Copy(packet, 5, payload, 0, payloadLength);
        int length = payloadLength;
        payloadLength = -1;
        sequenceNumber++;
        output = payload;
        return length;
    }

    public override int Encode(byte[] packet, int count, byte[] output) {
        // Pads the 5 header bytes plus the payload to a multiple of 8. For count 10, 8 - 15 % 8 =
        // 1 is raised to 9, giving packetLength 20 and 24 bytes in all; output must hold up to
        // count + 16 bytes.
        int paddingLength = 8 - (count + 5) % 8;
        if (paddingLength < 4)
            paddingLength += 8;
        int packetLength = count + paddingLength + 1;
        output[0] = (byte)(packetLength >> 24);
        output[1] = (byte)(packetLength >> 16);
        output[2] = (byte)(packetLength >> 8);
        output[3] = (byte)packetLength;
        output[4] = (byte)paddingLength;
        Array.Copy(packet, 0, output, 5, count);
        RandomGenerator.GetBytes(output, count + 5, paddingLength);
        sequenceNumber++;
        return packetLength + 4;
    }
}
