// Stand-in for the host's NovelImageObjectNS: instances opened from DICOM files, grouped into series
// by SeriesInstanceUID, with the image members and NM modules that the plug-in reads.
using DicomFileAPI;
using DicomFileAPI.NM;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NovelImageObjectNS
{
    public class NovelImageContainer
    {
        public List<NovelImageContainer> _SubImageContainers = new List<NovelImageContainer>();
        public NovelImageContainer ParentImageContainer = null;

        public int GetImageCount() { return _SubImageContainers.Count; }
    }

    public class NovelSeries : NovelImageContainer
    {
    }

    public class NMImageModule
    {
        public string ActualFrameDuration;
    }

    public class NMRotationItem
    {
        public string ActualFrameDuration;
    }

    public class NMTomoAcquisitionModule
    {
        public List<NMRotationItem> listRotationInfoItemSQ;
    }

    public class NMMultiframeModule
    {
        public int NumberOfTimeSlots;
    }

    public class NMDetectorModule
    {
        public List<NMDetectorItem> listDetectorInfoSQ;
    }

    public class NovelInstance : NovelImageContainer
    {
        public DicomFile DcmFileObj { get; }
        private DicomDataset Dataset { get { return DcmFileObj.Dataset; } }

        public NovelInstance(DicomFile dcmFile) { DcmFileObj = dcmFile; }

        public int Width { get { return Dataset.GetInt(0x00280011); } }
        public int Height { get { return Dataset.GetInt(0x00280010); } }
        public int InstanceNumber { get { return Dataset.GetInt(0x00200013); } }
        /// <summary>Row spacing, then column spacing, in mm.</summary>
        public double[] PixelSpacing
        {
            get { return Dataset.GetStrings(0x00280030)?.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray(); }
        }

        public int GetFrameCount() { return Dataset.GetInt(0x00280008, 1); }

        public NMImageModule nMImageModule
        {
            get { return new NMImageModule { ActualFrameDuration = Dataset.GetString(0x00181242) }; }
        }

        public NMTomoAcquisitionModule nMTomoAcquisitionModule
        {
            get
            {
                return new NMTomoAcquisitionModule
                {
                    listRotationInfoItemSQ = Dataset.GetItems(0x00540052)
                        ?.Select(i => new NMRotationItem { ActualFrameDuration = i.GetString(0x00181242) }).ToList()
                };
            }
        }

        public NMMultiframeModule nmMultiframeModule
        {
            get { return new NMMultiframeModule { NumberOfTimeSlots = Dataset.GetInt(0x00540071) }; }
        }

        public NMDetectorModule nMDetectorModule
        {
            get { return new NMDetectorModule { listDetectorInfoSQ = (DcmFileObj as IDicomFileNMBase)?.fodicomNMDetectorModule.GetDetectorInfoSQ() }; }
        }

        /// <summary>All frames, row by row, rescaled by the file's slope and intercept.</summary>
        public float[] GetPixelData()
        {
            byte[] raw = Dataset.GetBytes(0x7FE00010);
            bool bSigned = Dataset.GetInt(0x00280103) == 1;
            double fSlope = Dataset.GetDouble(0x00281053, 1), fIntercept = Dataset.GetDouble(0x00281052);
            return Enumerable.Range(0, raw.Length / 2)
                .Select(i => (float)((bSigned ? System.BitConverter.ToInt16(raw, 2 * i) : System.BitConverter.ToUInt16(raw, 2 * i)) * fSlope + fIntercept))
                .ToArray();
        }
    }

    public class NovelStudyTree
    {
        private static readonly NovelStudyTree s_instance = new NovelStudyTree();
        private readonly Dictionary<string, NovelSeries> m_series = new Dictionary<string, NovelSeries>();

        public static NovelStudyTree Instance() { return s_instance; }

        /// <summary>Opens one file as one instance, adds it to its series (unless held already) and to instList.</summary>
        public bool OpenDicomFile(string strFilePath, ref List<NovelInstance> instList)
        {
            if (!File.Exists(strFilePath))
            {
                return false;
            }
            DicomDataset dataset = DicomDataset.Load(strFilePath);
            var inst = new NovelInstance(dataset.GetString(0x00080060) == "NM" ? new DicomFileNM(dataset) : new DicomFile(dataset));
            lock (m_series)
            {
                string strSeriesUID = dataset.GetString(0x0020000E) ?? "";
                if (!m_series.TryGetValue(strSeriesUID, out NovelSeries series))
                {
                    m_series[strSeriesUID] = series = new NovelSeries();
                }
                // As the host's tree: a file already held is not added again, and a series stays in instance-number order.
                NovelInstance held = series._SubImageContainers.OfType<NovelInstance>()
                    .FirstOrDefault(i => i.DcmFileObj.Dataset.GetString(0x00080018) == dataset.GetString(0x00080018));
                if (held == null)
                {
                    inst.ParentImageContainer = series;
                    series._SubImageContainers.Insert(
                        series._SubImageContainers.Count(c => (c as NovelInstance)?.InstanceNumber <= inst.InstanceNumber), inst);
                }
                inst = held ?? inst;
            }
            (instList ??= new List<NovelInstance>()).Add(inst);
            return true;
        }
    }
}
