/*
 * Checks the return codes of the agent's Initialize: 0 for a base64 configuration with five
 * pipe-separated fields, 31001 for only two fields, and 31002 for text that is not base64.
 */
using Xunit;

namespace Bralalin.Tests
{
    public class InitializeTests
    {
        [Fact]
        public void InitializeAcceptsThePolicyJobsConfiguration()
        {
            Assert.Equal(0, new AgentImpl().Initialize(AmpReader.EncodeTo64("5|100|||"), TestSetup.DataDir));
        }

        [Fact]
        public void InitializeRejectsAShortConfigurationAndTextThatIsNotBase64()
        {
            Assert.Equal(31001, new AgentImpl().Initialize(AmpReader.EncodeTo64("5|100"), TestSetup.DataDir));
            Assert.Equal(31002, new AgentImpl().Initialize("not base64!", TestSetup.DataDir));
        }
    }
}
