using ALRELIA.GP.Logic.Managers;
using Xunit;

namespace ALRELIA.GP.Tests
{
    public partial class StandardEditionTests
    {
        // a stone with no light-performance scan: none to read, and the report's grades (three, the GN report's one) are left empty
        [Fact]
        public void StoneWithNoLightPerformanceScanHasNoneToReadOrGrade()
        {
            // GetGPID turns the saved stone number into the diamond code that the
            // light-performance reads take.
            string code = DataManager.GetGPID(Save(Fingerprints.Draw(1, 0, 0, 1.0), 1.1m));
            Assert.Null(DataManager.getLPData(code));
            Assert.Null(DataManager.getLPDataParita(code));
            // Empty grades still come back with their commas.
            Assert.Equal(",,,", DataManager.get_LP_dataForReport(code));
            Assert.Equal(",", DataManager.get_LP_dataForReportforGN(code));
        }
    }
}
