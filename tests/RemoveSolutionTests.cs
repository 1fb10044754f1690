/*
 * Runs the RemoveSolution plug-in against the seeded pht_solution records. It first deletes by
 * solution name through Program.RunRemoveSolution, then builds a Delete context by hand to reach
 * the pre-image checks. The fields are rebuilt for each test, so deletions made in one test do not
 * carry into the other.
 */
using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginHost;
using TelriNia.Xrm.PowerPack.PowerHashTag.Plugins;
using Xunit;

namespace TelriNia.Tests
{
    public class RemoveSolutionTests
    {
        private readonly InMemoryOrganizationService org = Program.SeedOrganization();
        private readonly RemoveSolution plugin = new RemoveSolution();

        [Fact]
        public void DefaultSolution_IsRefusedBesideAnother_AndDeletedWhenItIsTheLast()
        {
            // Default Solution is refused while Marketing exists. Once Marketing is gone, the same
            // delete succeeds and no pht_solution row is left.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Program.RunRemoveSolution(org, plugin, "Default Solution"));
            Assert.Equal("Cannot delete Default, another PowerHashTag solution already exists", ex.Message);

            Assert.Equal("deleted", Program.RunRemoveSolution(org, plugin, "Marketing"));
            Assert.Equal("deleted", Program.RunRemoveSolution(org, plugin, "Default Solution"));
            Assert.Empty(org.RetrieveMultiple(new QueryExpression("pht_solution")).Entities);
        }

        [Fact]
        public void ADeleteWithoutTheSolutionNameInItsImage_Throws()
        {
            // This Delete context has no pre-image. The plug-in throws a plain Exception, which
            // Assert.Throws matches by exact type.
            var context = Program.NewContext(org, "Delete");
            var ex = Assert.Throws<Exception>(() => plugin.Execute(new ServiceProvider(context, org)));
            Assert.Equal("Image was not found.", ex.Message);

            // The image must sit under the key "Image" and carry the solution name. An entity with
            // only an id passes the first check and fails the second.
            context.PreEntityImages["Image"] = new Entity("pht_solution", Program.SeededId(6, 1));
            ex = Assert.Throws<Exception>(() => plugin.Execute(new ServiceProvider(context, org)));
            Assert.Equal("Image does not contain the solution name.", ex.Message);
        }
    }
}
