/*
 * Builds small DICOM datasets for the tests, saves each to a fresh temp folder and opens it
 * through NovelStudyTree, so a test gets a NovelInstance loaded the way the program loads one.
 * CtSeries and Projection make the datasets and Open writes and loads them. RecordingWidget stands
 * in for a display widget and records when an image update arrives.
 */
using DicomFileAPI;
using NovelGeneralCreatorNS;
using NovelImageObjectNS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalneVia.Tests
{
    /// <summary>Writes DICOM files with the stubs' writer and opens them as the program does.</summary>
    internal static class TestImages
    {
        public static string NewFolder()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "TalneViaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }

        public static NovelInstance Open(DicomDataset dataset)
        {
            string strFile = Path.Combine(NewFolder(), "image.dcm");
            // A fresh SOP Instance UID (0008,0018) is written into the caller's dataset on every
            // save.
            dataset.Set(0x00080018, "UI", DicomDataset.NewUid()).Save(strFile);
            var instances = new List<NovelInstance>();
            NovelStudyTree.Instance().OpenDicomFile(strFile, ref instances);
            // Single throws unless the file opened as exactly one instance.
            return instances.Single();
        }

        /// <summary>One CT slice of 8 x 8 voxels (2 mm, 3 mm thick) per (instance number, z), opened in this order.</summary>
        public static List<NovelInstance> CtSeries(params (int Number, double Z)[] slices)
        {
            string strSeries = DicomDataset.NewUid();
            // Position -7 with 2 mm spacing puts the pixel centres from -7 to 7 mm (-7 + 7 x 2),
            // so they are centred on 0.
            return slices.Select(s => Open(new DicomDataset()
                .Set(0x00080060, "CS", "CT").Set(0x0020000E, "UI", strSeries).Set(0x00200013, "IS", s.Number.ToString())
                .Set(0x00180050, "DS", "3").Set(0x00280030, "DS", "2\\2")
                .Set(0x00200032, "DS", "-7\\-7\\" + s.Z).Set(0x00200037, "DS", "1\\0\\0\\0\\1\\0")
                .SetPixelData(8, 8, 1, new float[64]))).ToList();
        }

        /// <summary>
        /// An NM tomographic projection of 16 x 8 pixels (4 mm), 32 views 11.25 degrees apart, with a
        /// point source that backprojects onto voxel (x, y, z) = (10, 5, 3).
        /// </summary>
        public static DicomDataset Projection(string strCollimator, double fScanArc = 360, string strRotationDuration = "20000")
        {
            // Frame-major layout of 32 views, each 8 rows by 16 columns, matching SetPixelData(8,
            // 16, 32, ...).
            float[] pixels = new float[32 * 8 * 16];
            for (int view = 0; view < 32; view++)
            {
                double fAngle = view * 11.25 * Math.PI / 180;
                // Rotates in-plane point (10, 5) about centre 7.5 onto a detector column. At view
                // 0, u = 10. At view 8 (90 degrees), u = 0 - 2.5 + 7.5 = 5.
                double u = (10 - 7.5) * Math.Cos(fAngle) + (5 - 7.5) * Math.Sin(fAngle) + 7.5;
                // Row 3 of every view holds the source, which gives z = 3. Math.Round rounds
                // halves to even.
                pixels[(view * 8 + 3) * 16 + (int)Math.Round(u)] = 1000;
            }
            // With the default arc, 32 frames x 11.25 degrees = 360.
            var rotation = new DicomDataset().Set(0x00181144, "DS", "11.25").Set(0x00181140, "CS", "CW")
                .Set(0x00540053, "US", (ushort)32).Set(0x00181143, "DS", fScanArc.ToString());
            if (strRotationDuration != null)
                rotation.Set(0x00181242, "IS", strRotationDuration);
            return new DicomDataset()
                .Set(0x00080008, "CS", "ORIGINAL\\PRIMARY\\TOMO\\EMISSION").Set(0x00080060, "CS", "NM")
                .Set(0x0020000E, "UI", DicomDataset.NewUid()).Set(0x00200013, "IS", "1").Set(0x00280030, "DS", "4\\4")
                .Set(0x00540022, "SQ", new List<DicomDataset> { new DicomDataset().Set(0x00181180, "SH", strCollimator).Set(0x00540200, "DS", "0") })
                .Set(0x00540052, "SQ", new List<DicomDataset> { rotation })
                .SetPixelData(8, 16, 32, pixels);
        }
    }

    /// <summary>A display widget of the test's own, since Init makes the WPF one.</summary>
    internal class RecordingWidget : INovelActivityDisplayWidget
    {
        /// <summary>
        /// UpdatePanel sets this so a test can block until an image update arrives.
        /// </summary>
        public readonly ManualResetEventSlim ImageUpdated = new ManualResetEventSlim();
        public INovelActivity Activity { get; set; }
        public string Title { get; set; }
        public void Show(bool bShow) { }
        public void UpdatePanel(string updateContent = "")
        {
            // Any other content is ignored.
            if (updateContent == "Update_Image")
                ImageUpdated.Set();
        }
    }
}
