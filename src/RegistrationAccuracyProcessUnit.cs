/*
 * Holds the CT, the SPECT projection and the reconstruction for one SPECT/CT registration-accuracy
 * check, and runs it in two steps. DoRecon writes the projection pixels into the folder in
 * m_strPartialReconPath and sends a recon command on the bus. ReconComplete, given the server's
 * result, opens the reconstructed file and asks the activity to update its image. Calculate then
 * needs all three instances, writes its volumes and parameter files into the same folder, and
 * stores the algorithm's deviations in RstAccuracyResults, next to the limits read by
 * UpdateThreshold. That folder must be set before DoRecon or Calculate, because with an empty
 * string Path.Combine gives bare file names, relative to the current directory.
 */
using Algorithms_NEMA;
using Google.Protobuf;
using MPHRecon;
using NovelBusInterface;
using NovelGeneralActivity;
using NovelImageObjectNS;
using NovelProtocolInterface;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TomoRecon;
using Utils2020;

namespace TalneVia
{
    /// <summary>
    /// Does the work of MelroVo's two steps: the reconstruction of the SPECT projections on the
    /// recon server, then the registration-accuracy calculation against the CT.
    /// </summary>
    public class RegistrationAccuracyProcessUnit
    {
        /// <summary>
        /// The same name goes into the PH message's ProjectionFileName and into the path DoRecon
        /// writes the pixels to, so both stay in step.
        /// </summary>
        private const string PHProjectionFileName = "RegistrationAccuracy_PHProjection.raw";
        /// <summary>
        /// m_ctInst and m_projInst are null until the SetInput methods set them; while null, CTInst
        /// and ProjInst fall back to the activity's connected inputs.
        /// </summary>
        private NovelInstance m_ctInst = null;
        private NovelInstance m_projInst = null;
        /// <summary>
        /// Set only by ReconComplete, so it is null until a reconstruction has been opened.
        /// </summary>
        private NovelInstance m_reconedInst = null;
        /// <summary>
        /// Created once and updated in place by UpdateThreshold and Calculate, so a caller that
        /// keeps this object sees later results; UnLoad does not reset it.
        /// </summary>
        private RegistrationAccuracyResultsParam m_rstAccuracyResults = new RegistrationAccuracyResultsParam();

        public MelroVo Activity { get; set; }
        /// <summary>
        /// The recon server's storage folder, from its ReconEngineInfo reply.
        /// </summary>
        public string m_strPartialReconPath = "";

        public RegistrationAccuracyResultsParam RstAccuracyResults
        {
            get { return m_rstAccuracyResults; }
        }

        /// <summary>
        /// The CT chosen in the dialog, else the connected input of modality CT.
        /// </summary>
        public NovelInstance CTInst
        {
            // Find returns the first match. Null entries never match, because IsCT(null) is false.
            get { return m_ctInst ?? Activity?.OriImageInstList.Find(inst => IsCT(inst)); }
        }

        /// <summary>
        /// The SPECT projection chosen in the dialog, else the connected input that is not CT.
        /// </summary>
        public NovelInstance ProjInst
        {
            // The null check matters: without it, a null entry ahead of the SPECT would match
            // !IsCT and be returned, which would hide the real projection.
            get { return m_projInst ?? Activity?.OriImageInstList.Find(inst => null != inst && !IsCT(inst)); }
        }

        public NovelInstance ReconedInst
        {
            get { return m_reconedInst; }
        }

        private static bool IsCT(NovelInstance inst)
        {
            // The comparison is exact and case-sensitive, and a null instance gives false.
            return inst?.DcmFileObj.fodicomGeneralSeriesModule.GetModality() == "CT";
        }

        public void SetInputCTData(NovelInstance inst)
        {
            m_ctInst = inst;
        }

        public void SetInputSpectData(NovelInstance inst)
        {
            m_projInst = inst;
        }

        public bool IsMPHIn()
        {
            // Chooses the MPH or PH branch in DoRecon and the flag passed to FusionRegist. It is
            // worked out from ProjInst on each call.
            return MPHDicomDefine.IsMPH(ProjInst);
        }

