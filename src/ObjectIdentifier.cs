using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

/// <summary>
/// An object identifier, kept in its dotted form and encoded as DER content octets (X.690 8.19).
/// </summary>
internal class ObjectIdentifier {
    private readonly string value;

    public ObjectIdentifier(string value) {
        this.value = value;
    }

    /// <summary>
    /// The dotted form, such as "1.2.840.113549.1.1.1".
    /// </summary>
    public string Value {
        get {
            return value;
        }
    }

    /// <summary>
    /// The content octets: the first two arcs as 40 * a + b, then every arc in base 128.
    /// </summary>
    public byte[] GetBytes() {
        string[] parts = value.Split('.');
        var arcs = new List<ulong>();
        arcs.Add(ulong.Parse(parts[0], CultureInfo.InvariantCulture) * 40 + ulong.Parse(parts[1], CultureInfo.InvariantCulture));
        for (int i = 2; i < parts.Length; i++)
            arcs.Add(ulong.Parse(parts[i], CultureInfo.InvariantCulture));
        var bytes = new List<byte>();
        foreach (ulong arc in arcs) {
            var group = new Stack<byte>();
            ulong rest = arc;
            group.Push((byte)(rest & 0x7F));
            while ((rest >>= 7) != 0)
                group.Push((byte)(rest & 0x7F | 0x80));
            bytes.AddRange(group);
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Parses a DER-encoded OBJECT IDENTIFIER (tag 06).
    /// </summary>
    public static ObjectIdentifier FromDer(byte[] der) {
        if (der.Length < 2 || der[0] != 0x06 || der[1] != der.Length - 2)
            throw new CryptographicException("Invalid object identifier.");
        var parts = new List<string>();
        ulong arc = 0;
        for (int i = 2; i < der.Length; i++) {
            arc = arc << 7 | (ulong)(der[i] & 0x7F);
            if ((der[i] & 0x80) != 0)
                continue;
            if (parts.Count == 0) {
                ulong first = Math.Min(arc / 40, 2);
                parts.Add(first.ToString(CultureInfo.InvariantCulture));
                arc -= first * 40;
            }
            parts.Add(arc.ToString(CultureInfo.InvariantCulture));
            arc = 0;
        }
        return new ObjectIdentifier(string.Join(".", parts));
    }
}
