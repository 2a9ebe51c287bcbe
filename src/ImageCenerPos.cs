/*
 * Geometry helpers that turn DICOM image-plane data and registration matrices into volume
 * positions and centres for SPECT/CT fusion. The four small classes carry x/y/z triples between
 * callers. The SPECT path rotates the volume corner about its own centre and shifts both by the
 * matrix translation. The CT path derives corner and centre from the lowest-numbered slice and
 * corrects for slices stacked against the orientation normal, which IsInvertZCT detects and
 * GetCTDataLPH also uses for slice order. Registration matrices come from the NM DICOM header
 * first and otherwise from collimator calibration data chosen by acquisition mode.
 */
using DicomFileAPI.NM;
using NovelImageObjectNS;
using NovelMedicalPlatformConfigNS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Utils2020;

namespace TalneVia
{
    /// <summary>
    /// Plain x/y/z float holder. The SPECT helper treats it as the first-voxel corner, while
    /// FusionRegist uses it as the physical centre.
    /// </summary>
    public class ImagePosition
    {
        public float x=0;
        public float y=0;
        public float z=0;
    }
    /// <summary>
    /// Voxel counts per axis, with z the number of slices or frames.
    /// </summary>
    public class ImageDim
    {
        public int x=0;
        public int y=0;
        public int z=0;
    }
    /// <summary>
    /// Voxel spacing per axis, in the same physical units as the positions.
    /// </summary>
    public class ImageVoxelSize
    {
        public float x=0;
        public float y=0;
        public float z=0;
    }
    public class ImageCenter
    {
        public float x=0;
        public float y=0;
        public float z=0;
    }
    public class ImageCenerPos
    {
        /// <summary>
        /// Treats pos as the first voxel's position and finds the centre as pos plus half the
        /// extent (dim-1)*spacing per axis. It then applies the matrix's 3x3 part to pos relative
        /// to that centre and adds the translation column. The centre only shifts by the
        /// translation, since rotating about it leaves it in place. Both pos and center are
        /// overwritten.
        /// </summary>
        public static bool GetSpectImageCenterPos(ref ImagePosition pos, ref ImageCenter center, ImageDim dim, ImageVoxelSize voxelSize, float[] fRegistMatrix)
        {
            // A null matrix becomes a zero-filled array, so every rotation and translation term
            // below is zero. pos then collapses onto the computed centre, and the centre is not
            // shifted.
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (fRegistMatrix.Length != 16)
            {
                return false;
            }
            // center is allocated before the remaining checks, so a caller passing null gets a
            // fresh object even when the method then returns false.
            if (null == center)
            {
                center = new ImageCenter();
            }
            if ((null == pos) || (null == dim) || (null == voxelSize))
            {
                return false;
            }

            //求体的中心
            float tempV1 = pos.x;
            float tempV2 = pos.y;
            float tempV3 = pos.z;
            // Example: dim.x 128, voxelSize.x 4 and pos.x -254 give a half extent of 127*4*0.5 =
            // 254, putting the centre at 0.
            float initV1 = (dim.x - 1) * voxelSize.x * 0.5f;
            float initV2 = (dim.y - 1) * voxelSize.y* 0.5f;
            float initV3 = (dim.z - 1) * voxelSize.z * 0.5f;
            float centerV1 = tempV1 + initV1;
            float centerV2 = tempV2 + initV2;
            float centerV3 = tempV3 + initV3;
            // The old coordinates are kept in tempV1..3 because pos is overwritten here. With
            // identity rotation and translation t, pos.x becomes tempV1 + t.
            pos.x = (tempV1 - centerV1) * fRegistMatrix[0] + (tempV2 - centerV2) * fRegistMatrix[1] +
                                     (tempV3 - centerV3) * fRegistMatrix[2] + fRegistMatrix[3] + centerV1;
            pos.y = (tempV1 - centerV1) * fRegistMatrix[4] + (tempV2 - centerV2) * fRegistMatrix[5] +
                                     (tempV3 - centerV3) * fRegistMatrix[6] + fRegistMatrix[7] + centerV2;
            pos.z = (tempV1 - centerV1) * fRegistMatrix[8] + (tempV2 - centerV2) * fRegistMatrix[9] +
                                     (tempV3 - centerV3) * fRegistMatrix[10] + fRegistMatrix[11] + centerV3;
            centerV1 = centerV1 + fRegistMatrix[3];
            centerV2 = centerV2 + fRegistMatrix[7];
            centerV3 = centerV3 + fRegistMatrix[11];
            //以矩阵中心点变化
            center.x = centerV1;
            center.y = centerV2;
            center.z = centerV3;

            return true;
        }

