using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Utilities;

/// <summary>
/// A pair contains two arbitrary types under a single 'value holder'.
/// </summary>
/// <typeparam name="TFirst">The arbitrary type of the 'first' property.</typeparam>
/// <typeparam name="TSecond">The arbitrary type of the 'second' property.</typeparam>
public struct Pair<TFirst, TSecond>
{
    public Pair(TFirst first, TSecond second)
    {
        this.First = first;
        this.Second = second;
    }

    /// <summary>
    /// Gets the first value stored by this pair.
    /// </summary>
    /// <value>The first.</value>
    public TFirst First { get; }

    /// <summary>
    /// Gets the second value stored by the pair.
    /// </summary>
    /// <value>The second.</value>
    public TSecond Second { get; }

    /// <summary>
    /// Only a boxed Pair with the same type arguments can be equal; any other object, including
    /// null, gives false.
    /// </summary>
    public override bool Equals(object obj) =>
        obj is Pair<TFirst, TSecond>
            ? this.Equals((Pair<TFirst, TSecond>)obj)
            : false;

    /// <summary>
    /// Uses default comparers, so null members compare equal to null without throwing.
    /// </summary>
    public bool Equals(Pair<TFirst, TSecond> pair) =>
        EqualityComparer<TFirst>.Default.Equals(this.First, pair.First) &&
        EqualityComparer<TSecond>.Default.Equals(this.Second, pair.Second);

    /// <summary>
    /// XOR makes the hash independent of order when both types match: (1, 2) and (2, 1) both hash
    /// to 1 ^ 2 = 3.
    /// </summary>
    public override int GetHashCode() =>
        EqualityComparer<TFirst>.Default.GetHashCode(this.First) ^
        EqualityComparer<TSecond>.Default.GetHashCode(this.Second);

    public static bool operator ==(Pair<TFirst, TSecond> left, Pair<TFirst, TSecond> right) => left.Equals(right);

    public static bool operator !=(Pair<TFirst, TSecond> left, Pair<TFirst, TSecond> right) => !left.Equals(right);
}
