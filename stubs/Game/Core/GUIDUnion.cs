// Plain stand-in for the game's 128-bit asset id (GUIDUnion), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// Four 32-bit parts; the hex text is the four parts in order, eight hex digits each.
public struct GUIDUnion : IEquatable<GUIDUnion>
{
    public int A;
    public int B;
    public int C;
    public int D;

    public GUIDUnion(int a, int b, int c, int d)
    {
        A = a;
        B = b;
        C = c;
        D = d;
    }

    public GUIDUnion(int[] parts)
    {
        if (parts == null || parts.Length < 4)
        {
            throw new ArgumentException("A GUIDUnion needs four ints.", nameof(parts));
        }
        A = parts[0];
        B = parts[1];
        C = parts[2];
        D = parts[3];
    }

    // 32 hex digits (dashes allowed, as in a System.Guid's text); anything else throws FormatException.
    public GUIDUnion(string hex)
    {
        if (hex == null)
        {
            throw new ArgumentNullException(nameof(hex));
        }
        string digits = hex.Replace("-", "").Trim();
        if (digits.Length != 32)
        {
            throw new FormatException("A GUIDUnion is 32 hex digits: " + hex);
        }
        int[] parts = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (!uint.TryParse(digits.Substring(i * 8, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint part))
            {
                throw new FormatException("A GUIDUnion is 32 hex digits: " + hex);
            }
            parts[i] = unchecked((int)part);
        }
        A = parts[0];
        B = parts[1];
        C = parts[2];
        D = parts[3];
    }

    public static GUIDUnion Empty() => default;

    public bool IsNull => A == 0 && B == 0 && C == 0 && D == 0;

    public int[] AsIntArray() => new[] { A, B, C, D };

    public string AsHex() => ((uint)A).ToString("x8") + ((uint)B).ToString("x8") + ((uint)C).ToString("x8") + ((uint)D).ToString("x8");

    // All ids one after the other, four ints each.
    public static int[] ToIntArray(IEnumerable<GUIDUnion> guids) =>
        guids == null ? new int[0] : guids.SelectMany(g => g.AsIntArray()).ToArray();

    public bool Equals(GUIDUnion other) => A == other.A && B == other.B && C == other.C && D == other.D;
    public override bool Equals(object obj) => obj is GUIDUnion other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(A, B, C, D);
    public override string ToString() => AsHex();
    public static bool operator ==(GUIDUnion a, GUIDUnion b) => a.Equals(b);
    public static bool operator !=(GUIDUnion a, GUIDUnion b) => !a.Equals(b);
}
