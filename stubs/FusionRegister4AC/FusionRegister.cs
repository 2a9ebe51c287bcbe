// Stand-in for the host's 3-D renderer (FusionRegister4AC, Novel3DModel): a plain replacement that
// builds the CT and SPECT volumes and keeps what it is handed, naming it in a line of text. It does
// not render.
using Novel3DModel;
using NovelImageObjectNS;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Utils2020;

namespace Novel3DModel
{
    public class Novel3DVolumeModel
    {
        public int[] Dim;
        public double[] Origin;
        public double[] Spacing;
        public float[] Voxels;
    }
}

namespace FusionRegister4AC
{
    public static class VolumeCreator
    {
        public static Novel3DVolumeModel createCTVolume(NovelSeries seriesCT, bool bIsMPH)
        {
            var slices = seriesCT._SubImageContainers.OfType<NovelInstance>().ToList();
            NovelInstance first = slices[0];
            return new Novel3DVolumeModel
            {
                Dim = new[] { first.Width, first.Height, slices.Count },
                Origin = first.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient().Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray(),
                Spacing = new[] { first.PixelSpacing[1], first.PixelSpacing[0], utils.getSliceThickness(seriesCT) },
                Voxels = slices.SelectMany(i => i.GetPixelData()).ToArray()
            };
        }

        public static Novel3DVolumeModel createSpectVolume(NovelInstance inst, double[] origin, double[] spacing)
        {
            return new Novel3DVolumeModel
            {
                Dim = new[] { inst.Width, inst.Height, inst.GetFrameCount() },
                Origin = origin,
                Spacing = spacing,
                Voxels = inst.GetPixelData()
            };
        }
    }

    public class FusionRegister : UserControl
    {
        public Novel3DVolumeModel VolumeCT { get; private set; }
        public Novel3DVolumeModel VolumeSPECT { get; private set; }
        public double[] RegistMatrix { get; private set; }

        public void updateFusionData(Novel3DVolumeModel volCT, Novel3DVolumeModel volSPECT, object ctColorTable, object spectColorTable, double[] registMatrix)
        {
            VolumeCT = volCT;
            VolumeSPECT = volSPECT;
            RegistMatrix = registMatrix;
            Content = new TextBlock
            {
                Text = string.Format("CT {0}, SPECT {1}", string.Join("x", volCT.Dim), string.Join("x", volSPECT.Dim))
            };
        }
    }
}
