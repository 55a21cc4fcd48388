/*
 * Checks that CloneBySerialization.Clone gives a separate task group with equal fields and an
 * EchoRunnable with its own parameters and none of the original's event handlers. It also checks
 * that a DelegateRunnable, which lacks the Serializable attribute, gives null rather than an
 * exception.
 */
using System.Threading;
using BraroTec.ProcessingService.Core;
using Xunit;

namespace BraroTec.ProcessingService.Core.Tests
{
    public class CloneTests
    {
        [Fact]
        public void CloneCopiesDeeplyWithoutSubscribersOrGivesNull()
        {
            var group = new PriorityTaskGroup { OwnerId = "owner", Name = "name", Tag = "tag" };
            var groupCopy = (PriorityTaskGroup)CloneBySerialization.Clone(group);
            Assert.NotSame(group, groupCopy);
            Assert.Equal(("owner", "name", "tag"), (groupCopy.OwnerId, groupCopy.Name, groupCopy.Tag));

            var runnable = new EchoRunnable();
            runnable.FromParameters(new EchoParameters { Text = "abc" });
            int raised = 0;
            runnable.ParametersChanged += (sender, e) => raised++;
            runnable.ProgressChanged += (sender, e) => raised++;
            var copy = (EchoRunnable)CloneBySerialization.Clone(runnable);
            Assert.NotSame(runnable.ToParameters(), copy.ToParameters());
            Assert.Equal("abc", copy.Process(CancellationToken.None));
            copy.FromParameters(new EchoParameters());
            // Process sets Progress and FromParameters replaces the parameters, so either would
            // have raised on the counting handlers had they been carried over; raised staying 0
            // shows they were not.
            Assert.Equal(0, raised);

            Assert.Null(CloneBySerialization.Clone(new DelegateRunnable(_ => null)));
        }
    }
}
