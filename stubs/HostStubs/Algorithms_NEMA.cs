// Stand-in for the host's NEMA algorithm library: the SPECT/CT registration-accuracy measurement.
// It reads the parameter file and the two raw float volumes it names, takes the intensity-weighted
// centroid of the voxels above half of each volume's maximum (the activity in the SPECT volume, the
// dense objects in the CT volume) and returns their distance along each axis, in mm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Algorithms_NEMA
{
    public static class RegistrationAccuracyAlgorithm
    {
        public static bool Run(string strParamFile, ref float fXDiff, ref float fYDiff, ref float fZDiff)
        {
            // Lines "Key:= value;", numbers with a dot as the decimal separator.
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadLines(strParamFile).Where(l => l.Contains(":=")))
            {
                values[line.Substring(0, line.IndexOf(":=")).Trim()] = line.Substring(line.IndexOf(":=") + 2).Split(';')[0].Trim();
            }
            double[] spect = Centroid(values, "RawSPECTDataPath", "RawFrameDataOffset", "SpectXSize", "SpectYSize", "SpectZSize", "Spect");
            double[] ct = Centroid(values, "RawCTDataPath", "RawFrameDataOffsetCT", "CTXSize", "CTYSize", "CTFrames", "CT");
            if (spect == null || ct == null)
            {
                return false;
            }
            fXDiff = (float)Math.Abs(spect[0] - ct[0]);
            fYDiff = (float)Math.Abs(spect[1] - ct[1]);
            fZDiff = (float)Math.Abs(spect[2] - ct[2]);
            return true;
        }

        private static double[] Centroid(Dictionary<string, string> values, string strPathKey, string strOffsetKey,
                                         string strXKey, string strYKey, string strZKey, string strPrefix)
        {
            int[] dim = { Convert.ToInt32(values[strXKey]), Convert.ToInt32(values[strYKey]), Convert.ToInt32(values[strZKey]) };
            double[] size = "XYZ".Select(a => Convert.ToDouble(values[strPrefix + "PixelSize" + a], CultureInfo.InvariantCulture)).ToArray();
            double[] center = "XYZ".Select(a => Convert.ToDouble(values[strPrefix + "Center" + a], CultureInfo.InvariantCulture)).ToArray();
            byte[] raw = File.ReadAllBytes(values[strPathKey]);
            int nOffset = Convert.ToInt32(values[strOffsetKey]);
            float[] voxels = new float[dim[0] * dim[1] * dim[2]];
            Buffer.BlockCopy(raw, nOffset, voxels, 0, voxels.Length * sizeof(float));
            float fThreshold = voxels.Max() / 2;
            double[] sum = new double[3];
            double fWeight = 0;
            for (int i = 0; i < voxels.Length; i++)
            {
                if (voxels[i] <= fThreshold)
                    continue;
                int[] index = { i % dim[0], i / dim[0] % dim[1], i / (dim[0] * dim[1]) };
                for (int a = 0; a < 3; a++)
                    sum[a] += voxels[i] * (center[a] + (index[a] - (dim[a] - 1) / 2.0) * size[a]);
                fWeight += voxels[i];
            }
            return fWeight > 0 ? sum.Select(s => s / fWeight).ToArray() : null;
        }
    }
}
