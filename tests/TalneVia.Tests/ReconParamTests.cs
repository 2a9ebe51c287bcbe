/*
 * Checks how MPHReconUnit.PrepareMPHReconParam turns an opened NM projection into reconstruction
 * parameters, and what the registration-accuracy unit and TomoReconParam2Proto take from their
 * template. Each test builds a dataset with TestImages.Projection, changes a few tags, opens it
 * with TestImages.Open and reads the filled proto. The ref path goes in as a folder and comes back
 * with the projection file name appended. The frame duration comes from the image module when that
 * holds a value and from the rotation otherwise, and gated phases expand into one time slice per
 * frame.
 */
using DicomFileAPI;
using MPHRecon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TalneVia.Tests
{
    public class ReconParamTests
    {
        [Fact]
        public void PrepareMPHReconParamTakesTheInstancesFieldsAndTheRotationsDuration()
        {
            MPHReconParam_Proto_Ex proto = null;
            string strPath = "/storage/";
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref strPath, TestImages.Open(TestImages.Projection("MPH"))));

            Assert.Equal("/storage/RegistrationAccuracy_Projection.raw", strPath);
            Assert.Equal("RegistrationAccuracy_Projection.raw", proto.ReconParam.ProjectionFileName);
            // Expected sizes follow TestImages.Projection: 16 columns, 8 rows, 32 views and 4 mm
            // pixels.
            Assert.Equal((16, 8, 32, 4.0), (proto.FilterParam.NXDimSize, proto.FilterParam.NYDimSize, proto.FilterParam.NZDimSize, proto.FilterParam.FPixelSizeX));
            Assert.Equal(("plainspect", "false", 32), (proto.ReconParam.ReconType, proto.ReconParam.Scatter, proto.ReconParam.NView));
            // View k sits at k x 11.25 degrees, from the rotation's angular step, so the last view
            // (k = 31) is at 348.75.
            Assert.Equal(Enumerable.Range(0, 32).Select(k => k * 11.25), proto.ReconParam.MotorValues.Select(m => m.AcqPos[0]));
            Assert.Equal(20000, proto.ReconParam.AcqTimeMS);
            // No phase sequence, so there are no time slices.
            Assert.Equal(0, proto.ReconParam.NTimeSlice);

            // An image-module duration that is present but empty falls back to the rotation's too.
            proto = null;
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref strPath, TestImages.Open(TestImages.Projection("MPH").Set(0x00181242, "IS", ""))));
            Assert.Equal(20000, proto.ReconParam.AcqTimeMS);
        }

        [Fact]
        public void PrepareMPHReconParamSumsThePhasesOfGatedData()
        {
            // Two phases of 3 and 2 frames at 100 and 200 ms. The image-module 150 wins over the
            // rotation's 20000 for AcqTimeMS.
            DicomDataset projection = TestImages.Projection("MPH")
                .Set(0x00181242, "IS", "150")
                .Set(0x00540032, "SQ", new List<DicomDataset>
                {
                    new DicomDataset().Set(0x00540033, "US", (ushort)3).Set(0x00181242, "IS", "100"),
                    new DicomDataset().Set(0x00540033, "US", (ushort)2).Set(0x00181242, "IS", "200"),
                });
            MPHReconParam_Proto_Ex proto = null;
            string strPath = "";
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref strPath, TestImages.Open(projection)));

            Assert.Equal(150, proto.ReconParam.AcqTimeMS);
            Assert.Equal(5, proto.ReconParam.NTimeSlice);
            Assert.Equal(new[] { 100, 100, 100, 200, 200 }, proto.ReconParam.TimeSlices);
        }

        [Fact]
        public void PrepareMPHReconParamThrowsWithoutAFrameDuration()
        {
            MPHReconParam_Proto_Ex proto = null;
            string strPath = "";
            // A null duration leaves the rotation without one, and the image module has none
            // either.
            var inst = TestImages.Open(TestImages.Projection("MPH", strRotationDuration: null));
            // Assert.Throws passes only for exactly System.Exception, not for a subclass.
            Assert.Throws<Exception>(() => MPHReconUnit.PrepareMPHReconParam(ref proto, ref strPath, inst));
        }

        [Fact]
        public void TheTemplateGivesTheLimitsAndTheReconDefaults()
        {
            var unit = new RegistrationAccuracyProcessUnit();
            // The value 9 only shows that UpdateThreshold overwrites each limit with the
            // template's 2.2.
            unit.RstAccuracyResults.fXThre = unit.RstAccuracyResults.fYThre = unit.RstAccuracyResults.fZThre = 9;
            unit.UpdateThreshold();
            Assert.Equal((2.2f, 2.2f, 2.2f), (unit.RstAccuracyResults.fXThre, unit.RstAccuracyResults.fYThre, unit.RstAccuracyResults.fZThre));

            var proto = new MPHReconParam_Proto_Ex();
            Assert.True(TomoReconParam2Proto.ParseMPHReconParam2ProtocolBuffer(ref proto));
            Assert.Equal("RegistrationAccuracy_Projection.raw", proto.ReconParam.ProjectionFileName);
            Assert.NotNull(proto.FilterParam);
            // The text between the markers is returned untrimmed, so the leading space stays.
            Assert.Equal(" 2", TomoReconParam2Proto.MidStrEx("ReconMehod:= 2;", ":=", ";"));
        }
    }
}