        /// <summary>
        /// 等同于其克隆
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="center"></param>
        /// <param name="dim"></param>
        /// <param name="voxelSize"></param>
        /// <param name="inst"></param>
        /// <returns></returns>
        public static bool GetCTImageCenterPos(ref ImagePosition pos, ref ImageCenter center, ImageDim dim, ImageVoxelSize voxelSize, NovelInstance inst)
        {
            // pos and center are created for null callers. If the position string below is missing
            // or has fewer than three entries, they stay at zero and the method still returns
            // true.
            if (pos == null)
            {
                pos = new ImagePosition();
            }
            if (center == null)
            {
                center = new ImageCenter();
            }
            if ((dim == null) || (voxelSize==null))
            {
                return false;
            }

            //CT图暂时不考虑配准矩阵设置数据都为中心矩阵
            float[] registMatrix = new float[16] { 1, 0, 0, 0,0, 1, 0, 0,0,0,1,0, 0, 0, 0, 1 };
            // Large starting values mean "not found". Only sibling instances numbered below
            // 1000000 replace them; if none does, the z position stays 1000000.
            float firstSlicePositionZ = 1000000;
            Int32 firstInstanceNumber = 1000000;
            // Keeps the ImagePositionPatient z of the sibling with the smallest InstanceNumber and
            // skips entries that are not NovelInstance. Ties keep the first one seen, because the
            // comparison is strict.
            foreach (NovelImageContainer imgObj in inst.ParentImageContainer._SubImageContainers)
            {
                NovelInstance ins = imgObj as NovelInstance;
                if (null == ins)
                {
                    continue;
                }
                //序列值小的Item作为第0号。
                if (firstInstanceNumber > ins.InstanceNumber)
                {
                    firstInstanceNumber = Convert.ToInt32(ins.InstanceNumber);
                    string[] tempStr = ins.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
                    firstSlicePositionZ = Convert.ToSingle(tempStr[2], CultureInfo.InvariantCulture); //定位信息
                }
            }
            //求pos 1号单元对左边(0,0,0)的坐标
            string[] strPosArr = inst.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
            Int32 XDimSize = inst.Width;
            Int32 YDimSize = inst.Height;
            // The slice count is the number of images in the parent container, whichever instance
            // was passed.
            Int32 ZDimSize = Convert.ToInt32(inst.ParentImageContainer.GetImageCount()); //帧数必须先得到
            float XSpacing = Convert.ToSingle(inst.PixelSpacing[1]);
            float YSpacing = Convert.ToSingle(inst.PixelSpacing[0]);
            float ZSpacing = 1;
            // If the parent is not a NovelSeries, the thickness stays 1.
            GetCTThickness(ref ZSpacing, inst);

            if ((null != strPosArr) && (strPosArr.Length >= 3))
            {
                float tempV1 = Convert.ToSingle(strPosArr[0], CultureInfo.InvariantCulture);
                float tempV2 = Convert.ToSingle(strPosArr[1], CultureInfo.InvariantCulture);
                float tempV3 = firstSlicePositionZ; //修改为第一切面位置
                //求体的中心
                float initV1 = (XDimSize - 1) * XSpacing * 0.5f;
                float initV2 = (YDimSize - 1) * YSpacing * 0.5f;
                float initV3 = (ZDimSize - 1) * ZSpacing * 0.5f;

                //求pixel数据的center坐标由物理中心第一帧偏移initV3
                // When slices run against the orientation normal, the z offset is negated. pos.z
                // then subtracts its absolute value, so the position always sits below the centre
                // in z.
                if( IsInvertZCT(inst))
                {
                    initV3 = -initV3;
                }
                // Example: 100 slices of 2.5 give initV3 = 123.75. Not inverted, the centre is
                // firstZ + 123.75 and pos.z is firstZ. Inverted, the centre is firstZ - 123.75 and
                // pos.z is firstZ - 247.5.
                float centerV1 = tempV1 + initV1 * registMatrix[0] + initV2 * registMatrix[1] + initV3 * registMatrix[2];
                float centerV2 = tempV2 + initV1 * registMatrix[4] + initV2 * registMatrix[5] + initV3 * registMatrix[6];
                float centerV3 = tempV3 + initV1 * registMatrix[8] + initV2 * registMatrix[9] + initV3 * registMatrix[10];
                pos.x = centerV1 - initV1;
                pos.y = centerV2 - initV2;
                pos.z = centerV3 - Math.Abs(initV3);
                //以单元中心点定义，并非中心矩阵
                center.x = centerV1;
                center.y = centerV2;
                center.z = centerV3;
            }
            return true;
        }

