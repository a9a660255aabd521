/*
 * Builds and parses the key-exchange init message and negotiates algorithms between two such
 * messages. The settings constructor turns enabled-algorithm flags, mode flags, a FIPS-only switch
 * and an optional cipher order into name lists through FilterAlgorithms. The byte constructor
 * reads the same fields in the order Write emits them. The Negotiate methods run on one message
 * with another as argument, and FindFirstMatch walks the argument's list first, so the argument's
 * preference order decides. Each match is then mapped to an enum value and, where one applies, a
 * key exchange, cipher or MAC object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

using ComponentPro.Net;
using ComponentPro.Security;

internal class KexInitMessage : SshMessage {
  /// <summary>
  /// Sixteen bytes: random in the settings constructor, read raw from the packet in the parsing
  /// one.
  /// </summary>
  private readonly byte[] cookie;
  private readonly string[] kexAlgorithms;
  private readonly string[] hostKeyAlgorithms;
  private readonly string[] encryptionAlgorithmsClientToServer;
  private readonly string[] encryptionAlgorithmsServerToClient;
  private readonly string[] macAlgorithmsClientToServer;
  private readonly string[] macAlgorithmsServerToClient;
  private readonly string[] compressionAlgorithmsClientToServer;
  private readonly string[] compressionAlgorithmsServerToClient;
  private readonly string[] languagesClientToServer;
  private readonly string[] languagesServerToClient;
  private readonly bool firstKexPacketFollows;

  public bool FirstKexPacketFollows {
    get { return this.firstKexPacketFollows; }
  }

  /// <summary>
  /// Compares only the first entries of the key-exchange and host-key lists on both messages. An
  /// empty list on either side returns false before any indexing, so an empty array is never read
  /// at index zero.
  /// </summary>
  public bool GuessesMatch(KexInitMessage other) {
    if (this.kexAlgorithms.Length == 0 || other.kexAlgorithms.Length == 0)
      return false;
    if (this.hostKeyAlgorithms.Length == 0 || other.hostKeyAlgorithms.Length == 0)
      return false;
    if (this.kexAlgorithms[0] != other.kexAlgorithms[0])
      return false;
    if (this.hostKeyAlgorithms[0] != other.hostKeyAlgorithms[0])
      return false;
    return true;
  }

  /// <summary>
  /// Returns the first name in preferred that also appears in supported, or null when they share
  /// none or either list is empty. Example: preferred [b, a] and supported [a, b] gives b, because
  /// the outer loop follows preferred.
  /// </summary>
  private static string FindFirstMatch(string[] preferred, string[] supported) {
    for (int index1 = 0; index1 < preferred.Length; ++index1) {
      for (int index2 = 0; index2 < supported.Length; ++index2) {
        if (preferred[index1] == supported[index2])
          return supported[index2];
      }
    }
    return null;
  }

  /// <summary>
  /// Matches the argument's key-exchange and host-key lists against this message's lists. If either
  /// has no match, both outputs are set to None and null is returned before the host-key switch
  /// runs.
  /// </summary>
  public SshKeyExchange NegotiateKeyExchange(KexInitMessage other, out SshKeyExchangeAlgorithm kexAlgorithm, out ComponentPro.Net.SshHostKeyAlgorithm hostKeyAlgorithm) {
    string kexName = KexInitMessage.FindFirstMatch(other.kexAlgorithms, this.kexAlgorithms);
    string hostKeyName = KexInitMessage.FindFirstMatch(other.hostKeyAlgorithms, this.hostKeyAlgorithms);
    if (kexName == null || hostKeyName == null) {
      kexAlgorithm = SshKeyExchangeAlgorithm.None;
      hostKeyAlgorithm = ComponentPro.Net.SshHostKeyAlgorithm.None;
      return null;
    }
    // A matched host-key name other than the two handled here throws NotSupportedException, even
    // when a key-exchange name was found.
    switch (hostKeyName) {
      case "ssh-rsa":
        hostKeyAlgorithm = ComponentPro.Net.SshHostKeyAlgorithm.RSA;
        break;
      case "ssh-dss":
        hostKeyAlgorithm = ComponentPro.Net.SshHostKeyAlgorithm.DSS;
        break;
      default:
        throw new NotSupportedException();
    }
    // Each recognized name creates either a fixed-group exchange or the group-exchange variant,
    // and each receives the host-key choice made above.
    switch (kexName) {
      case "diffie-hellman-group1-sha1":
        kexAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1;
        return new SshDiffieHellmanKeyExchange(2, hostKeyAlgorithm);
      case "diffie-hellman-group14-sha1":
        kexAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1;
        return new SshDiffieHellmanKeyExchange(14, hostKeyAlgorithm);
      case "diffie-hellman-group-exchange-sha1":
        kexAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1;
        return new SshGroupExchangeKeyExchange(hostKeyAlgorithm);
    }
    // An unrecognized key-exchange name returns null with kexAlgorithm set to None, while
    // hostKeyAlgorithm keeps the value set above.
    kexAlgorithm = SshKeyExchangeAlgorithm.None;
    return null;
  }

  /// <summary>
  /// The matched name is also handed back through name, so the caller sees null when the two lists
  /// share no cipher.
  /// </summary>
  public SymmetricAlgorithm NegotiateEncryptionClientToServer(KexInitMessage other, out SshEncryptionAlgorithm encryptionAlgorithm, out int keySize, out string name) {
    name = KexInitMessage.FindFirstMatch(other.encryptionAlgorithmsClientToServer, this.encryptionAlgorithmsClientToServer);
    return SshCipherFactory.CreateAlgorithm(name, out encryptionAlgorithm, out keySize);
  }

  public SymmetricAlgorithm NegotiateEncryptionServerToClient(KexInitMessage other, out SshEncryptionAlgorithm encryptionAlgorithm, out int keySize, out string name) {
    name = KexInitMessage.FindFirstMatch(other.encryptionAlgorithmsServerToClient, this.encryptionAlgorithmsServerToClient);
    return SshCipherFactory.CreateAlgorithm(name, out encryptionAlgorithm, out keySize);
  }

  /// <summary>
  /// A null match falls through CreateMac's switch, which gives SshMacAlgorithm.None and a null
  /// result.
  /// </summary>
  public KeyedHashAlgorithm NegotiateMacClientToServer(KexInitMessage other, out SshMacAlgorithm macAlgorithm) {
    string name = KexInitMessage.FindFirstMatch(other.macAlgorithmsClientToServer, this.macAlgorithmsClientToServer);
    return KexInitMessage.CreateMac(name, out macAlgorithm);
  }

  public KeyedHashAlgorithm NegotiateMacServerToClient(KexInitMessage other, out SshMacAlgorithm macAlgorithm) {
    string name = KexInitMessage.FindFirstMatch(other.macAlgorithmsServerToClient, this.macAlgorithmsServerToClient);
    return KexInitMessage.CreateMac(name, out macAlgorithm);
  }

  /// <summary>
  /// Returns the matched name only when it is one of the two zlib variants; a match on none, or no
  /// match at all, gives null.
  /// </summary>
  public string NegotiateCompressionClientToServer(KexInitMessage other) {
    string name = KexInitMessage.FindFirstMatch(other.compressionAlgorithmsClientToServer, this.compressionAlgorithmsClientToServer);
    return KexInitMessage.GetSupportedCompression(name);
  }

  public string NegotiateCompressionServerToClient(KexInitMessage other) {
    string name = KexInitMessage.FindFirstMatch(other.compressionAlgorithmsServerToClient, this.compressionAlgorithmsServerToClient);
    return KexInitMessage.GetSupportedCompression(name);
  }

  private static string GetSupportedCompression(string name) {
    if (name != null && (name == "zlib" || name == "zlib@openssh.com"))
      return name;
    return null;
  }

  /// <summary>
  /// Maps a MAC name to an HMAC instance and enum value; null and unknown names give None and null.
  /// </summary>
  private static KeyedHashAlgorithm CreateMac(string name, out SshMacAlgorithm macAlgorithm) {
    switch (name) {
      case "hmac-md5":
        // With the FIPS-only setting, MD5 is refused: the break leads to None and a null result.
        if (!SecuritySettings.FipsAlgorithmsOnly) {
          macAlgorithm = SshMacAlgorithm.MD5;
          return new HmacAlgorithm(typeof(MD5CryptoServiceProvider));
        }
        break;
      case "hmac-sha1":
        macAlgorithm = SshMacAlgorithm.SHA1;
        // SHA-1 is always accepted. Outside FIPS-only mode it wraps the SHA-1 provider type in
        // HmacAlgorithm; in that mode the framework HMACSHA1 class is used instead.
        if (!SecuritySettings.FipsAlgorithmsOnly)
          return new HmacAlgorithm(typeof(SHA1CryptoServiceProvider));
        return new HMACSHA1();
    }
    macAlgorithm = SshMacAlgorithm.None;
    return null;
  }

  /// <summary>
  /// Emits the fields in the same order the parsing constructor reads them, so changing one side
  /// without the other breaks round-tripping.
  /// </summary>
  public override void Write(PacketWriter writer) {
    SshMessage.Write(writer, (byte) SshMessageType.SSH_MSG_KEXINIT);
    SshMessage.Write(writer, this.cookie, true);
    SshMessage.Write(writer, this.kexAlgorithms);
    SshMessage.Write(writer, this.hostKeyAlgorithms);
    SshMessage.Write(writer, this.encryptionAlgorithmsClientToServer);
    SshMessage.Write(writer, this.encryptionAlgorithmsServerToClient);
    SshMessage.Write(writer, this.macAlgorithmsClientToServer);
    SshMessage.Write(writer, this.macAlgorithmsServerToClient);
    SshMessage.Write(writer, this.compressionAlgorithmsClientToServer);
    SshMessage.Write(writer, this.compressionAlgorithmsServerToClient);
    SshMessage.Write(writer, this.languagesClientToServer);
    SshMessage.Write(writer, this.languagesServerToClient);
    SshMessage.Write(writer, this.firstKexPacketFollows);
    // The trailing zero fills the reserved uint32 that ends this message in the SSH transport
    // protocol.
    SshMessage.Write(writer, 0U);
  }

  /// <summary>
  /// Returns the names whose enum value shares a bit with enabled; names and values are parallel
  /// arrays and must match in length. With order null the result keeps the order of names.
  /// Otherwise it follows order, skipping entries absent from names and repeats, and leaving out
  /// any name that order does not list.
  /// </summary>
  private static string[] FilterAlgorithms(Enum enabled, string[] names, Enum[] values, string[] order) {
    if (names.Length != values.Length)
      throw new ArgumentException(string.Format("Array length mismatch ({0}).", string.Join(",", names)));
    if (order == null)
      order = names;
    List<string> list = new List<string>();
    for (int index1 = 0; index1 < order.Length; ++index1) {
      int index2;
      // This is a reference comparison: when order defaulted to names, the loop position is the
      // index directly and no lookup or duplicate check is needed.
      if (order == names) {
        index2 = index1;
      } else {
        string name = order[index1];
        // Example: names [aes256-cbc, 3des-cbc] and order [aes256-ctr, 3des-cbc, aes256-cbc,
        // 3des-cbc] give indexes -1, 1, 0, 1. The ctr entry is skipped as unknown and the last
        // entry as a repeat, so [3des-cbc, aes256-cbc] results if both are enabled.
        index2 = Array.IndexOf<string>(names, name);
        if (index2 < 0 || list.Contains(name))
          continue;
      }
      // Both enums are widened to long so that flags of any enum type can be ANDed; a zero enabled
      // mask keeps nothing.
      if ((Convert.ToInt64(values[index2], CultureInfo.InvariantCulture) & Convert.ToInt64(enabled, CultureInfo.InvariantCulture)) != 0L)
        list.Add(names[index2]);
    }
    return list.ToArray();
  }

  public KexInitMessage(SshParameters settings, string serverVersion) {
    this.cookie = new byte[16];
    RandomGenerator.GetBytes(this.cookie, 0, this.cookie.Length);
    SshKeyExchangeAlgorithm kexAlgorithm = settings.KeyExchangeAlgorithm;
    SshEncryptionAlgorithm encryptionAlgorithm = settings.EncryptionAlgorithm;
    // The order from the settings reorders and limits the non-FIPS cipher lists; the FIPS branch
    // passes null and ignores it.
    string[] encryptionOrder = settings.GetAlgorithmList();
    bool cbcEnabled = (settings.EncryptionMode & SshEncryptionMode.CBC) != 0;
    bool ctrEnabled = (settings.EncryptionMode & SshEncryptionMode.CTR) != 0;
    // CTR modes are turned off when the server version string contains this marker, leaving the
    // CBC list or the stream-cipher fallback.
    if (ctrEnabled && serverVersion.IndexOf("OpenSSH_4") >= 0)
      ctrEnabled = false;
    this.kexAlgorithms = KexInitMessage.FilterAlgorithms(kexAlgorithm, new string[3] {
      "diffie-hellman-group-exchange-sha1",
      "diffie-hellman-group14-sha1",
      "diffie-hellman-group1-sha1"
    }, new Enum[3] {
      SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1,
      SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1,
      SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1
    }, null);
    // RSA is listed first only when it is the preferred host-key algorithm; any other preference
    // puts DSS first. Both lists still pass through the enabled flags.
    if (settings.PreferredHostKeyAlgorithm != ComponentPro.Net.SshHostKeyAlgorithm.RSA)
      this.hostKeyAlgorithms = KexInitMessage.FilterAlgorithms(settings.HostKeyAlgorithm, new string[2] {
        "ssh-dss",
        "ssh-rsa"
      }, new Enum[2] {
        ComponentPro.Net.SshHostKeyAlgorithm.DSS,
        ComponentPro.Net.SshHostKeyAlgorithm.RSA
      }, null);
    else
      this.hostKeyAlgorithms = KexInitMessage.FilterAlgorithms(settings.HostKeyAlgorithm, new string[2] {
        "ssh-rsa",
        "ssh-dss"
      }, new Enum[2] {
        ComponentPro.Net.SshHostKeyAlgorithm.RSA,
        ComponentPro.Net.SshHostKeyAlgorithm.DSS
      }, null);
    // Outside FIPS-only mode, the cipher table depends on which modes are on: both, CBC only, CTR
    // only, or neither, in which case only the three arcfour names remain.
    if (!SecuritySettings.FipsAlgorithmsOnly) {
      // Without a settings order, each cipher's CTR names come before its CBC names. Because
      // several names share one enum value, enabling AES admits all six AES names.
      if (ctrEnabled && cbcEnabled)
        this.encryptionAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(encryptionAlgorithm, new string[20] {
          "aes256-ctr",
          "aes192-ctr",
          "aes128-ctr",
          "aes256-cbc",
          "aes192-cbc",
          "aes128-cbc",
          "3des-ctr",
          "3des-cbc",
          "twofish256-ctr",
          "twofish192-ctr",
          "twofish128-ctr",
          "twofish256-cbc",
          "twofish192-cbc",
          "twofish128-cbc",
          "twofish-cbc",
          "blowfish-ctr",
          "blowfish-cbc",
          "arcfour256",
          "arcfour128",
          "arcfour"
        }, new Enum[20] {
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.TripleDES,
          SshEncryptionAlgorithm.TripleDES,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Blowfish,
          SshEncryptionAlgorithm.Blowfish,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4
        }, encryptionOrder);
      else if (cbcEnabled)
        this.encryptionAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(encryptionAlgorithm, new string[12] {
          "aes256-cbc",
          "aes192-cbc",
          "aes128-cbc",
          "3des-cbc",
          "twofish256-cbc",
          "twofish192-cbc",
          "twofish128-cbc",
          "twofish-cbc",
          "blowfish-cbc",
          "arcfour256",
          "arcfour128",
          "arcfour"
        }, new Enum[12] {
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.TripleDES,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Blowfish,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4
        }, encryptionOrder);
      else if (ctrEnabled)
        this.encryptionAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(encryptionAlgorithm, new string[11] {
          "aes256-ctr",
          "aes192-ctr",
          "aes128-ctr",
          "3des-ctr",
          "twofish256-ctr",
          "twofish192-ctr",
          "twofish128-ctr",
          "blowfish-ctr",
          "arcfour256",
          "arcfour128",
          "arcfour"
        }, new Enum[11] {
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.AES,
          SshEncryptionAlgorithm.TripleDES,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Twofish,
          SshEncryptionAlgorithm.Blowfish,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4
        }, encryptionOrder);
      else
        this.encryptionAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(encryptionAlgorithm, new string[3] {
          "arcfour256",
          "arcfour128",
          "arcfour"
        }, new Enum[3] {
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4,
          SshEncryptionAlgorithm.RC4
        }, encryptionOrder);
    } else {
      // In FIPS-only mode AES is probed by trying to create it, and a null result limits the CBC
      // list to 3des-cbc.
      SymmetricAlgorithm symmetricAlgorithm = SshCrypto.CreateAlgorithm("AES", false);
      try {
        // FIPS-only mode offers CBC ciphers only; with CBC off the list is empty even when CTR is
        // on.
        if (cbcEnabled) {
          if (symmetricAlgorithm == null)
            this.encryptionAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(encryptionAlgorithm, new string[1] {
              "3des-cbc"
            }, new Enum[1] {
              SshEncryptionAlgorithm.TripleDES
            }, null);
          else
            this.encryptionAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(encryptionAlgorithm, new string[4] {
              "aes256-cbc",
              "aes192-cbc",
              "aes128-cbc",
              "3des-cbc"
            }, new Enum[4] {
              SshEncryptionAlgorithm.AES,
              SshEncryptionAlgorithm.AES,
              SshEncryptionAlgorithm.AES,
              SshEncryptionAlgorithm.TripleDES
            }, null);
        } else
          this.encryptionAlgorithmsClientToServer = new string[0];
      } finally {
        // The probe instance is needed only for the null check and is disposed whether or not
        // filtering throws.
        if (symmetricAlgorithm != null)
          symmetricAlgorithm.Dispose();
      }
    }
    // FIPS-only mode leaves hmac-md5 out of the offered MACs, in line with CreateMac refusing it
    // in that mode.
    if (!SecuritySettings.FipsAlgorithmsOnly)
      this.macAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(settings.MacAlgorithm, new string[2] {
        "hmac-sha1",
        "hmac-md5"
      }, new Enum[2] {
        SshMacAlgorithm.SHA1,
        SshMacAlgorithm.MD5
      }, null);
    else
      this.macAlgorithmsClientToServer = KexInitMessage.FilterAlgorithms(settings.MacAlgorithm, new string[1] {
        "hmac-sha1"
      }, new Enum[1] {
        SshMacAlgorithm.SHA1
      }, null);
    // "none" is listed in both branches, last when compression is on, so a peer without zlib can
    // still match.
    if (!settings.Compression)
      this.compressionAlgorithmsClientToServer = new string[1] {
        "none"
      };
    else
      this.compressionAlgorithmsClientToServer = new string[3] {
        "zlib",
        "zlib@openssh.com",
        "none"
      };
    this.languagesClientToServer = new string[0];
    // Both directions share the same array instances, so the server-to-client lists always equal
    // the client-to-server ones.
    this.encryptionAlgorithmsServerToClient = this.encryptionAlgorithmsClientToServer;
    this.macAlgorithmsServerToClient = this.macAlgorithmsClientToServer;
    this.compressionAlgorithmsServerToClient = this.compressionAlgorithmsClientToServer;
    this.languagesServerToClient = this.languagesClientToServer;
  }

  /// <summary>
  /// Reads a received init message; a wrong type byte throws a protocol-error SshException before
  /// any field is read.
  /// </summary>
  public KexInitMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) {
    PacketReader reader = new PacketReader(data, offset, count, encoding);
    byte num = reader.ReadByte();
    if (num != (byte) SshMessageType.SSH_MSG_KEXINIT)
      throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
    // The cookie is read as a fixed 16 bytes, not as a length-prefixed blob.
    this.cookie = reader.ReadBytes(16);
    this.kexAlgorithms = reader.ReadNameList();
    this.hostKeyAlgorithms = reader.ReadNameList();
    this.encryptionAlgorithmsClientToServer = reader.ReadNameList();
    this.encryptionAlgorithmsServerToClient = reader.ReadNameList();
    this.macAlgorithmsClientToServer = reader.ReadNameList();
    this.macAlgorithmsServerToClient = reader.ReadNameList();
    this.compressionAlgorithmsClientToServer = reader.ReadNameList();
    this.compressionAlgorithmsServerToClient = reader.ReadNameList();
    this.languagesClientToServer = reader.ReadNameList();
    this.languagesServerToClient = reader.ReadNameList();
    // This flag is exposed through FirstKexPacketFollows, while GuessesMatch checks whether the
    // guessed first entries agree.
    this.firstKexPacketFollows = reader.ReadBoolean();
    // Reads and discards the reserved trailing uint32 so that the whole payload is consumed.
    reader.ReadUInt32();
  }
}
