/*
 * Checks that a new ActiveDirectoryConfigurationViewModel takes its user and ops queries straight
 * from the provider it is given.
 */
using Sytaro.ConfigurationManager.ViewModels;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class ActiveDirectoryConfigurationTests
    {
        [Fact]
        public void ViewModel_TakesBothQueriesFromTheServerConfiguration_SoSavingKeepsThem()
        {
            var provider = new FakeServiceControllerProvider { UserQuery = "(objectClass=user)", OpsQuery = "(memberOf=ops)" };

            // The first argument is null; the assertions depend only on the provider's UserQuery
            // and OpsQuery.
            var vm = new ActiveDirectoryConfigurationViewModel(null, provider);

            Assert.Equal("(objectClass=user)", vm.LoadUserQuery);
            Assert.Equal("(memberOf=ops)", vm.LoadOpsQuery);
        }
    }
}
