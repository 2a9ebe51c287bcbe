/*
 * Checks the geometry helpers on tiny volumes and on synthetic DICOM series built by TestImages.
 * FusionUnit resamples a volume through a 4x4 row-major matrix. ImageCenerPos places SPECT and CT
 * volumes, orders CT slices, picks the registration matrix from a tag or from the calibration, and
 * names the acquisition mode. Each expected number is worked out by hand from the inputs, so each
 * test pins down one rule: translation, turning about the centre, slice direction, tag before
 * calibration, culture-free decimals, or the mode letter.
 */
using NovelImageObjectNS;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace TalneVia.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// x runs fastest in the 4x4x4 volumes, so Index(1,1,1) is 21 and Index(2,1,1) is 22.
        /// </summary>
        private static int Index(int x, int y, int z) { return (z * 4 + y) * 4 + x; }

        [Fact]
        public void FusionRegistMovesAVoxelByTheTranslation()
        {
            float[] orig = new float[64];
            orig[Index(1, 1, 1)] = 5;
            float[] regist = new float[64];
            // Identity rotation with a translation of 1 in element 3, the x translation of the
            // row-major matrix. With voxels of size 1 this moves the value 5 from voxel (1,1,1) to
            // (2,1,1).
            float[] matrix = { 1, 0, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            var dim = new ImageDim { x = 4, y = 4, z = 4 };
            var voxel = new ImageVoxelSize { x = 1, y = 1, z = 1 };
            Assert.True(FusionUnit.FusionRegist(ref regist, orig, matrix, new ImagePosition(), dim, voxel));
            Assert.Equal(5, regist[Index(2, 1, 1)]);
            Assert.Equal(0, regist[Index(1, 1, 1)]);

            // MPH: the translation is cleared, so nothing moves.
            Assert.True(FusionUnit.FusionRegist(ref regist, orig, matrix, new ImagePosition(), dim, voxel, true));
            // The MPH call zeroes elements 3, 7 and 11 in the caller's own array. It also rewrites
            // regist, which still holds the shifted voxel, so that it equals orig.
            Assert.Equal(new float[] { 0, 0, 0 }, new[] { matrix[3], matrix[7], matrix[11] });
            Assert.Equal(orig, regist);
        }

        [Fact]
        public void FusionRegistRefusesBadInputsAndLeavesTheOutput()
        {
            // Each call below has exactly one bad input: no source volume, a 15-element matrix, or
            // 3 source voxels against a 2x1x1 size. Each must return false and leave regist as it
            // was.
            float[] regist = { 7, 7 };
            var dim = new ImageDim { x = 2, y = 1, z = 1 };
            var voxel = new ImageVoxelSize { x = 1, y = 1, z = 1 };
            Assert.False(FusionUnit.FusionRegist(ref regist, null, new float[16], new ImagePosition(), dim, voxel));
            Assert.False(FusionUnit.FusionRegist(ref regist, new float[2], new float[15], new ImagePosition(), dim, voxel));
            Assert.False(FusionUnit.FusionRegist(ref regist, new float[3], new float[16], new ImagePosition(), dim, voxel));
            Assert.Equal(new float[] { 7, 7 }, regist);
        }

        [Fact]
        public void SpectPositionTurnsAboutTheCentreAndBothMove()
        {
            var pos = new ImagePosition();
            var center = new ImageCenter();
            // The rows are (0,-1,0,1), (1,0,0,2) and (0,0,1,3): a quarter turn about z, with x' =
            // -y and y' = x, then a translation of (1,2,3).
            float[] matrix = { 0, -1, 0, 1, 1, 0, 0, 2, 0, 0, 1, 3, 0, 0, 0, 1 };
            Assert.True(ImageCenerPos.GetSpectImageCenterPos(ref pos, ref center, new ImageDim { x = 4, y = 4, z = 4 },
                                                             new ImageVoxelSize { x = 2, y = 2, z = 2 }, matrix));
            // The expected values fit a turn about the centre (3,3,3), which is (4-1)*2/2 on each
            // axis. The centre only takes the translation, landing at (4,5,6). The corner (0,0,0)
            // lies at (-3,-3,-3) from the centre, turns to (3,-3,-3), and ends at (7,2,3).
            Assert.Equal((7f, 2f, 3f), (pos.x, pos.y, pos.z));
            Assert.Equal((4f, 5f, 6f), (center.x, center.y, center.z));
        }

        [Theory]
        [InlineData(false, new[] { 1, 2, 3 })]
        [InlineData(true, new[] { 3, 2, 1 })]
        public void CtSlicesAndCentreFollowTheSliceDirection(bool bInvert, int[] expectedOrder)
        {
            // Opened in reverse order; z rises with the instance number, or falls against the orientation's normal.
            List<NovelInstance> series = bInvert ? TestImages.CtSeries((3, 10), (2, 13), (1, 16)) : TestImages.CtSeries((3, 16), (2, 13), (1, 10));
            // Reading each pair as (instance number, z), the false case has z 10, 13 and 16 for
            // instances 1, 2 and 3, and the true case has 16, 13 and 10. series[0] is instance 3,
            // the first one opened.
            Assert.Equal(bInvert, ImageCenerPos.IsInvertZCT(series[0]));

            var lph = new List<NovelInstance>();
            Assert.True(ImageCenerPos.GetCTDataLPH(series[0], series.ToList(), ref lph));
            // Both expected orders put the slice at z 10 first and the one at z 16 last, so the
            // LPH list runs by rising z whichever way the instance numbers go.
            Assert.Equal(expectedOrder, lph.Select(i => i.InstanceNumber));

            ImagePosition pos = null;
            ImageCenter center = null;
            // pos and center go in as null and are read afterwards, so the method must assign
            // both.
            Assert.True(ImageCenerPos.GetCTImageCenterPos(ref pos, ref center, new ImageDim(), new ImageVoxelSize(), series[0]));
            // In both cases the centre z is 13, midway between 10 and 16, and the position z is
            // 10, the lowest slice.
            Assert.Equal((0f, 0f, 13f), (center.x, center.y, center.z));
            Assert.Equal((-7f, -7f, 10f), (pos.x, pos.y, pos.z));
        }

        [Fact]
        public void RegistMatrixComesFromTheTagElseFromTheCalibration()
        {
            float[] matrix = null;
            string strTagMatrix = string.Join("\\", Enumerable.Range(1, 16));
            Assert.True(ImageCenerPos.GetRegistMatrix(ref matrix, TestImages.Open(TestImages.Projection("LEHR").Set(0x00111010, "DS", strTagMatrix))));
            // Tag (0011,1010) with 16 values is taken as the matrix in the same order.
            Assert.Equal(Enumerable.Range(1, 16).Select(v => (float)v), matrix);

            // HEGP, 360 degrees: line "2,H,HEGP", X, Y and Z written as columns.
            Assert.True(ImageCenerPos.GetRegistMatrix(ref matrix, TestImages.Open(TestImages.Projection("HEGP"))));
            Assert.Equal(new[] { 0.9998f, 0.0175f, 0, 1.2f, -0.0175f, 0.9998f, 0, -1.5f, 0, 0, 1, 3.1f, 0, 0, 0, 1 }, matrix);
        }

        [Fact]
        public void DicomDecimalsReadTheSameOnACommaDecimalMachine()
        {
            List<NovelInstance> series = TestImages.CtSeries((1, 10.5), (2, 13.5), (3, 16.5));
            NovelInstance proj = TestImages.Open(TestImages.Projection("LEHR").Set(0x00111010, "DS", string.Join("\\", Enumerable.Range(1, 16).Select(v => v + ".5"))));
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            commaCulture.NumberFormat.NumberGroupSeparator = ".";
            // With '.' as the group separator and ',' as the decimal sign, a culture-dependent
            // parse reads "10.5" as 105. Only invariant parsing reaches the values expected below.
            // The series and projection are built before the switch, so only the reading runs
            // under this culture.
            CultureInfo.CurrentCulture = commaCulture;
            try
            {
                ImagePosition pos = null;
                ImageCenter center = null;
                Assert.True(ImageCenerPos.GetCTImageCenterPos(ref pos, ref center, new ImageDim(), new ImageVoxelSize(), series[0]));
                // 10.5 is the lowest slice and 13.5 the middle of 10.5 to 16.5.
                Assert.Equal((10.5f, 13.5f), (pos.z, center.z));

                float[] matrix = null;
                Assert.True(ImageCenerPos.GetRegistMatrix(ref matrix, proj));
                Assert.Equal(Enumerable.Range(1, 16).Select(v => v + 0.5f), matrix);
            }
            finally
            {
                // CurrentCulture belongs to the current thread, and restoring it here keeps later
                // tests on this thread unaffected even when an assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AcquisitionModeFollowsTheCollimatorAndTheArc()
        {
            Assert.Equal("L", ImageCenerPos.getAcqMode(TestImages.Open(TestImages.Projection("LEHR", 180))));
            // The H given for a 360 degree LEHR arc is the same mode letter as in the calibration
            // key "2,H,HEGP" used above.
            Assert.Equal("H", ImageCenerPos.getAcqMode(TestImages.Open(TestImages.Projection("LEHR", 360))));
            Assert.Equal("V", ImageCenerPos.getAcqMode(TestImages.Open(TestImages.Projection("MPH", 180))));
        }
    }
}
