/*
 * Checks the value semantics of Pair, PlainPropertyBag and VersionToken. Token builds a
 * VersionToken from lists of scope and version bit indexes, each storage being a bool array of
 * MaxNumberOfVersions; the tests then check matching, the | and & operators, equality with null,
 * hashing, and the text that ToString gives.
 */
using System.Linq;
using Obrotro.GroupPolicy.Utilities;
using Xunit;

namespace Obrotro.GroupPolicy.Utilities.Tests
{
    public class GroupPolicyUtilitiesTests
    {
        /// <summary>
        /// A token with the given scope and version bit indexes set.
        /// </summary>
        private static VersionToken Token(int[] scopes, int[] versions)
        {
            // An index at or beyond MaxNumberOfVersions cannot be set, so every index the tests
            // pass must be below it.
            var scope = new bool[VersionToken.MaxNumberOfVersions];
            var version = new bool[VersionToken.MaxNumberOfVersions];
            foreach (var i in scopes) scope[i] = true;
            foreach (var i in versions) version[i] = true;
            return new VersionToken(scope, version);
        }

        [Fact]
        public void PairsWithEqualMembersAreEqualAndHashAlike()
        {
            // Equality compares members by value, also when a member is null, and a Pair with the
            // type arguments swapped never equals this one.
            var pair = new Pair<int, string>(1, "a");
            Assert.True(pair == new Pair<int, string>(1, "a"));
            Assert.True(pair != new Pair<int, string>(1, "b"));
            Assert.True(pair.Equals((object)new Pair<int, string>(1, "a")));
            Assert.False(pair.Equals(null));
            Assert.False(pair.Equals(new Pair<string, int>("a", 1)));
            Assert.Equal(pair.GetHashCode(), new Pair<int, string>(1, "a").GetHashCode());
            Assert.True(new Pair<string, string>(null, "x") == new Pair<string, string>(null, "x"));
        }

        [Fact]
        public void PropertyBagKeysIgnoreCase()
        {
            // Keys ignore case, so "NAME" overwrites "Name" and only one property is left.
            var bag = new PlainPropertyBag();
            bag.Set("Name", 1);
            bag.Set("NAME", 2);
            Assert.Equal(2, bag.Get<int>("name"));
            Assert.Single(bag.Properties);
            Assert.Null(bag.Get<string>("missing"));
            // A stored int read as string throws InvalidCastException, while a key that is missing
            // gives the type's default: null for string, and 0 for int after Clear.
            Assert.Throws<System.InvalidCastException>(() => bag.Get<string>("name"));
            bag.Clear();
            Assert.Equal(0, bag.Get<int>("name"));
        }

        /// <summary>
        /// A match needs at least one version bit and one scope bit set in both tokens: sharing
        /// scope 1 and version 5 matches, missing either one does not.
        /// </summary>
        [Fact]
        public void MatchNeedsASharedVersionAndASharedScope()
        {
            var token = Token(new[] { 0, 1 }, new[] { 5 });
            Assert.True(token.Match(Token(new[] { 1 }, new[] { 5, 6 })));
            Assert.False(token.Match(Token(new[] { 1 }, new[] { 6 })));
            Assert.False(token.Match(Token(new[] { 2 }, new[] { 5 })));
        }

        /// <summary>
        /// Even an all-enabled token ORed with another one matches but gives neither read nor write
        /// access, which shows those access bits stay clear.
        /// </summary>
        [Fact]
        public void AccessBitsStayClearedSoCanReadAndCanWriteAreFalse()
        {
            var all = new VersionToken();
            all.EnableAll();
            var union = all | Token(new[] { 0 }, new[] { 0 });
            Assert.True(union.Match(all));
            Assert.False(union.CanRead(all));
            Assert.False(union.CanWrite(all));
        }

        [Fact]
        public void OrAndAndCombineScopeAndVersionBits()
        {
            // OR takes the union of each storage, {0,1,2} scopes and {5,6} versions, and AND the
            // intersection, {1} and {5}.
            var left = Token(new[] { 0, 1 }, new[] { 5 });
            var right = Token(new[] { 1, 2 }, new[] { 5, 6 });
            Assert.True((left | right) == Token(new[] { 0, 1, 2 }, new[] { 5, 6 }));
            Assert.True((left & right) == Token(new[] { 1 }, new[] { 5 }));
            Assert.True(left.BitwiseOr(right) == (left | right));
        }

        [Fact]
        public void TokensWithTheSameBitsAreEqual()
        {
            // Equal bits mean equal tokens and equal hash codes; comparisons with null go through
            // the operators and Equals without throwing.
            var token = Token(new[] { 3 }, new[] { 7 });
            var same = Token(new[] { 3 }, new[] { 7 });
            Assert.True(token == same);
            Assert.True(token.Equals((object)same));
            Assert.Equal(token.GetHashCode(), same.GetHashCode());
            Assert.True(token != Token(new[] { 3 }, new[] { 8 }));
            Assert.False(token == null);
            Assert.True((VersionToken)null == null);
            Assert.False(token.Equals(null));
        }

        [Fact]
        public void ToStringShowsTheBits()
        {
            // Version storage prints first, then scope, one digit per bit from bit 0 onward, 128
            // digits each: version bit 0 gives a leading 1, scope bit 1 gives 01.
            var text = Token(new[] { 1 }, new[] { 0 }).ToString();
            Assert.Equal(" Version Storage: 1" + new string('0', 127) + " | Scope Storage: 01" + new string('0', 126), text);
        }
    }
}