        /// <summary>
        /// Writes the series slice thickness into fThickness. A null instance leaves the caller's
        /// value untouched, and a parent that is not a NovelSeries leaves 1.
        /// </summary>
        public static void GetCTThickness(ref float fThickness, NovelInstance inst)
        {
            if (null == inst)
            {
                return;
            }
            fThickness = 1;
            NovelSeries series = inst.ParentImageContainer as NovelSeries;
            if (null == series)
            {
                return;
            }
            fThickness = Convert.ToSingle(utils.getSliceThickness(series));
            
        }

        /// <summary>
        /// Reports whether CT slices, taken in list order from first to last, advance against the
        /// slice normal. The normal is the cross product of the row and column direction cosines;
        /// for orientation 1,0,0,0,1,0 it is (0,0,1).
        /// </summary>
        public static bool IsInvertZCT(NovelInstance inst)
        {
            bool bIsInvertZCT = false;
            if (inst == null)
            {
                return false;
            }
            float[] ZCTAxis = null;
            string[] strOrientationArr = inst.DcmFileObj.fodicomImagePlaneModule.GetImageOrientationPatient();
            // Exactly six orientation values are needed; with any other count no normal is built
            // and the method returns false.
            if ( (null != strOrientationArr) && (strOrientationArr.Count() == 6) ) //选择为x,y轴
            {
                float[] axisX = new float[3] { Convert.ToSingle(strOrientationArr[0], CultureInfo.InvariantCulture),Convert.ToSingle(strOrientationArr[1], CultureInfo.InvariantCulture), Convert.ToSingle(strOrientationArr[2], CultureInfo.InvariantCulture) };
                float[] axisY = new float[3] { Convert.ToSingle(strOrientationArr[3], CultureInfo.InvariantCulture), Convert.ToSingle(strOrientationArr[4], CultureInfo.InvariantCulture), Convert.ToSingle(strOrientationArr[5], CultureInfo.InvariantCulture) };
                ZCTAxis = new float[3] { axisX[1] * axisY[2] - axisX[2] * axisY[1],
                                       axisX[2] * axisY[0] - axisX[0] * axisY[2],
                                       axisX[0] * axisY[1] - axisX[1] * axisY[0]};
            }
            if ((null == ZCTAxis) || (ZCTAxis.Length != 3))
            {
                return false;
            }
            // Only CT gets the geometric test; any other modality returns false.
            if (inst.DcmFileObj.fodicomGeneralSeriesModule.GetModality() == "CT")
            {
                // Uses the first and last entries of the parent list as stored, not sorted by
                // InstanceNumber.
                string[] strPosArr = (inst.ParentImageContainer._SubImageContainers[0] as NovelInstance).DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
                string[] strPosArr1 = (inst.ParentImageContainer._SubImageContainers.Last() as NovelInstance).DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
                float tempx = Convert.ToSingle(strPosArr1[0], CultureInfo.InvariantCulture) - Convert.ToSingle(strPosArr[0], CultureInfo.InvariantCulture);
                float tempy = Convert.ToSingle(strPosArr1[1], CultureInfo.InvariantCulture) - Convert.ToSingle(strPosArr[1], CultureInfo.InvariantCulture);
                float tempz = Convert.ToSingle(strPosArr1[2], CultureInfo.InvariantCulture) - Convert.ToSingle(strPosArr[2], CultureInfo.InvariantCulture);
                // If the first and last positions coincide, length is 0, the components become
                // NaN, and the test below is false.
                float length = Convert.ToSingle(Math.Sqrt(Math.Pow(tempx, 2) + Math.Pow(tempy, 2) + Math.Pow(tempz, 2)));
                float[] Zct = new float[3];
                Zct[0] = tempx / length;
                Zct[1] = tempy / length;
                Zct[2] = tempz / length;

                // Compares only z components. Slices running from z 0 to z -300 against normal
                // (0,0,1) give -1 + 1 = 0 and count as inverted, but -0.9 against 1 does not.
                if (Math.Abs(Zct[2] + ZCTAxis[2]) < 1e-6)
                {
                    bIsInvertZCT = true;
                }
            }
            return bIsInvertZCT;
        }

