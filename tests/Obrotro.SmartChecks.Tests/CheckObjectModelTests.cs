/*
 * Tests for the check object model. Sites and catalogs must keep their ids and compare equal by
 * them. Ids that are all missing or empty, and white-space names, must be refused. A one-element
 * sequence must read back through the entity indexer, and Data must accept only objects with
 * readable properties. Holder registers two sequence containers by name so that the indexer and
 * container values can be checked together.
 */
using System;
using Obrotro.SmartChecks.CheckObjectModel;
using Xunit;

namespace Obrotro.SmartChecks.Tests
{
    public class CheckObjectModelTests
    {
        /// <summary>
        /// A minimal Entity that registers a string sequence as "names" and a reference sequence as
        /// "sites", neither a key nor required, so that both container kinds can be read through
        /// the indexer.
        /// </summary>
        private class Holder : Entity
        {
            internal readonly SequencePropertyContainer<string> Names = new SequencePropertyContainer<string>();
            internal readonly RefSequencePropertyContainer Sites = new RefSequencePropertyContainer();

            internal Holder()
            {
                AddProperty("names", Names, isKeyProperty: false, isRequiredProperty: false);
                AddProperty("sites", Sites, isKeyProperty: false, isRequiredProperty: false);
            }
        }

        [Fact]
        public void SitesAndCatalogsKeepTheirIdsAndCompareByKeys()
        {
            Guid broker = Guid.NewGuid(), catalog = Guid.NewGuid();
            var site = new XdSite(null, null, broker) { Name = "Site 1" };
            var mcat = new XdMcat(catalog) { Name = "Catalog", XdSiteBrokerId = broker };

            Assert.Null(site.Id);
            Assert.Equal(broker, site.BrokerId);
            Assert.Equal(broker, site["brokerId"]);
            Assert.True(new XdSite(null, null, broker).Equals(site));
            Assert.True(new XdSite(Guid.Empty, null, broker).Equals(site));
            Assert.False(new XdSite(Guid.NewGuid(), null, broker).Equals(site));
            Assert.Equal(catalog, mcat.Id);
            Assert.Equal(broker, mcat.XdSiteBrokerId);
            Assert.True(new XdMcat(catalog).Equals(mcat));
        }

        [Fact]
        public void IdsThatAreAllMissingOrDefaultAreRefused()
        {
            // Every id is either null or Guid.Empty, so nothing can identify the site and the
            // constructor must throw.
            Assert.Throws<ArgumentException>(() => new XdSite(null, Guid.Empty, null));
            Assert.Throws<ArgumentException>(() => new XdMcat(Guid.Empty));
        }

        [Fact]
        public void WhiteSpaceNamesAreRefused()
        {
            var site = new XdSite(Guid.NewGuid(), null, null);
            Assert.Throws<ArgumentException>(() => site.Name = "  ");
        }

        [Fact]
        public void OneElementSequencesReadBack()
        {
            var holder = new Holder();
            holder.Names.Value = new Sequence<string> { "a" };
            var reference = new Reference(new XdSite(Guid.NewGuid(), null, null));
            holder.Sites.Value = new RefSequence { reference };

            // With exactly one element, the indexer yields the element "a" itself, not a sequence.
            Assert.Equal("a", holder["names"]);
            Assert.Equal(new[] { "a" }, holder.Names.Value);
            Assert.Same(reference, Assert.Single(holder.Sites.Value));
            // Assigning an empty sequence must leave Value null rather than an empty collection.
            holder.Names.Value = new Sequence<string>();
            Assert.Null(holder.Names.Value);
        }

        [Fact]
        public void DataTakesOnlyObjectsWithReadableMembers()
        {
            var alert = new Alert(Guid.NewGuid()) { Data = new { DCName = "dc1" } };
            Assert.Equal("dc1", alert.Data.GetType().GetProperty("DCName").GetValue(alert.Data));
            // A plain string is refused. So is an object whose only property has no getter, as the
            // next line checks.
            Assert.Throws<ArgumentException>(() => alert.Data = "text");
            Assert.Throws<ArgumentException>(() => alert.Data = new WriteOnly());
        }

        /// <summary>
        /// Its only property is set-only, so Data has no readable member to take from it.
        /// </summary>
        public class WriteOnly
        {
            public int Value { set { } }
        }
    }
}
