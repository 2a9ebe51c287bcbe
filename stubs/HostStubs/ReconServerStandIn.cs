// Stand-in for the host's PH and MPH reconstruction servers on the bus. It answers both query
// commands with a storage folder on this machine, and a recon command by an unfiltered
// backprojection (parallel rays) of the raw unsigned 16-bit projections it is pointed at, written as
// an NM DICOM file and answered with its path (empty when the reconstruction failed).
using DicomFileAPI;
using Google.Protobuf;
using MPHRecon;
using NovelBusInterface;
using NovelGeneralActivity;
using NovelProtocolInterface;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TomoRecon;

namespace ReconServerStandIn
{
    public sealed class ReconServer : IDisposable
    {
        private readonly string m_strStorage;

        public ReconServer(string strStorageFolder)
        {
            m_strStorage = Path.GetFullPath(strStorageFolder) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(m_strStorage);
            ActivityNotify.BusMessageArrived += OnBusMessage;
        }

        public void Dispose()
        {
            ActivityNotify.BusMessageArrived -= OnBusMessage;
        }

        private void OnBusMessage(string strMessageID, BusMessage message)
        {
            switch (strMessageID)
            {
                case "ReconServer_PH_Query_ReconEngineInfo_Command":
                case "ReconServer_MPH_Query_ReconEngineInfo_Command":
                    Reply(strMessageID.Replace("_Command", "_Event"), new ReconEngineInfo
                    {
                        QuerierID = Encoding.ASCII.GetString(message.pData, 0, message.nDataLen),
                        Dir4Storage = m_strStorage
                    });
                    break;
                case "ReconServer_MPH_Recon_Command":
                    MPHReconParam_Proto_Ex mph = MPHReconParam_Proto_Ex.Parser.ParseFrom(message.pData, 0, message.nDataLen);
                    Reply("ReconServer_MPH_ReconResult_Event", Reconstruct(mph.ReconParam.ProjectionFileName,
                        mph.FilterParam.NXDimSize, mph.FilterParam.NYDimSize, mph.ReconParam.MotorValues.Select(m => m.AcqPos[0]).ToArray(),
                        mph.FilterParam.FPixelSizeX, mph.FilterParam.FPixelSizeY));
                    break;
                case "ReconServer_PH_Recon_Command":
                    PHReconParam_Proto ph = PHReconParam_Proto.Parser.ParseFrom(message.pData, 0, message.nDataLen);
                    Reply("ReconServer_PH_ReconResult_Event", Reconstruct(ph.ProjectionFileName,
                        ph.NXDimSize, ph.NYDimSize, ph.ViewAngles.ToArray(), ph.FPixelSizeX, ph.FPixelSizeY));
                    break;
            }
        }

        private void Reply(string strMessageID, IMessage reply)
        {
            var message = new BusMessage { sMessageID = strMessageID, pData = reply.ToByteArray() };
            message.nDataLen = message.pData.Length;
            ActivityNotify.OnSendBusMessage(strMessageID, message, this);
        }

        /// <summary>Views of nWidth x nHeight; the volume is nWidth x nWidth x nHeight slices.</summary>
        private ReconResult_Proto Reconstruct(string strProjectionFile, int nWidth, int nHeight, double[] angles, double fPixelX, double fPixelY)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(Path.Combine(m_strStorage, strProjectionFile));
                float[] volume = new float[nWidth * nWidth * nHeight];
                double fMid = (nWidth - 1) / 2.0;
                for (int view = 0; view < angles.Length; view++)
                {
                    double fCos = Math.Cos(angles[view] * Math.PI / 180), fSin = Math.Sin(angles[view] * Math.PI / 180);
                    for (int y = 0; y < nWidth; y++)
                    {
                        for (int x = 0; x < nWidth; x++)
                        {
                            double u = (x - fMid) * fCos + (y - fMid) * fSin + fMid;
                            int u0 = (int)Math.Floor(u);
                            if (u0 < 0 || u0 + 1 >= nWidth)
                                continue;
                            for (int z = 0; z < nHeight; z++)
                            {
                                int nRow = 2 * ((view * nHeight + z) * nWidth + u0);
                                volume[(z * nWidth + y) * nWidth + x] += (float)((1 - (u - u0)) * BitConverter.ToUInt16(raw, nRow) + (u - u0) * BitConverter.ToUInt16(raw, nRow + 2));
                            }
                        }
                    }
                }
                string strFile = Path.Combine(m_strStorage, "Recon_" + Guid.NewGuid().ToString("N") + ".dcm");
                Func<double, string> text = v => v.ToString("R", CultureInfo.InvariantCulture);
                new DicomDataset()
                    .Set(0x00080008, "CS", "ORIGINAL\\PRIMARY\\RECON TOMO\\EMISSION")
                    .Set(0x00080016, "UI", "1.2.840.10008.5.1.4.1.1.20")
                    .Set(0x00080018, "UI", DicomDataset.NewUid())
                    .Set(0x00080060, "CS", "NM")
                    .Set(0x00180050, "DS", text(fPixelY))
                    .Set(0x0020000E, "UI", DicomDataset.NewUid())
                    .Set(0x00200013, "IS", "1")
                    .Set(0x00200032, "DS", string.Join("\\", text(-fMid * fPixelX), text(-fMid * fPixelX), text(-(nHeight - 1) / 2.0 * fPixelY)))
                    .Set(0x00200037, "DS", "1\\0\\0\\0\\1\\0")
                    .Set(0x00280030, "DS", text(fPixelX) + "\\" + text(fPixelX))
                    .SetPixelData(nWidth, nWidth, nHeight, volume)
                    .Save(strFile);
                return new ReconResult_Proto { ReconFilePath = strFile };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Reconstruction failed: " + ex.Message);
                return new ReconResult_Proto();
            }
        }
    }
}
