// Stand-in for the host's DicomFileAPI and DicomFileAPI.NM: reads and writes DICOM Part 10 files in
// explicit VR little endian (sequences of defined or undefined length, native 16-bit pixel data) and
// serves the modules that the plug-in calls from standard tags. Where no standard tag exists it uses
// the private group 0011: (0011,1010) DS registration matrix, 16 values
// row-major; (0011,1011) CS heart position (LEFT, CENTER or RIGHT).
using DicomFileAPI.NM;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace DicomFileAPI
{
    public class DicomDataset
    {
        private const uint ItemTag = 0xFFFEE000, ItemDelimiter = 0xFFFEE00D, SequenceDelimiter = 0xFFFEE0DD, Undefined = 0xFFFFFFFF;
        private static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "UC", "UN", "UR", "UT" };
        // Value: byte[] as stored, or List<DicomDataset> for a sequence.
        private readonly SortedDictionary<uint, (string Vr, object Value)> m_elements = new SortedDictionary<uint, (string, object)>();

        public static string NewUid()
        {
            return "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Append((byte)0).ToArray());
        }

        /// <summary>value: text (several values joined by '\'), a ushort (US), byte[] or a list of items (SQ).</summary>
        public DicomDataset Set(uint tag, string vr, object value)
        {
            if (value is string s)
            {
                if (s.Length % 2 == 1)
                    s += vr == "UI" ? "\0" : " ";
                value = Encoding.ASCII.GetBytes(s);
            }
            else if (value is ushort us)
            {
                value = BitConverter.GetBytes(us);
            }
            m_elements[tag] = (vr, value);
            return this;
        }

        /// <summary>Stores the frames as unsigned 16-bit with the rescale that maps them back to these values.</summary>
        public DicomDataset SetPixelData(int nRows, int nColumns, int nFrames, float[] values)
        {
            float fMin = values.Min(), fMax = values.Max();
            float fSlope = fMax > fMin ? (fMax - fMin) / 65535f : 1f;
            byte[] raw = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
                BitConverter.TryWriteBytes(raw.AsSpan(2 * i), (ushort)Math.Round((values[i] - fMin) / fSlope));
            return Set(0x00280002, "US", (ushort)1).Set(0x00280008, "IS", nFrames.ToString())
                .Set(0x00280010, "US", (ushort)nRows).Set(0x00280011, "US", (ushort)nColumns)
                .Set(0x00280100, "US", (ushort)16).Set(0x00280101, "US", (ushort)16).Set(0x00280102, "US", (ushort)15)
                .Set(0x00280103, "US", (ushort)0)
                .Set(0x00281052, "DS", fMin.ToString("R", CultureInfo.InvariantCulture))
                .Set(0x00281053, "DS", fSlope.ToString("R", CultureInfo.InvariantCulture))
                .Set(0x7FE00010, "OW", raw);
        }

        public byte[] GetBytes(uint tag)
        {
            return m_elements.TryGetValue(tag, out var e) ? e.Value as byte[] : null;
        }

        /// <summary>The value as text (US values written out); null when the tag is absent.</summary>
        public string GetString(uint tag)
        {
            if (!m_elements.TryGetValue(tag, out var e) || !(e.Value is byte[] b))
                return null;
            return e.Vr == "US" ? string.Join("\\", Enumerable.Range(0, b.Length / 2).Select(i => BitConverter.ToUInt16(b, 2 * i)))
                : Encoding.ASCII.GetString(b).TrimEnd('\0', ' ').Trim();
        }

        public string[] GetStrings(uint tag)
        {
            return GetString(tag)?.Split('\\').Select(v => v.Trim()).ToArray();
        }

        public int GetInt(uint tag, int nDefault = 0)
        {
            string s = GetString(tag);
            return string.IsNullOrEmpty(s) ? nDefault : (int)double.Parse(s.Split('\\')[0], CultureInfo.InvariantCulture);
        }

        public double GetDouble(uint tag, double fDefault = 0)
        {
            string s = GetString(tag);
            return string.IsNullOrEmpty(s) ? fDefault : double.Parse(s.Split('\\')[0], CultureInfo.InvariantCulture);
        }

        public List<DicomDataset> GetItems(uint tag)
        {
            return m_elements.TryGetValue(tag, out var e) ? e.Value as List<DicomDataset> : null;
        }

        public static DicomDataset Load(string strPath)
        {
            using (var reader = new BinaryReader(File.OpenRead(strPath)))
            {
                reader.BaseStream.Position = 128;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                    throw new InvalidDataException(strPath + " is not a DICOM Part 10 file");
                return Read(reader, reader.BaseStream.Length);
            }
        }

        private static DicomDataset Read(BinaryReader reader, long end)
        {
            var ds = new DicomDataset();
            while (reader.BaseStream.Position < end)
            {
                uint tag = ReadTag(reader);
                if (tag == ItemDelimiter)
                {
                    reader.ReadUInt32();
                    break;
                }
                string vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                uint length = reader.ReadUInt16();
                if (LongVRs.Contains(vr))
                    length = reader.ReadUInt32(); // after two reserved bytes
                if (vr != "SQ")
                {
                    ds.m_elements[tag] = (vr, reader.ReadBytes((int)length));
                    continue;
                }
                var items = new List<DicomDataset>();
                long sequenceEnd = length == Undefined ? long.MaxValue : reader.BaseStream.Position + length;
                while (reader.BaseStream.Position < sequenceEnd)
                {
                    uint itemTag = ReadTag(reader);
                    uint itemLength = reader.ReadUInt32();
                    if (itemTag == SequenceDelimiter)
                        break;
                    items.Add(Read(reader, itemLength == Undefined ? long.MaxValue : reader.BaseStream.Position + itemLength));
                }
                ds.m_elements[tag] = (vr, items);
            }
            return ds;
        }

        private static uint ReadTag(BinaryReader reader)
        {
            return (uint)reader.ReadUInt16() << 16 | reader.ReadUInt16();
        }

        public void Save(string strPath)
        {
            var meta = new DicomDataset()
                .Set(0x00020001, "OB", new byte[] { 0, 1 })
                .Set(0x00020002, "UI", GetString(0x00080016) ?? "")
                .Set(0x00020003, "UI", GetString(0x00080018) ?? "")
                .Set(0x00020010, "UI", "1.2.840.10008.1.2.1");
            byte[] metaBytes = meta.ToBytes();
            using (var writer = new BinaryWriter(File.Create(strPath)))
            {
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                new DicomDataset().Set(0x00020000, "UL", BitConverter.GetBytes((uint)metaBytes.Length)).Write(writer);
                writer.Write(metaBytes);
                Write(writer, t => t >> 16 != 2);
            }
        }

        private byte[] ToBytes()
        {
            var stream = new MemoryStream();
            Write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        private void Write(BinaryWriter writer, Func<uint, bool> include = null)
        {
            foreach (var element in m_elements.Where(e => include == null || include(e.Key)))
            {
                writer.Write((ushort)(element.Key >> 16));
                writer.Write((ushort)element.Key);
                writer.Write(Encoding.ASCII.GetBytes(element.Value.Vr));
                byte[] value = element.Value.Value is List<DicomDataset> items
                    ? items.Select(i => i.ToBytes()).SelectMany(b => BitConverter.GetBytes(ItemTag >> 16 | ItemTag << 16)
                        .Concat(BitConverter.GetBytes((uint)b.Length)).Concat(b)).ToArray()
                    : (byte[])element.Value.Value;
                if (LongVRs.Contains(element.Value.Vr))
                {
                    writer.Write((ushort)0);
                    writer.Write((uint)value.Length);
                }
                else
                {
                    writer.Write((ushort)value.Length);
                }
                writer.Write(value);
            }
        }
    }

    public class NMDetectorItem
    {
        public string CollimatorGridName;
    }

    public class NMPhaseItem
    {
        public int NumberOfFramesInPhase;
        public string ActualFrameDuration;
    }

    public class DicomModule
    {
        protected readonly DicomDataset m_dataset;
        public DicomModule(DicomDataset dataset) { m_dataset = dataset; }
    }

    public class ImagePlaneModule : DicomModule
    {
        public ImagePlaneModule(DicomDataset dataset) : base(dataset) { }
        public string[] GetImagePositionPatient() { return m_dataset.GetStrings(0x00200032); }
        public string[] GetImageOrientationPatient() { return m_dataset.GetStrings(0x00200037); }
    }

    public class GeneralSeriesModule : DicomModule
    {
        public GeneralSeriesModule(DicomDataset dataset) : base(dataset) { }
        public string GetModality() { return m_dataset.GetString(0x00080060); }
    }

    /// <summary>One opened file.</summary>
    public class DicomFile
    {
        public DicomDataset Dataset { get; }
        public ImagePlaneModule fodicomImagePlaneModule { get; }
        public GeneralSeriesModule fodicomGeneralSeriesModule { get; }

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
            fodicomImagePlaneModule = new ImagePlaneModule(dataset);
            fodicomGeneralSeriesModule = new GeneralSeriesModule(dataset);
        }
    }
}

