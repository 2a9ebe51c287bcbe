// Stand-ins for the host's helper libraries: Utils2020 and MPHRecon (acquisition facts read from the
// standard NM tags, and the private heart-position tag named in DicomFileAPI.cs),
// NovelMedicalPlatformConfigNS (registration calibration from REG_Calibration.cfg beside this
// assembly) and NovelPathHelper (the algorithm template folder beside the program).
using DicomFileAPI;
using MPHRecon;
using NovelImageObjectNS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Utils2020
{
    public class DetectorInfo
    {
        public double TotalScanArc;
    }

    public static class utils
    {
        internal static DicomDataset First(NovelInstance inst, uint sequenceTag)
        {
            return inst.DcmFileObj.Dataset.GetItems(sequenceTag)?.FirstOrDefault() ?? new DicomDataset();
        }

        public static double getSliceThickness(NovelSeries series)
        {
            return getSliceThickness(series._SubImageContainers.OfType<NovelInstance>().First());
        }

        /// <summary>Spacing Between Slices, else Slice Thickness, else 1 mm.</summary>
        public static double getSliceThickness(NovelInstance inst)
        {
            DicomDataset ds = inst.DcmFileObj.Dataset;
            return ds.GetDouble(0x00180088, ds.GetDouble(0x00180050, 1));
        }

        /// <summary>The frames of all rotations, else the frame count.</summary>
        public static int getNumOfViews(NovelInstance inst)
        {
            int nViews = inst.DcmFileObj.Dataset.GetItems(0x00540052)?.Sum(i => i.GetInt(0x00540053)) ?? 0;
            return nViews > 0 ? nViews : inst.GetFrameCount();
        }

        public static string getPosture(NovelInstance inst)
        {
            string strPosition = inst.DcmFileObj.Dataset.GetString(0x00185100) ?? "HFS";
            return strPosition.EndsWith("P") ? "Prone" : strPosition.Contains("D") ? "Decubitus" : "Supine";
        }

        public static string getOrientation(NovelInstance inst)
        {
            return (inst.DcmFileObj.Dataset.GetString(0x00185100) ?? "HFS").StartsWith("FF") ? "FeetFirst" : "HeadFirst";
        }

        public static DetectorInfo getDetectorInfo(NovelInstance inst)
        {
            return new DetectorInfo { TotalScanArc = First(inst, 0x00540052).GetDouble(0x00181143) };
        }
    }

    public static class MPHDicomDefine
    {
        public enum HeartPositionType { LEFT, CENTER, RIGHT }

        public static readonly Dictionary<HeartPositionType, string> dictHeartPosition2String_long = new Dictionary<HeartPositionType, string>
        {
            { HeartPositionType.LEFT, "HeartPositionLeft" },
            { HeartPositionType.CENTER, "HeartPositionCenter" },
            { HeartPositionType.RIGHT, "HeartPositionRight" },
        };

        /// <summary>True when the first detector's collimator is the multi-pinhole one.</summary>
        public static bool IsMPH(NovelInstance inst)
        {
            return inst != null && utils.First(inst, 0x00540022).GetString(0x00181180) == "MPH";
        }

        public static HeartPositionType getHeartPositionType(NovelInstance inst)
        {
            return Enum.TryParse(inst.DcmFileObj.Dataset.GetString(0x00111011), out HeartPositionType type) ? type : HeartPositionType.LEFT;
        }

        /// <summary>For each view: the detector angle in degrees and its radial position in mm.</summary>
        public static List<double[]> getMotorAcqPos(NovelInstance inst)
        {
            DicomDataset detector = utils.First(inst, 0x00540022), rotation = utils.First(inst, 0x00540052);
            double fStart = detector.GetDouble(0x00540200), fStep = rotation.GetDouble(0x00181144);
            if (rotation.GetString(0x00181140) == "CC")
                fStep = -fStep;
            string[] radii = detector.GetStrings(0x00181142) ?? new string[0];
            return Enumerable.Range(0, utils.getNumOfViews(inst)).Select(k => new double[]
            {
                fStart + k * fStep,
                k < radii.Length ? double.Parse(radii[k], CultureInfo.InvariantCulture) : 0
            }).ToList();
        }
    }
}

namespace MPHRecon
{
    public enum MPHDataSrcType { TOMO, GATEDTIME_PHASE, GATEDTIME_MULTIFRAME, DYNAMIC_MULTIFRAME }

    public static class MPHReconDefine
    {
        /// <summary>From the phase sequence and the third value of Image Type.</summary>
        public static MPHDataSrcType getDataSrcType(NovelInstance inst)
        {
            DicomDataset ds = inst.DcmFileObj.Dataset;
            string strType = ds.GetStrings(0x00080008)?.ElementAtOrDefault(2);
            if (ds.GetItems(0x00540032) != null)
                return MPHDataSrcType.GATEDTIME_PHASE;
            return strType == "GATED TOMO" ? MPHDataSrcType.GATEDTIME_MULTIFRAME
                : strType == "DYNAMIC" ? MPHDataSrcType.DYNAMIC_MULTIFRAME : MPHDataSrcType.TOMO;
        }

        /// <summary>plainspect, circle, ellipse or other.</summary>
        public static string getMPHReconTypeString(MPHDataSrcType type, bool bCircle, bool bEllipse)
        {
            return bCircle ? "circle" : bEllipse ? "ellipse" : type == MPHDataSrcType.TOMO ? "plainspect" : "other";
        }
    }
}

namespace NovelMedicalPlatformConfigNS
{
    public class REGMatrixParam
    {
        public float X1, X2, X3, Y1, Y2, Y3, Z1, Z2, Z3, TX, TY, TZ, Default1, Default2, Default3, Default4;
    }

    public class Novel_REG_CalibrationHelper
    {
        /// <summary>The line "flag,mode,collimator: 16 values" of REG_Calibration.cfg; null when none fits.</summary>
        public REGMatrixParam Get_REGMatrixParam(int nFlag, string strCollName, string strDetectorInfo)
        {
            string strKey = string.Format("{0},{1},{2}:", nFlag, strCollName, strDetectorInfo);
            string line = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "REG_Calibration.cfg"))
                .FirstOrDefault(l => l.Trim().StartsWith(strKey));
            if (line == null)
                return null;
            float[] v = line.Substring(line.IndexOf(':') + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new REGMatrixParam
            {
                X1 = v[0], X2 = v[1], X3 = v[2], Y1 = v[3], Y2 = v[4], Y3 = v[5], Z1 = v[6], Z2 = v[7], Z3 = v[8],
                TX = v[9], TY = v[10], TZ = v[11], Default1 = v[12], Default2 = v[13], Default3 = v[14], Default4 = v[15]
            };
        }
    }
}

namespace NovelPathHelper
{
    public static class AlgorithmHelper
    {
        public static string AlgorithmNEMA_TemplatesPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Templates"); }
        }
    }
}
