/*
 * Exercises the licence flow with no licence loaded. The first test queries licensing,
 * advertising, symptoms and limits directly. The second registers PipeReporter as an IInfo for
 * SystemPipe3 and subscribes to exceed changes. It then raises the reported use and reads it back
 * through the update calls, the announcements and DetailsCopy snapshots.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Xunit;
using Zalrafen.License;
using Zalrafen.License.Flow;

namespace Zalrafen.Tests
{
    /// <summary>
    /// The licence flow without a licence (LicInfo's edition None): nothing is licensed, limits
    /// are exceeded by any use, and a reporter's use is announced as exceeded.
    /// </summary>
    public class LicenseFlowTests
    {
        /// <summary>
        /// Reports one detail, SystemPipe3; its use is the Pipes field, which the test sets
        /// directly.
        /// </summary>
        sealed class PipeReporter : IInfo
        {
            public int Pipes;
            public IEnumerable<LicDetail> ResponsibleFor() => new[] { LicDetail.SystemPipe3 };
            /// <summary>
            /// With no incoming expression it yields a read of this.Pipes on thisExp; with any
            /// incoming expression it yields null.
            /// </summary>
            public Expression Cat(Expression inExp, Expression thisExp, LicDetail detail) =>
                inExp == null ? Expression.Field(thisExp, nameof(Pipes)) : null;
        }

        [Fact]
        public void WithoutLicence_NothingIsLicensedAndLimitsBlock()
        {
            // Both tests rely on nothing having been licensed in this process.
            Assert.Equal(LicEdition.None, LicInfo.Edition);
            Assert.False(LicDetail.GfxCluster.IsLicensed());
            Assert.False(IInfoExtensions.IsLicensed(LicDetail.Full));
            Assert.True(IInfoExtensions.MustAdvertise(LicDetail.Any));
            Assert.True(LicDetail.NoLicensePipeTable.IsLicensed());
            Assert.True(IInfoExtensions.IsActive(LicSymptom.LIC_NoVideo));
            // One unit of use is already enough to stop PipeLimit when no licence is present.
            Assert.True(LicDetail.PipeLimit.ShouldStopWorking(1));
            Assert.Equal(LicSymptom.LimitExceeded, LicDetail.CountedOverall.WouldCauseSymptom(1));
            Assert.Equal(LicSymptom.Blocking, LicDetail.MaxScene_LowLevelNodes.WouldCauseSymptom(1));
            // Zero use causes no symptom, so only use above zero counts as exceeding.
            Assert.Equal(LicSymptom.None, LicDetail.CountedOverall.WouldCauseSymptom(0));
        }

        [Fact]
        public void ReportedUse_IsExceededAndAnnouncedOnce()
        {
            var reporter = new PipeReporter();
            reporter.RegisterMe();
            var announced = new List<LicDetail>();
            // The null first argument is passed as it stands; each exceed change adds its detail
            // to announced.
            IInfoExtensions.RegisterToExceedChange(null, (s, e) => announced.Add(e.ExceededDetail.Detail));

            // With Pipes still 0 nothing is used, so the detail is not exceeded.
            Assert.True(reporter.UpdateIsNotExceeded(LicDetail.SystemPipe3));
            reporter.Pipes = 2;
            Assert.False(reporter.UpdateIsWorking(LicDetail.SystemPipe3));
            Assert.False(reporter.UpdateIsNotExceeded(LicDetail.SystemPipe3));
            // Two updates ran after the use rose to 2, but the change is announced a single time.
            Assert.Equal(1, announced.Count(d => d == LicDetail.SystemPipe3));

            // The snapshot holds the reported use of 2 together with its exceeded flag.
            var values = DetailsCopy.Create(false).GetDetailValues().Single(v => v.Detail == LicDetail.SystemPipe3);
            Assert.Equal(2, values.Values.Used);
            Assert.True(values.Values.IsExceeded);
            Assert.Contains(IInfoExtensions.GetExceeded(DetailsCopy.Create(true).GetDetailValues()), v => v.Detail == LicDetail.SystemPipe3);
        }
    }
}
