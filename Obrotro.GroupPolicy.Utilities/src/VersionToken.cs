using System.Collections;
using System.Linq;

namespace Obrotro.GroupPolicy.Utilities;

/// <summary>
/// Small helper for storing, checking and filtering out VDA version info.
/// </summary>
public class VersionToken
{
    /// <summary>
    /// Highest number of versions the VersionToken can hold
    /// </summary>
    public const int MaxNumberOfVersions = 128;

    /// <summary>
    /// Storage 0 for the information if a version is in scope
    /// </summary>
    internal readonly BitArray ScopeStorage;

    /// <summary>
    /// Storage 1 for the information if a version is in scope
    /// </summary>
    internal readonly BitArray VersionStorage;

    /// <summary>
    /// One bit per version to describe that this setting can be written to this version
    /// </summary>
    internal BitArray WriteAccessStorage;

    /// <summary>
    /// One bit per version to describe that this setting can be read from this version
    /// </summary>
    internal BitArray ReadAccessStorage;

    public VersionToken()
    {
        this.ReadAccessStorage  = new BitArray(MaxNumberOfVersions);
        this.WriteAccessStorage = new BitArray(MaxNumberOfVersions);
        this.ScopeStorage       = new BitArray(MaxNumberOfVersions);
        this.VersionStorage     = new BitArray(MaxNumberOfVersions);
    }

    /// <summary>
    /// Both arrays need at least 128 entries; only the first 128 are read. The read and write bits
    /// stay cleared.
    /// </summary>
    public VersionToken(bool[] scope, bool[] version)
        : this()
    {
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            this.ScopeStorage[i]   = scope[i];
            this.VersionStorage[i] = version[i];
        }
    }

    /// <summary>
    /// True when the tokens share any version bit and also share any scope bit. The two shared bits
    /// need not be at the same index.
    /// </summary>
    public bool Match(VersionToken right)
    {
        var versionsInScope = false;
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            if (this.VersionStorage[i] & right.VersionStorage[i])
            {
                versionsInScope = true;
                break;
            }
        }
        var scopesInScope = false;
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            if (this.ScopeStorage[i] & right.ScopeStorage[i])
            {
                scopesInScope = true;
                break;
            }
        }

        return versionsInScope & scopesInScope;
    }

    /// <summary>
    /// Neither constructor, EnableAll nor the operators set access bits, so this returns false
    /// unless ReadAccessStorage was filled elsewhere.
    /// </summary>
    public bool CanRead(VersionToken right)
    {
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            if (this.ReadAccessStorage[i] & right.ReadAccessStorage[i])
            {
                return true;
            }
        }

        return false;
    }

    public bool CanWrite(VersionToken right)
    {
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            if (this.WriteAccessStorage[i] & right.WriteAccessStorage[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Read and write access bits are left untouched.
    /// </summary>
    public void EnableAll()
    {
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            this.ScopeStorage[i]   = true;
            this.VersionStorage[i] = true;
        }
    }

    /// <summary>
    /// Equality compares only scope and version bits; access bits are ignored, and GetHashCode
    /// matches that.
    /// </summary>
    public override bool Equals(object obj) => obj is VersionToken && this == (VersionToken)obj;

    public static bool operator ==(VersionToken left, VersionToken right)
    {
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            // With ?. a null token yields null per bit, so null and non-null compare unequal, and
            // two nulls compare equal.
            if (left?.ScopeStorage[i] != right?.ScopeStorage[i] ||
                left?.VersionStorage[i] != right?.VersionStorage[i])
            {
                return false;
            }
        }

        return true;
    }

    public static bool operator !=(VersionToken left, VersionToken right) => !(left == right);

    public override int GetHashCode()
    {
        var hash = 0;
        for (var i = 0; i < MaxNumberOfVersions; i++)
        {
            // Each index adds two bits: scope is 2 and version is 1. Index 0 with both set adds 3.
            hash = (hash * 31) ^ ((this.ScopeStorage[i] ? 2 : 0) | (this.VersionStorage[i] ? 1 : 0));
        }

        return hash;
    }

    /// <summary>
    /// Implements the operator |.
    /// </summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>The result of the operation.</returns>
    public static VersionToken operator |(VersionToken left, VersionToken right)
    {
        // The result is built from scope and version only, so its access bits are always cleared.
        var newScope   = new bool[MaxNumberOfVersions];
        var newVersion = new bool[MaxNumberOfVersions];
        for (var index = 0; index < MaxNumberOfVersions; index++)
        {
            newScope[index]   = left.ScopeStorage[index] | right.ScopeStorage[index];
            newVersion[index] = left.VersionStorage[index] | right.VersionStorage[index];
        }
        return new VersionToken(newScope, newVersion);
    }

    /// <summary>
    /// Implements the &amp; operator.
    /// </summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>The result of the operation.</returns>
    public static VersionToken operator &(VersionToken left, VersionToken right)
    {
        var newScope   = new bool[MaxNumberOfVersions];
        var newVersion = new bool[MaxNumberOfVersions];
        for (var index = 0; index < MaxNumberOfVersions; index++)
        {
            newScope[index]   = left.ScopeStorage[index] & right.ScopeStorage[index];
            newVersion[index] = left.VersionStorage[index] & right.VersionStorage[index];
        }
        return new VersionToken(newScope, newVersion);
    }

    public VersionToken BitwiseOr(VersionToken right) => this | right;

    public VersionToken BitwiseAnd(VersionToken right) => this & right;

    public override string ToString()
    {
        return $" Version Storage: {Bits(this.VersionStorage)} | Scope Storage: {Bits(this.ScopeStorage)}";
    }

    private static string Bits(BitArray bits) => new string(bits.Cast<bool>().Select(bit => bit ? '1' : '0').ToArray());
}
