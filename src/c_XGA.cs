using System;
using System.Text;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;

/// <summary>
/// Placeholder until the channels issue is done: one channel of a session.
/// </summary>
internal class c_XGA {
    public c_XGA(c_QHA session, uint id, ChannelType type, int windowSize, Encoding encoding) {
        throw new NotSupportedException();
    }

    public c_QHA c_E5D { get { throw new NotSupportedException(); } }
    public uint c_DFQ { get { throw new NotSupportedException(); } }
    public ChannelType c_MAA { get { throw new NotSupportedException(); } }
    public int c_EFQ { get { throw new NotSupportedException(); } }
    public ChannelState c_MB { get { throw new NotSupportedException(); } }
    public Exception c_KJO { get { throw new NotSupportedException(); } }
    public int c_TXB { get { throw new NotSupportedException(); } }
    public void c_HIQ(byte[] data, int offset, int count) { throw new NotSupportedException(); }
    public ChannelOpenConfirmationMessage c_UIQ(ChannelOpenMessage request) { throw new NotSupportedException(); }
    public void c_C1D() { throw new NotSupportedException(); }
    public void c_XIQ(bool wait) { throw new NotSupportedException(); }
    public bool c_RWB(int microSeconds, c_W mode) { throw new NotSupportedException(); }
    public int c_HXB(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public int c_LXB(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public void c_AUB() { throw new NotSupportedException(); }
}