        /// <summary>
        /// Sorts slices by InstanceNumber, descending when stacking is inverted and ascending
        /// otherwise. listLPHData must be non-null but is then pointed at oriListData, so the
        /// caller's original list is sorted in place and both references share the result.
        /// </summary>
        public static bool GetCTDataLPH(NovelInstance inst,List<NovelInstance>oriListData, ref List<NovelInstance> listLPHData)
        {
            if ( inst== null || oriListData.Count == 0)
            {
                return false;
            }
            if (listLPHData == null)
            {
                return false;
            }
            bool bIsInvertZCT = IsInvertZCT(inst);
            //*设置为LPH方向定义坐标系
            listLPHData = oriListData;
            if (bIsInvertZCT)
            {
                // Bubble sort with strict comparisons, so instances with equal numbers keep their
                // relative order.
                for (Int32 i = 0; i < listLPHData.Count - 1; i++)
                {                
                    for (Int32 j = 0; j < listLPHData.Count - 1-i; j++ )
                    {
                        if (listLPHData[j].InstanceNumber < listLPHData[j + 1].InstanceNumber)
                        {
                            NovelInstance temp = listLPHData[j];
                            listLPHData[j] = listLPHData[j + 1];
                            listLPHData[j + 1] = temp;
                        }
                    }
                }
            }
            else
            {
                for (Int32 i = 0; i < listLPHData.Count - 1; i++)
                {
                    for (Int32 j = 0; j < listLPHData.Count - 1 - i; j++)
                    {
                        if (listLPHData[j].InstanceNumber > listLPHData[j + 1].InstanceNumber)
                        {
                            NovelInstance temp = listLPHData[j];
                            listLPHData[j] = listLPHData[j + 1];
                            listLPHData[j + 1] = temp;
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Fills a caller-supplied or newly allocated 16-entry row-major matrix. A non-null array
        /// of another length returns false, and a null instance returns false only after that
        /// allocation.
        /// </summary>
        public static bool GetRegistMatrix(ref float[] fRegistMatrix, NovelInstance inst)
        {
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (fRegistMatrix.Length != 16)
            {
                return false;
            }
            bool bResult = false;
            if ( inst == null)
            {
                return false;
            }
            //1. 从dcm文件中获得
            bResult = GetRegistMatrixFromDCM(ref fRegistMatrix, inst);
            return bResult;
        }

        private static bool GetRegistMatrixFromDCM(ref float[] fRegistMatrix, NovelInstance inst)
        {
            bool bResult = false;
            // Prefers the matrix stored in the NM acquisition header. Null-conditional access
            // sends a non-NM file or a missing field on to the calibration lookup.
            string[] strParamArr = (inst.DcmFileObj as IDicomFileNMBase)?.fodicomNMNovelAcqModel?.GetRegistrationMatrix();
            // Accepts exactly 16 values and parses them in order with invariant culture, filling
            // the array row by row.
            if ( 16 == strParamArr?.Length)
            {
                bResult = true;
                for (int i = 0; i < 16; i++ )
                {
                    fRegistMatrix[i] = Convert.ToSingle(strParamArr[i], CultureInfo.InvariantCulture);
                }
                return bResult;
            }
            bResult = GetRegistMatrixFromFile(ref fRegistMatrix, inst);
            return bResult;
        }

        private static bool GetRegistMatrixFromFile(ref float[] fRegistMatrix, NovelInstance inst)
        {
            // At least one detector entry is required. The collimator name itself is read from the
            // DICOM object's detector sequence.
            if (null == inst || null == inst.nMDetectorModule.listDetectorInfoSQ || inst.nMDetectorModule.listDetectorInfoSQ.Count < 1)
            {
                return false;
            }

            if (null == fRegistMatrix)
            {
                fRegistMatrix = new float[16];
            }
            else if (fRegistMatrix.Length != 16)
            {
                return false;
            }

            int flag = 0; 
            string collName = "H";

            string dectInfo = "LEHR"; 
            // 如果传入图像探头类型为LEHR,LEGP,HEGP。则config取对应匹配探头数据。
            // 否则使用LEHR配准数据

            collName = getAcqMode(inst);
            if (collName ==string.Empty)
            {
                collName = "H";
            }
            List<DicomFileAPI.NMDetectorItem> detectorInfoItemArr = (inst.DcmFileObj as DicomFileAPI.NM.IDicomFileNMBase).fodicomNMDetectorModule.GetDetectorInfoSQ();
            if (detectorInfoItemArr.Count == 0)
            {
                return false;
            }
            DicomFileAPI.NMDetectorItem tempItem = detectorInfoItemArr[0];
            dectInfo = tempItem.CollimatorGridName;
            // Any collimator name other than LEHR, LEGP, HEGP or MPH falls back to LEHR
            // calibration data.
            if (string.Compare(dectInfo, "LEHR") != 0
                && string.Compare(dectInfo, "LEGP") != 0
                && string.Compare(dectInfo, "HEGP") != 0
                && string.Compare(dectInfo, "MPH") != 0
                )
            {
                dectInfo ="LEHR";
            }

            // Of the accepted names, only HEGP starts with H, so it alone selects flag 2; every
            // other name keeps 0.
            if (dectInfo.StartsWith("H"))
            {
                flag = 2;
            }            
            var configMgr = new Novel_REG_CalibrationHelper();


            var param = configMgr.Get_REGMatrixParam(flag, collName, dectInfo);
            if (null == param)
            {
                return false;
            }
            // The X, Y and Z values fill columns 0, 1 and 2, the translation fills column 3, and
            // the four defaults form the bottom row.
            fRegistMatrix[0] = param.X1;
            fRegistMatrix[4] = param.X2;
            fRegistMatrix[8] = param.X3;

            fRegistMatrix[1] = param.Y1;
            fRegistMatrix[5] = param.Y2;
            fRegistMatrix[9] = param.Y3;

            fRegistMatrix[2] = param.Z1;
            fRegistMatrix[6] = param.Z2;
            fRegistMatrix[10] = param.Z3;
            fRegistMatrix[3] = param.TX;
            fRegistMatrix[7] = param.TY;
            fRegistMatrix[11] = param.TZ;
            fRegistMatrix[12] = param.Default1;
            fRegistMatrix[13] = param.Default2;
            fRegistMatrix[14] = param.Default3;
            fRegistMatrix[15] = param.Default4;
            return true;
        }

        /// <summary>
        /// The arc tolerance is 1e-6, so 180.0 gives L while 179.5 or 360 give H.
        /// </summary>
        public static string getAcqMode(NovelInstance inst)
        {
            if (MPHDicomDefine.IsMPH(inst))
            {
                return "V";
            }
            else
            {
                DetectorInfo info = utils.getDetectorInfo(inst);
                if (Math.Abs(info.TotalScanArc - 180) < 1e-6)
                {
                    return "L";
                }
                else if (Math.Abs(info.TotalScanArc - 360) < 1e-6)
                {
                    return "H";
                }
                else
                {
                    return "H";
                }
            }
        }

        /// <summary>
        /// Reads a text matrix, skipping lines that start with '#'. Each line with exactly four
        /// comma-separated numbers fills the next row, so '1, 0, 0, 12.5' becomes a row with
        /// translation 12.5. Values past the sixteenth are ignored.
        /// </summary>
        private static bool GetRegistMatrixFromFile(ref float[] fRegistMatrix, string strFilePath)
        {
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (fRegistMatrix.Length != 16)
            {
                return false;
            }
            // A missing file is reported through a message box and returns false.
            if (!File.Exists(strFilePath))
            {
                MessageBox.Show("配准矩阵参数文件不存在");
                return false;
            }
            try
            {
                using (StreamReader sr = new StreamReader(strFilePath, Encoding.GetEncoding("UTF-8")))
                {
                    string line = "";
                    Int32 offset = 0;
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        string tempS = line.Trim(' ');
                        if (tempS.Contains("#") && tempS.StartsWith("#"))
                        {
                            continue;
                        }

                        string[] strVec = tempS.Split(',');
                        if (strVec.Count() != 4)
                        {
                            continue;
                        }
                        for (int i = 0; i < strVec.Count() && offset < 16; i++)
                        {
                            fRegistMatrix[offset++] = Convert.ToSingle(strVec[i].Trim(' '), CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("配准矩阵参数文件读取异常，{0:S}", exc.Message));
                return false;
            }
            // Returns true even if fewer than four rows were found, leaving the unread entries as
            // they were. A parse error returns false with earlier rows already written.
            return true;
        }
    }
}
