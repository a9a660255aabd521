/*
 * Holds the algorithm and option choices for an SSH session. Every setter first calls
 * CheckWritable. Once AsReadOnly has produced a frozen copy, that copy rejects every change with
 * InvalidOperationException, while the object it came from stays writable. The enum setters refuse
 * None.
 */
using ComponentPro.Net;

internal class SshParameters
{
    private SshMacAlgorithm _macAlgorithm = SshMacAlgorithm.Any;
    public SshMacAlgorithm MacAlgorithm
    {
        get { return _macAlgorithm; }
        set
        {
            CheckWritable();
            if (value == SshMacAlgorithm.None) throw new System.ArgumentException("Missing algorithm.", "value");
            _macAlgorithm = value;
        }
    }

    private SshEncryptionAlgorithm _encryptionAlgorithm = SshEncryptionAlgorithm.Any;
    public SshEncryptionAlgorithm EncryptionAlgorithm
    {
        get { return _encryptionAlgorithm; }
        set
        {
            CheckWritable();
            if (value == SshEncryptionAlgorithm.None) throw new System.ArgumentException("Missing algorithm.", "value");
            _encryptionAlgorithm = value;
        }
    }

    /// <summary>
    /// Set only by AsReadOnly on a fresh clone; nothing shown clears it.
    /// </summary>
    private bool _readOnly;
    internal bool IsReadOnly
    {
        get { return _readOnly; }
    }

    /// <summary>
    /// Freezes a copy rather than this object, so the original can still be changed without
    /// affecting whoever holds the copy.
    /// </summary>
    internal SshParameters AsReadOnly()
    {
        SshParameters list = Clone();
        list._readOnly = true;
        return list;
    }

    /// <summary>
    /// Copies every setting except _readOnly, so a clone of a read-only object is writable again.
    /// </summary>
    public SshParameters Clone()
    {
        SshParameters list = new SshParameters();
        list._macAlgorithm = this._macAlgorithm;
        list._encryptionAlgorithm = this._encryptionAlgorithm;
        // The array reference is shared, but no shown member writes into it. SetAlgorithmList
        // replaces it with a new copy and GetAlgorithmList hands out a copy, so edits on one
        // object never reach the other.
        list._algorithmList = this._algorithmList;
        list._keyExchangeAlgorithm = this._keyExchangeAlgorithm;
        list._hostKeyAlgorithm = this._hostKeyAlgorithm;
        list._preferredHostKeyAlgorithm = this._preferredHostKeyAlgorithm;
        list._compression = this._compression;
        list._encryptionMode = this._encryptionMode;
        list._authenticationMethods = this._authenticationMethods;
        return list;
    }

    private string[] _algorithmList;
    public string[] GetAlgorithmList()
    {
        // Returns null, not an empty array, when no list is set. The copy keeps callers from
        // changing the stored list.
        if (_algorithmList == null) return null;
        return (string[])_algorithmList.Clone();
    }

    public void SetAlgorithmList(params string[] algorithms)
    {
        CheckWritable();
        // Null and an empty array both clear the list, so GetAlgorithmList then returns null.
        if (algorithms == null || algorithms.Length == 0)
        {
            _algorithmList = null;
            return;
        }
        _algorithmList = (string[])algorithms.Clone();
    }

    private void CheckWritable()
    {
        if (_readOnly) throw new System.InvalidOperationException("Cannot change parameters that are being used for a session.");
    }

    private SshEncryptionMode _encryptionMode = SshEncryptionMode.Any;
    public SshEncryptionMode EncryptionMode
    {
        get { return _encryptionMode; }
        set
        {
            CheckWritable();
            if (value == SshEncryptionMode.None) throw new System.ArgumentException("Missing algorithm.", "value");
            _encryptionMode = value;
        }
    }

    private SshAuthenticationMethod _authenticationMethods = SshAuthenticationMethod.Any;
    public SshAuthenticationMethod AuthenticationMethods
    {
        get { return _authenticationMethods; }
        set
        {
            CheckWritable();
            if (value == SshAuthenticationMethod.None) throw new System.ArgumentException("Missing algorithm.", "value");
            _authenticationMethods = value;
        }
    }

    /// <summary>
    /// Defaults to false. Any bool is accepted, so the only check is CheckWritable.
    /// </summary>
    private bool _compression;
    public bool Compression
    {
        get { return _compression; }
        set
        {
            CheckWritable();
            _compression = value;
        }
    }

    private SshKeyExchangeAlgorithm _keyExchangeAlgorithm = SshKeyExchangeAlgorithm.Any;
    public SshKeyExchangeAlgorithm KeyExchangeAlgorithm
    {
        get { return _keyExchangeAlgorithm; }
        set
        {
            CheckWritable();
            if (value == SshKeyExchangeAlgorithm.None) throw new System.ArgumentException("Missing algorithm.", "value");
            _keyExchangeAlgorithm = value;
        }
    }

    private SshHostKeyAlgorithm _hostKeyAlgorithm = SshHostKeyAlgorithm.Any;
    public SshHostKeyAlgorithm HostKeyAlgorithm
    {
        get { return _hostKeyAlgorithm; }
        set
        {
            CheckWritable();
            if (value == SshHostKeyAlgorithm.None) throw new System.ArgumentException("Missing algorithm.", "value");
            _hostKeyAlgorithm = value;
        }
    }

    /// <summary>
    /// Defaults to DSS, unlike the other enum settings, which default to Any.
    /// </summary>
    private SshHostKeyAlgorithm _preferredHostKeyAlgorithm = SshHostKeyAlgorithm.DSS;
    public SshHostKeyAlgorithm PreferredHostKeyAlgorithm
    {
        get { return _preferredHostKeyAlgorithm; }
        set
        {
            CheckWritable();
            // Only RSA or DSS are stored. None and every other value throw, with different
            // messages.
            switch (value)
            {
                case SshHostKeyAlgorithm.None:
                    throw new System.ArgumentException("Missing algorithm.", "value");
                case SshHostKeyAlgorithm.RSA:
                case SshHostKeyAlgorithm.DSS:
                    _preferredHostKeyAlgorithm = value;
                    break;
                default:
                    throw new System.ArgumentException("Either RSA or DSS has to be specified.", "value");
            }
        }
    }
}