namespace DicomFileAPI.NM
{
    public interface IDicomFileNMBase
    {
        NMNovelAcqModule fodicomNMNovelAcqModel { get; }
        NMDetectorModuleInfo fodicomNMDetectorModule { get; }
    }

    public interface IDicomFileNMDynamic
    {
        NMPhaseModuleInfo GetNMPhaseModuleInfo();
    }

    public class NMNovelAcqModule : DicomModule
    {
        public NMNovelAcqModule(DicomDataset dataset) : base(dataset) { }
        public string[] GetRegistrationMatrix() { return m_dataset.GetStrings(0x00111010); }
    }

    public class NMDetectorModuleInfo : DicomModule
    {
        public NMDetectorModuleInfo(DicomDataset dataset) : base(dataset) { }

        /// <summary>Detector Information Sequence (0054,0022); empty when absent.</summary>
        public List<NMDetectorItem> GetDetectorInfoSQ()
        {
            return (m_dataset.GetItems(0x00540022) ?? new List<DicomDataset>())
                .Select(i => new NMDetectorItem { CollimatorGridName = i.GetString(0x00181180) }).ToList();
        }
    }

    public class NMPhaseModuleInfo
    {
        public List<NMPhaseItem> listPhaseItemSQ;
    }

    /// <summary>A file of modality NM.</summary>
    public class DicomFileNM : DicomFile, IDicomFileNMBase, IDicomFileNMDynamic
    {
        public NMNovelAcqModule fodicomNMNovelAcqModel { get; }
        public NMDetectorModuleInfo fodicomNMDetectorModule { get; }

        public DicomFileNM(DicomDataset dataset) : base(dataset)
        {
            fodicomNMNovelAcqModel = new NMNovelAcqModule(dataset);
            fodicomNMDetectorModule = new NMDetectorModuleInfo(dataset);
        }

        /// <summary>Phase Information Sequence (0054,0032); null when the file has none.</summary>
        public NMPhaseModuleInfo GetNMPhaseModuleInfo()
        {
            List<DicomDataset> items = Dataset.GetItems(0x00540032);
            return items == null ? null : new NMPhaseModuleInfo
            {
                listPhaseItemSQ = items.Select(i => new NMPhaseItem
                {
                    NumberOfFramesInPhase = i.GetInt(0x00540033),
                    ActualFrameDuration = i.GetString(0x00181242)
                }).ToList()
            };
        }
    }
}