        /// <summary>
        /// Reads the three deviation limits from the template; a limit whose key is missing stays
        /// as it is.
        /// </summary>
        public void UpdateThreshold()
        {
            // An empty dictionary leaves all three limits unchanged. A value that will not parse
            // throws here, and nothing in this method catches it. InvariantCulture reads "1.5" as
            // 1.5 whatever the machine's locale.
            Dictionary<string, string> values = TomoReconParam2Proto.ReadTemplateValues();
            string strValue;
            if (values.TryGetValue("XThre", out strValue))
                m_rstAccuracyResults.fXThre = Convert.ToSingle(strValue, CultureInfo.InvariantCulture);
            if (values.TryGetValue("YThre", out strValue))
                m_rstAccuracyResults.fYThre = Convert.ToSingle(strValue, CultureInfo.InvariantCulture);
            if (values.TryGetValue("ZThre", out strValue))
                m_rstAccuracyResults.fZThre = Convert.ToSingle(strValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the projection pixels into the server's storage folder and sends the recon
        /// command. False when there is no projection input or a step fails.
        /// </summary>
        public bool DoRecon()
        {
            // Copied once, so that the fallback search runs a single time and every step uses the
            // same instance.
            NovelInstance projInst = ProjInst;
            if (null == projInst)
            {
                return false;
            }
            try
            {
                BusMessage message = new BusMessage();
                string strProjPath;
                if (IsMPHIn())
                {
                    MPHReconParam_Proto_Ex reconProto = null;
                    // Passed by ref and starts as the storage folder; whatever path
                    // PrepareMPHReconParam leaves here is where the pixels are written below.
                    strProjPath = m_strPartialReconPath;
                    if (!MPHReconUnit.PrepareMPHReconParam(ref reconProto, ref strProjPath, projInst))
                    {
                        // Returns before any file is written or any message is sent.
                        return false;
                    }
                    message.sMessageID = "ReconServer_MPH_Recon_Command";
                    message.sSourceNodeName = "GaldaviaQCRegistrationMPHAccuracy";
                    message.sFromNodeName = "MPHReconServer";
                    message.pData = reconProto.ToByteArray();
                }
                else
                {
                    PHReconParam_Proto reconProto = new PHReconParam_Proto
                    {
                        ReconType = RegistrationAccuracyParam_InputFile.GetReconType(),
                        ProjectionFileName = PHProjectionFileName,
                        NXDimSize = projInst.Width,
                        NYDimSize = projInst.Height,
                        NView = utils.getNumOfViews(projInst),
                        FPixelSizeX = projInst.PixelSpacing[1],
                        FPixelSizeY = projInst.PixelSpacing[0]
                    };
                    // Takes the first component of each motor acquisition position as that view's
                    // angle, keeping the view order.
                    reconProto.ViewAngles.AddRange(MPHDicomDefine.getMotorAcqPos(projInst).Select(pos => pos[0]));
                    strProjPath = Path.Combine(m_strPartialReconPath, PHProjectionFileName);
                    message.sMessageID = "ReconServer_PH_Recon_Command";
                    message.sSourceNodeName = "GaldaviaQCRegistrationPHAccuracy";
                    message.sFromNodeName = "PHReconServer";
                    message.pData = reconProto.ToByteArray();
                }
                // Rounds to the nearest value, with halves going to even, then clamps into the
                // ushort range: 12.5 gives 12, -3.2 gives 0, and 70000.4 gives 65535.
                ushort[] projPixels = projInst.GetPixelData().Select(v => (ushort)Math.Clamp(Math.Round(v), 0, ushort.MaxValue)).ToArray();
                // Raw 16-bit values in the machine's byte order, with no header.
                File.WriteAllBytes(strProjPath, MemoryMarshal.AsBytes(projPixels.AsSpan()).ToArray());
                // Set after the branch, so it always matches whichever payload was built.
                message.nDataLen = message.pData.Length;
                // The file is written before the command goes out. True only means the command was
                // sent; the reconstruction arrives later through ReconComplete.
                ActivityNotify.OnSendBusMessage(message.sMessageID, message, Activity);
                return true;
            }
            catch (Exception ex)
            {
                // Errors from serialising or writing are only logged, so the caller sees just
                // false. A projection file may already have been written.
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the reconstructed SPECT that the server names and has the activity show it fused
        /// with the CT.
        /// </summary>
        public void ReconComplete(ReconResult_Proto reconResult)
        {
            List<NovelInstance> instList = new List<NovelInstance>();
            // If the path yields no instance, ReconedInst becomes null and Calculate returns
            // false. The image update below is still requested.
            NovelStudyTree.Instance().OpenDicomFile(reconResult.ReconFilePath, ref instList);
            m_reconedInst = instList.FirstOrDefault();
            Activity?.OnCustomPanelCommand(MelroVo.ActivityCommandDefine.UpdateImage, null);
        }

        /// <summary>
        /// Resamples the reconstructed SPECT through the registration matrix, writes it and the CT
        /// as raw float volumes with the algorithm's parameter file, runs the algorithm and keeps
        /// its deviations. False on any failure, leaving the previous results.
        /// </summary>
        public bool Calculate()
        {
            // Copied once, so that all steps use the same three instances even if the inputs
            // change during the run.
            NovelInstance reconedInst = ReconedInst, ctInst = CTInst, projInst = ProjInst;
            if (null == reconedInst || null == ctInst || null == projInst)
            {
                return false;
            }
            try
            {
                // A 4x4 matrix held as 16 floats, four per row, as written to the matrix file
                // further down.
                float[] fRegistMatrix = new float[16];
                if (!ImageCenerPos.GetRegistMatrix(ref fRegistMatrix, projInst))
                {
                    return false;
                }
                // The reconstruction is a single multi-frame instance, so each frame is one slice
                // along z.
                ImageDim spectDim = new ImageDim { x = reconedInst.Width, y = reconedInst.Height, z = reconedInst.GetFrameCount() };
                ImageVoxelSize spectVoxel = new ImageVoxelSize
                {
                    x = Convert.ToSingle(reconedInst.PixelSpacing[1]),
                    y = Convert.ToSingle(reconedInst.PixelSpacing[0]),
                    z = Convert.ToSingle(utils.getSliceThickness(reconedInst))
                };
                string[] strSpectPos = reconedInst.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
                ImagePosition spectPos = new ImagePosition { x = Convert.ToSingle(strSpectPos[0], CultureInfo.InvariantCulture), y = Convert.ToSingle(strSpectPos[1], CultureInfo.InvariantCulture), z = Convert.ToSingle(strSpectPos[2], CultureInfo.InvariantCulture) };
                ImageCenter spectCenter = new ImageCenter();
                // spectPos is passed by ref and may be changed; spectCenter receives the centre
                // that is used for the resampling and for the parameter file.
                if (!ImageCenerPos.GetSpectImageCenterPos(ref spectPos, ref spectCenter, spectDim, spectVoxel, fRegistMatrix))
                {
                    return false;
                }
                float[] fOrigSpectData = reconedInst.GetPixelData();
                // The same length as the input: the resampled SPECT keeps the grid of the
                // reconstruction.
                float[] fRegistSpectData = new float[fOrigSpectData.Length];
                ImagePosition spectCenterPos = new ImagePosition { x = spectCenter.x, y = spectCenter.y, z = spectCenter.z };
                if (!FusionUnit.FusionRegist(ref fRegistSpectData, fOrigSpectData, fRegistMatrix, spectCenterPos, spectDim, spectVoxel, IsMPHIn()))
                {
                    return false;
                }

                // Collects all instances in the CT's parent container, so a single slice brings in
                // its whole series. OfType skips entries that are not NovelInstance.
                List<NovelInstance> ctSlices = ctInst.ParentImageContainer._SubImageContainers.OfType<NovelInstance>().ToList();
                List<NovelInstance> ctLPHSlices = new List<NovelInstance>();
                // The depth and the raw CT data below come from ctLPHSlices, not from ctSlices.
                if (!ImageCenerPos.GetCTDataLPH(ctInst, ctSlices, ref ctLPHSlices))
                {
                    return false;
                }
                // 1 is the slice thickness used if GetCTThickness leaves the value unchanged.
                float fCTThickness = 1;
                ImageCenerPos.GetCTThickness(ref fCTThickness, ctInst);
                ImageDim ctDim = new ImageDim { x = ctInst.Width, y = ctInst.Height, z = ctLPHSlices.Count };
                ImageVoxelSize ctVoxel = new ImageVoxelSize { x = Convert.ToSingle(ctInst.PixelSpacing[1]), y = Convert.ToSingle(ctInst.PixelSpacing[0]), z = fCTThickness };
                // Both start as null and must be filled through ref by GetCTImageCenterPos,
                // because ctCenter is read below.
                ImagePosition ctPos = null;
                ImageCenter ctCenter = null;
                if (!ImageCenerPos.GetCTImageCenterPos(ref ctPos, ref ctCenter, ctDim, ctVoxel, ctInst))
                {
                    return false;
                }

                // The file names are fixed, so each run overwrites the files from the previous run
                // in the storage folder.
                RegistrationAccuracyParam param = new RegistrationAccuracyParam
                {
                    strRawSPECTDataPath = Path.Combine(m_strPartialReconPath, "RegistrationAccuracy_SPECT.raw"),
                    nSpectXSize = spectDim.x, nSpectYSize = spectDim.y, nSpectZSize = spectDim.z,
                    fSpectPixelSizeX = spectVoxel.x, fSpectPixelSizeY = spectVoxel.y, fSpectPixelSizeZ = spectVoxel.z,
                    fSpectCenterX = spectCenter.x, fSpectCenterY = spectCenter.y, fSpectCenterZ = spectCenter.z,
                    strRawCTDataPath = Path.Combine(m_strPartialReconPath, "RegistrationAccuracy_CT.raw"),
                    nCTXSize = ctDim.x, nCTYSize = ctDim.y, nCTFrames = ctDim.z,
                    fCTPixelSizeX = ctVoxel.x, fCTPixelSizeY = ctVoxel.y, fCTPixelSizeZ = ctVoxel.z,
                    fCTCenterX = ctCenter.x, fCTCenterY = ctCenter.y, fCTCenterZ = ctCenter.z,
                    strRegistMatrixName = Path.Combine(m_strPartialReconPath, "RegistrationAccuracy_Matrix.txt")
                };
                // Raw float32 values in machine byte order: x·y·z·4 bytes, so a 128x128x128 volume
                // gives 8,388,608 bytes.
                File.WriteAllBytes(param.strRawSPECTDataPath, MemoryMarshal.AsBytes(fRegistSpectData.AsSpan()).ToArray());
                // Slices are joined in ctLPHSlices order, so slice k starts at float k·x·y, which
                // matches nCTFrames = ctLPHSlices.Count.
                File.WriteAllBytes(param.strRawCTDataPath, MemoryMarshal.AsBytes(ctLPHSlices.SelectMany(inst => inst.GetPixelData()).ToArray().AsSpan()).ToArray());
                // Four lines of four comma-separated values, row by row.
                File.WriteAllLines(param.strRegistMatrixName, Enumerable.Range(0, 4).Select(row => string.Join(",", fRegistMatrix.Skip(4 * row).Take(4).Select(v => v.ToString(CultureInfo.InvariantCulture)))));

                string strParamFile = Path.Combine(m_strPartialReconPath, "SPECT_CT_RegistrationAccuracy.par");
                if (!RegistrationAccuracyParam_InputFile.SaveRstAccuracy_InputFile(strParamFile, param))
                {
                    return false;
                }
                // The deviations start at 0 and are copied into the results only if Run succeeds.
                float fXDiff = 0, fYDiff = 0, fZDiff = 0;
                if (!RegistrationAccuracyAlgorithm.Run(strParamFile, ref fXDiff, ref fYDiff, ref fZDiff))
                {
                    return false;
                }
                m_rstAccuracyResults.fXMaxDiff = fXDiff;
                m_rstAccuracyResults.fYMaxDiff = fYDiff;
                m_rstAccuracyResults.fZMaxDiff = fZDiff;
                return true;
            }
            catch (Exception ex)
            {
                // As in DoRecon, errors are only logged and the caller sees false.
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lets go of the inputs and the reconstruction.
        /// </summary>
        public void UnLoad()
        {
            // Afterwards CTInst and ProjInst fall back to the activity's inputs again. The results
            // and the storage path are kept.
            m_ctInst = null;
            m_projInst = null;
            m_reconedInst = null;
        }
    }
}
