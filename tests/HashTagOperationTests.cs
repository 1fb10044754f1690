/*
 * Calls HashTagOperation directly on a seeded in-memory organization. xUnit builds a new instance
 * for each test, so each test starts with fresh accounts and a fresh contact that carry no tags.
 * Tags are stored in powerpack_powerhashtag and each record link in powerpack_entityhashtag. The
 * tests count rows in those tables and read a record's tags back through its primary id attribute.
 */
using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginHost;
using TelriNia.Xrm.PowerPack.PowerHashTag.Models;
using Xunit;

namespace TelriNia.Tests
{
    /// <summary>
    /// The tag work behind the licence check, on an organization holding a few accounts and contacts.
    /// </summary>
    public class HashTagOperationTests
    {
        private readonly InMemoryOrganizationService org = Program.SeedOrganization();
        private readonly Guid firstAccount;
        private readonly Guid secondAccount;

        public HashTagOperationTests()
        {
            firstAccount = org.Create(new Entity("account"));
            secondAccount = org.Create(new Entity("account"));
            org.Create(new Entity("contact"));
        }

        private int Count(string entityName)
        {
            return org.RetrieveMultiple(new QueryExpression(entityName)).Entities.Count;
        }

        private string[] TagNames(Guid accountId)
        {
            // RetrieveEntityTags needs the name of the record's primary id attribute, so that name
            // comes from the entity metadata first.
            var metadata = HashTagOperation.RetrieveEntityMetadata("account", org);
            return HashTagOperation.RetrieveEntityTags(accountId, "account", metadata.PrimaryIdAttribute, org).Select(tag => tag.Name).ToArray();
        }

        [Fact]
        public void TagEntity_CreatesATagOnce_AndReusesTheStoredTagByName()
        {
            // Tagging the same record twice with one name leaves one tag and one link, and the
            // color is stored trimmed.
            var created = HashTagOperation.TagEntity(new HashTag() { Name = "#vip", Color = " red " }, firstAccount, "account", org);
            HashTagOperation.TagEntity(new HashTag() { Name = "#vip" }, firstAccount, "account", org);
            Assert.Equal(1, Count("powerpack_powerhashtag"));
            Assert.Equal(1, Count("powerpack_entityhashtag"));

            // Names match case-insensitively, so "#VIP" reuses the stored tag. The stored name and
            // color win over the ones passed, giving "#vip" in red.
            var reused = HashTagOperation.TagEntity(new HashTag() { Name = "#VIP", Color = "blue" }, secondAccount, "account", org);

            Assert.Equal(created.Id, reused.Id);
            Assert.Equal("#vip", reused.Name);
            Assert.Equal("red", reused.Color);
            Assert.Equal(1, Count("powerpack_powerhashtag"));
            Assert.Equal(2, Count("powerpack_entityhashtag"));
        }

        [Fact]
        public void TagEntity_WithATagGivenByIdAlone_LinksThatTag()
        {
            // Create returns the new tag's id. TagEntity then needs no name, because the id alone
            // picks the stored tag.
            var tagId = HashTagOperation.Create("#ops", null, org);

            HashTagOperation.TagEntity(new HashTag() { Id = tagId }, firstAccount, "account", org);

            Assert.Equal(new[] { "#ops" }, TagNames(firstAccount));
        }

        [Fact]
        public void TagEntity_WithoutTagRecordOrEntityName_Throws()
        {
            // Each of these three cases throws ArgumentException: a tag with neither an id nor a
            // name, an empty record id, and a blank entity name.
            Assert.Throws<ArgumentException>(() => HashTagOperation.TagEntity(new HashTag(), firstAccount, "account", org));
            Assert.Throws<ArgumentException>(() => HashTagOperation.TagEntity(new HashTag() { Name = "#vip" }, Guid.Empty, "account", org));
            Assert.Throws<ArgumentException>(() => HashTagOperation.TagEntity(new HashTag() { Name = "#vip" }, firstAccount, " ", org));
        }

        [Fact]
        public void UnTagEntity_RemovesOnlyThatRecordsLink()
        {
            var tag = HashTagOperation.TagEntity(new HashTag() { Name = "#vip" }, firstAccount, "account", org);
            HashTagOperation.TagEntity(new HashTag() { Name = "#vip" }, secondAccount, "account", org);

            // UnTagEntity takes no entity name; the tag id and the record id alone pick the link
            // to delete. The tag itself stays, still linked to the second account.
            HashTagOperation.UnTagEntity(tag.Id, firstAccount, org);

            Assert.Empty(TagNames(firstAccount));
            Assert.Equal(new[] { "#vip" }, TagNames(secondAccount));
        }

        [Fact]
        public void RetrieveEntityTags_ListsOnlyThatRecordsTags_SortedByName()
        {
            HashTagOperation.TagEntity(new HashTag() { Name = "#zeta" }, firstAccount, "account", org);
            HashTagOperation.TagEntity(new HashTag() { Name = "#alpha" }, firstAccount, "account", org);
            HashTagOperation.TagEntity(new HashTag() { Name = "#beta" }, secondAccount, "account", org);

            // "#beta" belongs to the second account and is left out. The other two names come back
            // in ascending order even though "#zeta" was tagged first.
            Assert.Equal(new[] { "#alpha", "#zeta" }, TagNames(firstAccount));
        }

        [Fact]
        public void RetrieveTagsBeginsWith_ReturnsAtMostTenMatches_Ascending()
        {
            // The names are created in descending order, from #p11 down to #p00. This shows that
            // the ascending result comes from sorting, not from insertion order.
            for (int i = 11; i >= 0; i--)
            {
                HashTagOperation.Create(string.Format("#p{0:D2}", i), null, org);
            }
            HashTagOperation.Create("#other", null, org);

            var names = HashTagOperation.RetrieveTagsBeginsWith("#p", org).Select(tag => tag.Name);

            // Twelve names match the prefix, so the ten-item limit drops #p10 and #p11. "#other"
            // never matches.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => string.Format("#p{0:D2}", i)), names);
            // A blank prefix returns nothing rather than every tag.
            Assert.Empty(HashTagOperation.RetrieveTagsBeginsWith(" ", org));
        }

        [Fact]
        public void RetrieveEntityMetadata_ReturnsConnectionsFlagAndPrimaryId_OrNullForAnUnknownEntity()
        {
            var metadata = HashTagOperation.RetrieveEntityMetadata("contact", org);

            Assert.True(metadata.IsConnectionsEnabled.Value);
            Assert.Equal("contactid", metadata.PrimaryIdAttribute);
            // RetrieveEntityMetadata returns null for an entity the organization does not know,
            // rather than throwing.
            Assert.Null(HashTagOperation.RetrieveEntityMetadata("pht_unknown", org));
        }
    }
}
