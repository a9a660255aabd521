using System;
using System.IO;
using System.Security.Cryptography;
using ComponentPro.Net;

/// <summary>
/// Placeholder until the key files issue is done: a private key and its files.
/// </summary>
internal class c_GG {
    public c_GG() {
    }

    public c_GG(RSAParameters parameters) {
        throw new NotSupportedException();
    }

    public c_GG(DSAParameters parameters) {
        throw new NotSupportedException();
    }

    public string c_JJD {
        get {
            throw new NotSupportedException();
        }
        set {
            throw new NotSupportedException();
        }
    }

    public c_GG c_BEC {
        get {
            throw new NotSupportedException();
        }
    }

    public c_GE c_CEC {
        get {
            throw new NotSupportedException();
        }
    }

    public void c_SDC(Stream input, string password) {
        throw new NotSupportedException();
    }

    public void c_LAC(Stream output, string password, c_GE cipher) {
        throw new NotSupportedException();
    }

    public void c_LAC(Stream output, string password, SecureShellKeyFormat format) {
        throw new NotSupportedException();
    }

    public byte[] c_SGC() {
        throw new NotSupportedException();
    }

    public DSAParameters c_AEC() {
        throw new NotSupportedException();
    }

    public RSAParameters c_XDC() {
        throw new NotSupportedException();
    }
}
