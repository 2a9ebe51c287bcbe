/*
 * Builds the protocol-buffer parameter set for an MPH reconstruction from an NM instance. Defaults
 * are parsed into the message first. Filter dimensions, projection file name, acquisition
 * positions, frame durations, time slices and orientation fields are then overwritten from the
 * instance, so the step order decides which value wins.
 */
using DicomFileAPI;
using DicomFileAPI.NM;
using MPHRecon;
using NovelImageObjectNS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Utils2020;

namespace TalneVia
{
    public class MPHReconUnit
    {
        /// <summary>
        /// strFullPath is a directory prefix that gets the projection file's bare name appended,
        /// while the message keeps only the bare name. Returns false only for a null instance; a
        /// missing frame duration throws.
        /// </summary>
        public static bool PrepareMPHReconParam(ref MPHReconParam_Proto_Ex reconProto, ref string strFullPath, NovelInstance inst)
        {
            if (null == inst)
            {
                return false;
            }
            if (null == reconProto)
            {
                reconProto = new MPHReconParam_Proto_Ex();
            }
            // Runs before every assignment below, each of which overwrites a parsed default.
            TomoReconParam2Proto.ParseMPHReconParam2ProtocolBuffer(ref reconProto);
            Int32 nFrames = Convert.ToInt32(inst.GetFrameCount());
            PrepareFilterParam(ref reconProto, nFrames, inst);
            string strTemp = Path.GetFileName(reconProto.ReconParam.ProjectionFileName);
            strFullPath = strFullPath + strTemp;
            //  重建数据类型(plainspect circle ellipse other)

            reconProto.ReconParam.ReconType = MPHReconDefine.getMPHReconTypeString(MPHReconDefine.getDataSrcType(inst),false,false);
            //MPH不去Scatter;
            reconProto.ReconParam.Scatter = "false";
            reconProto.ReconParam.ProjectionFileName = strTemp; //设置工作站路径
            reconProto.ReconParam.NView = Utils2020.utils.getNumOfViews(inst);
            //由于工作站探头设计，需要追加扫描中心点
            List<double[]> listArr = MPHDicomDefine.getMotorAcqPos(inst);
            //clear MotorValues array
            reconProto.ReconParam.MotorValues.Clear();
            foreach (double[] fPos in listArr)
            {
                MotorValue motorValue = new MotorValue();
                motorValue.AcqPos.AddRange(fPos);
                reconProto.ReconParam.MotorValues.Add(motorValue);
            }

            // Frame duration comes from the NM image module, falling back to the first rotation
            // item. NUL and space padding is trimmed before the emptiness checks.
            string strAcqTimes = inst?.nMImageModule?.ActualFrameDuration?.Trim('\0', ' ');
            if (string.IsNullOrEmpty(strAcqTimes))
            {
                if (inst?.nMTomoAcquisitionModule?.listRotationInfoItemSQ?.Count > 0)
                {
                    strAcqTimes = inst.nMTomoAcquisitionModule?.listRotationInfoItemSQ[0].ActualFrameDuration?.Trim('\0', ' ');
                    }
            }

            //某些修改设备不能存储FrameDuration 需要特殊处理
            if (string.IsNullOrEmpty(strAcqTimes))
            {
                throw new Exception("Failed to retrieve actual frame duration in current inst");
            }

            // Parsed as a double and truncated, so "1500.7" becomes 1500.
            reconProto.ReconParam.AcqTimeMS = (Int32)Convert.ToDouble(strAcqTimes); //已化为MS timer

            //gated分时图像TimeSlot帧数和帧数不一致，时间信息和帧数信息相同规则中去，将帧数信息修改为NTimeSlot
            reconProto.ReconParam.TimeSlices.Clear();
            if (MPHReconDefine.getDataSrcType(inst) == MPHDataSrcType.GATEDTIME_PHASE)
            {
                Int32 iTotalFrames = 0;
                List<NMPhaseItem> listPhaseItem = (inst.DcmFileObj as IDicomFileNMDynamic)
                                                  ?.GetNMPhaseModuleInfo()
                                                  ?.listPhaseItemSQ;
                if (null != listPhaseItem)
                {
                    foreach (NMPhaseItem item in listPhaseItem)
                    {
                        iTotalFrames += item.NumberOfFramesInPhase;
                        for (Int32 i = 0; i < item.NumberOfFramesInPhase; i++)//每帧时间去Phase期间时长
                        {
                            reconProto.ReconParam.TimeSlices.Add((Int32)Convert.ToDouble(item.ActualFrameDuration));
                        }
                    }
                }
                
                //补充如帧数设置
                reconProto.ReconParam.NTimeSlice = iTotalFrames;
            }
            else if (MPHReconDefine.getDataSrcType(inst) == MPHDataSrcType.GATEDTIME_MULTIFRAME
                    || MPHReconDefine.getDataSrcType(inst) == MPHDataSrcType.DYNAMIC_MULTIFRAME)
            {
                // Multi-frame gated and dynamic data take the slot count from the multiframe
                // module and leave TimeSlices empty. Other types keep the parsed NTimeSlice.
                reconProto.ReconParam.NTimeSlice = (Int32)inst.nmMultiframeModule.NumberOfTimeSlots;
            }

            MPHDicomDefine.HeartPositionType type = MPHDicomDefine.getHeartPositionType(inst);
            reconProto.ReconParam.HeartPosition = MPHDicomDefine.dictHeartPosition2String_long[type];
            reconProto.ReconParam.Posture = utils.getPosture(inst);
            reconProto.ReconParam.Orientation = utils.getOrientation(inst);
            return true;
        }

        /// <summary>
        /// Copies image width, height and frame count into the filter dimensions, with x spacing
        /// from PixelSpacing element 1 and y from element 0. A null instance leaves the filter
        /// fields as parsed.
        /// </summary>
        static void PrepareFilterParam(ref MPHReconParam_Proto_Ex param, Int32 nFrames, NovelInstance inst)
        {
            if (null == inst)
            {
                return;
            }
            param.FilterParam.NOrigDataType = 1;//always unsigned short
            param.FilterParam.NOrigDataOffSet = 0; //start address defines as 0
            param.FilterParam.NXDimSize = inst.Width;
            param.FilterParam.NYDimSize = inst.Height;
            param.FilterParam.NZDimSize = nFrames;
            param.FilterParam.FPixelSizeX = Convert.ToSingle(inst.PixelSpacing[1]);
            param.FilterParam.FPixelSizeY = Convert.ToSingle(inst.PixelSpacing[0]);
            param.FilterParam.FSliceThickness = Convert.ToSingle(inst.PixelSpacing[0]);
        }

    }
    
}
