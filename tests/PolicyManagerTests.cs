/*
 * Checks the policy cache shared through PolicyManager.Instance. A new id has no policy and
 * matches no hash; after UpdatePolicy, the stored AMP loads and its hash compares without regard
 * to case.
 */
using System;
using System.Xml.Linq;
using Xunit;

namespace Bralalin.Tests
{
    public class PolicyManagerTests
    {
        [Fact]
        public void ACachedPolicyIsLoadedAndItsHashCheckedWithoutRegardToCase()
        {
            Guid policyId = Guid.NewGuid();
            string existingHash;
            Assert.Null(PolicyManager.Instance.LoadPolicy(policyId));
            Assert.False(PolicyManager.Instance.CheckPolicyHash(policyId, "ABC", out existingHash));

            PolicyManager.Instance.UpdatePolicy(policyId, XElement.Parse(TestSetup.Amp("$Result = 0")), "abc");

            Assert.Equal("Test policy", (string)PolicyManager.Instance.LoadPolicy(policyId).Attribute("Name"));
            // The existing hash comes back as it was stored, lowercase "abc", even though the
            // query was "ABC".
            Assert.True(PolicyManager.Instance.CheckPolicyHash(policyId, "ABC", out existingHash));
            Assert.Equal("abc", existingHash);
            Assert.False(PolicyManager.Instance.CheckPolicyHash(policyId, "abd", out existingHash));
        }
    }
}
