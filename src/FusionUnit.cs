/*
 * Resamples a 3D intensity volume through a 4x4 registration matrix by inverse mapping. Each
 * output voxel's physical position, taken relative to a shared centre, is multiplied by the
 * inverted matrix, and the nearest source voxel is copied into place. Input and output use the
 * same dimensions, spacing and centre, so an identity matrix reproduces the input. Voxels whose
 * source falls outside the volume are written as zero.
 */
using Novel3DModel;
using NovelImageObjectNS;
using OpenCvSharp;
using System;
using Utils2020;

namespace TalneVia
{
    public class FusionUnit
    {
        /// <summary>
        /// Returns false without touching the output if any argument is null, the matrix does not
        /// have 16 entries, or the two arrays differ in length. Both arrays are indexed x fastest,
        /// then y, then z, using the imgDim sizes.
        /// </summary>
        public static bool FusionRegist(ref float[] fRegistSpectData, float[] fOrigSpectData, float[] fRegistMatrix, ImagePosition center, ImageDim imgDim, ImageVoxelSize imgVoxSize, Boolean IsMPHIn = false)
        {
            if ((null == fRegistSpectData) || (null == fOrigSpectData) || (null == fRegistMatrix) || (null == center) || (null == imgDim) || (null == imgVoxSize))
            {
                return false;
            }
            else if (fRegistMatrix.Length !=16)
            {
                return false;
            }
            else if (fRegistSpectData.Length != fOrigSpectData.Length)
            {
                return false;
            }
            //IsMPH为真。需要平移矩阵行列式为0
            if (IsMPHIn)
            {
                // Zeroes entries 3, 7 and 11, the translation column of the row-major matrix. This
                // writes into the caller's own array, so the change is still there after the call
                // and only the rotation/scale part remains.
                for (int i = 0; i < 3; i++)
                {
                    fRegistMatrix[4 * i + 3] = 0;
                }
            }

            Mat left_points = new Mat(4, 1, MatType.CV_32FC1);
            Mat invertMatrix = new Mat(4, 4, MatType.CV_32FC1);
            Mat right_point = new Mat(4, 1, MatType.CV_32FC1);
            int nwidth = imgDim.x, nheight = imgDim.y, nframes = imgDim.z;
            float spacingx = imgVoxSize.x, spacingy = imgVoxSize.y, spacingz = imgVoxSize.z;
            float[] right_point_arr = new float[4] { center.x, center.y, center.z, 1.0f };  //PET图的物理中心坐标
            float[] left_point_arr = new float[4];
            float[] regist_point_arr = new float[4];
            // SetArray fills the 4x4 Mat row by row, so entry 4*r+c is row r, column c. The
            // product below treats points as column vectors.
            invertMatrix.SetArray(fRegistMatrix);//直接求逆矩阵，注意注册矩阵为代码中矩阵转置后的结果
            right_point.SetArray(right_point_arr);

            //计算配准矩阵的逆矩阵
            Cv2.Invert(invertMatrix, invertMatrix, DecompTypes.LU);
            right_point.GetArray(out right_point_arr);
            for (int frame = 1; frame <= nframes; frame++)
            {
                for (int row = 1; row <= nheight; row++)
                {
                    for (int column = 1; column <= nwidth; column++)
                    {
                        // Loop counters are 1-based, so column c maps to physical x = centre.x +
                        // (c - nwidth/2)*spacingx. For nwidth 128 and spacing 4, column 1 lies 252
                        // below centre.x.
                        left_point_arr[0] = (column - nwidth / 2f) * spacingx + right_point_arr[0];
                        left_point_arr[1] = (row - nheight / 2f) * spacingy + right_point_arr[1];
                        left_point_arr[2] = (frame - nframes / 2f) * spacingz + right_point_arr[2];
                        left_point_arr[3] = 1;
                        //得到CT图片的左乘点
                        left_points.SetArray(left_point_arr);
                        using (MatExpr product = invertMatrix * left_points)
                        using (Mat productMat = product.ToMat())
                        {
                            productMat.GetArray(out left_point_arr);
                        }
                        //计算regist_point 的对应数据矩阵坐标
                        regist_point_arr[0] = (left_point_arr[0] - center.x) / spacingx + nwidth / 2f;
                        regist_point_arr[1] = (left_point_arr[1] - center.y) / spacingy + nheight / 2f;
                        regist_point_arr[2] = (left_point_arr[2] - center.z) / spacingz + nframes / 2f;
                        int tempN1 = Convert.ToInt32(Math.Floor(regist_point_arr[0]));
                        int tempN2 = Convert.ToInt32(Math.Floor(regist_point_arr[1]));
                        int tempN3 = Convert.ToInt32(Math.Floor(regist_point_arr[2]));
                        // Flat output index built from the 1-based loop counters, with x varying
                        // fastest, then rows, then frames.
                        int index = (frame - 1) * nheight * nwidth + (row - 1) * nwidth + (column - 1);
                        // Nearest-neighbour lookup that samples only floored coordinates in 1..n
                        // on every axis. Anything else, including a value that floors to 0, writes
                        // 0.
                        if (0 < tempN1 && tempN1 <= nwidth && 0 < tempN2 && tempN2 <= nheight &&  0 < tempN3 && tempN3 <= nframes)
                        {
                            fRegistSpectData[index] = fOrigSpectData[(tempN3 - 1) * nheight * nwidth + (tempN2 - 1) * nwidth + (tempN1 - 1)];
                        }
                        else
                        {
                            fRegistSpectData[index] = 0;
                        }
                    }
                }
            }
            left_points.Dispose();
            invertMatrix.Dispose();
            right_point.Dispose();
            return true;
        }
    }
}
