/*
 * Builds the registration accuracy parameter file by copying a template from
 * AlgorithmHelper.AlgorithmNEMA_TemplatesPath line by line. A line whose space-trimmed text begins
 * with a known key is replaced by that key, the matching RegistrationAccuracyParam value and a
 * semicolon; every other line is copied unchanged. GetReconType reads the same template for the
 * integer after ReconMehod:= and returns it as an NMTomoReconType. Both report a missing template
 * or an exception in a message box and return false or the enum default instead of throwing.
 */
using System;
using System.IO;
using NovelPathHelper;
using Algorithms_NEMA;
using System.Windows;
using TomoRecon;
using System.Text;
using System.Globalization;

namespace TalneVia
{
    public class RegistrationAccuracyParam_InputFile
    {
        /// <summary>
        /// Must stay in the same order as RstAccuracy_Setting_String, because the index found in
        /// that array is cast straight to this enum. RstAccuracy_Total_Number equals 23, the key
        /// count, and has no string.
        /// </summary>
        private enum RstAccuracy_Setting : int
        {
            RstAccuracy_RawSPECTDataPath,
            RstAccuracy_RawFrameDataOffset,
            RstAccuracy_SpectZSize,
            RstAccuracy_SpectXSize,
            RstAccuracy_SpectYSize,
            RstAccuracy_SpectPixelSizeX,
            RstAccuracy_SpectPixelSizeY,
            RstAccuracy_SpectPixelSizeZ,
            RstAccuracy_SpectCenterX,
            RstAccuracy_SpectCenterY,
            RstAccuracy_SpectCenterZ,
            RstAccuracy_RawCTDataPath,
            RstAccuracy_RawFrameDataOffsetCT,
            RstAccuracy_CTFrames,
            RstAccuracy_CTXSize,
            RstAccuracy_CTYSize,
            RstAccuracy_CTPixelSizeX,
            RstAccuracy_CTPixelSizeY,
            RstAccuracy_CTPixelSizeZ,
            RstAccuracy_CTCenterX,
            RstAccuracy_CTCenterY,
            RstAccuracy_CTCenterZ,
            RstAccuracy_RegistMatrixName,
            RstAccuracy_Total_Number
        };
        /// <summary>
        /// Each key ends with ":= ", so prefix matching cannot confuse RawFrameDataOffset with
        /// RawFrameDataOffsetCT, but a template line must keep the space after := to match:
        /// "SpectXSize:= 64;" matches, while "SpectXSize:=64;" is copied unchanged.
        /// </summary>
        public static readonly string[] RstAccuracy_Setting_String = new string[]
        {
            "RawSPECTDataPath:= ",
            "RawFrameDataOffset:= ",
            "SpectZSize:= ",
            "SpectXSize:= ",
            "SpectYSize:= ",
            "SpectPixelSizeX:= ",
            "SpectPixelSizeY:= ",
            "SpectPixelSizeZ:= ",
            "SpectCenterX:= ",
            "SpectCenterY:= ",
            "SpectCenterZ:= ",
            "RawCTDataPath:= ",
            "RawFrameDataOffsetCT:= ",
            "CTFrames:= ",
            "CTXSize:= ",
            "CTYSize:= ",
            "CTPixelSizeX:= ",
            "CTPixelSizeY:= ",
            "CTPixelSizeZ:= ",
            "CTCenterX:= ",
            "CTCenterY:= ",
            "CTCenterZ:= ",
            "RegistMatrixName:= "
        };

        /// <summary>
        /// Overwrites strFilePath with the filled template and returns true. Returns false without
        /// touching the file when the template is missing, and false after an exception, which may
        /// leave a partly written file.
        /// </summary>
        public static bool SaveRstAccuracy_InputFile(string strFilePath, RegistrationAccuracyParam param)
        {
            var registrationAccuracyParam_TmplFile = AlgorithmHelper.AlgorithmNEMA_TemplatesPath + "\\SPECT_CT_RegistrationAccuracy_Template.par";
            if (!File.Exists(registrationAccuracyParam_TmplFile))
            {
                System.Windows.MessageBox.Show("SPECT-CT配准精度算法模板参数文件不存在");
                return false;
            }
            try
            {
                // 打开模板文件
                using (StreamReader sr = new StreamReader(registrationAccuracyParam_TmplFile, Encoding.GetEncoding("UTF-8")))
                {
                    using (StreamWriter sw = new StreamWriter(strFilePath))
                    {
                        string line = "";
                        while (!sr.EndOfStream)
                        {
                            bool bFoundReadLineInEnumArr = false;
                            
                            line = sr.ReadLine();
                            // Only spaces are trimmed, so a key preceded by a tab is not
                            // recognised and its line is copied unchanged.
                            string strReadyCompareLine = line.Trim(new char[] { ' ' });
                            // Gives the index of the first key the trimmed line starts with, or
                            // -1.
                            int nFoundIndex = Array.FindIndex(RstAccuracy_Setting_String, 0,
                                                                    str => strReadyCompareLine.Contains(str) && strReadyCompareLine.StartsWith(str));
                            if (nFoundIndex != -1)
                            {
                                bFoundReadLineInEnumArr = true;

                                //先写ENUM中包含的文本部分
                                sw.Write(RstAccuracy_Setting_String[nFoundIndex]);

                                //再写对应的数值
                                switch ((RstAccuracy_Setting)nFoundIndex)
                                {
                                    case RstAccuracy_Setting.RstAccuracy_RawSPECTDataPath:
                                        sw.Write(param.strRawSPECTDataPath);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_RawFrameDataOffset:
                                        sw.Write(param.nRawFrameDataOffset);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectZSize:
                                        sw.Write(param.nSpectZSize);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectXSize:
                                        sw.Write(param.nSpectXSize);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectYSize:
                                        sw.Write(param.nSpectYSize);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectPixelSizeX:
                                        // Formatting uses the invariant culture, so 2.5 is
                                        // written as "2.500000000" whatever the machine settings.
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSpectPixelSizeX));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectPixelSizeY:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSpectPixelSizeY));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectPixelSizeZ:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSpectPixelSizeZ));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectCenterX:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSpectCenterX));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectCenterY:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSpectCenterY));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_SpectCenterZ:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSpectCenterZ));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_RawCTDataPath:
                                        sw.Write(param.strRawCTDataPath);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_RawFrameDataOffsetCT:
                                        sw.Write(param.nRawFrameDataOffsetCT);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTFrames:
                                        sw.Write(param.nCTFrames);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTXSize:
                                        sw.Write(param.nCTXSize);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTYSize:
                                        sw.Write(param.nCTYSize);
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTPixelSizeX:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPixelSizeX));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTPixelSizeY:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPixelSizeY));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTPixelSizeZ:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPixelSizeZ));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTCenterX:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTCenterX));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTCenterY:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTCenterY));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_CTCenterZ:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTCenterZ));
                                        break;
                                    case RstAccuracy_Setting.RstAccuracy_RegistMatrixName:
                                        sw.Write(param.strRegistMatrixName);
                                        break;
                                    // Not reached for the 23 keys; if the enum and array fell out
                                    // of step, the key would be written with an empty value, as in
                                    // "Key:= ;".
                                    default:
                                        break;
                                }
                                // Replaced lines end with a bare \n, while copied lines use
                                // WriteLine and so Environment.NewLine.
                                sw.Write(";\n");
                            }

                            //没找到，则将模板原样复制
                            if (!bFoundReadLineInEnumArr)
                            {
                                sw.WriteLine(line);
                            }
                        }
                        sw.Flush();
                        sw.Close();
                        sr.Close();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any read, write or format error ends here; the output may already hold the lines
                // written before it.
                System.Windows.MessageBox.Show(string.Format("SPECT-CT配准精度算法参数文件读写异常，{0:S}", ex.Message));
                return false;
            }

        }

        /// <summary>
        /// Returns default(NMTomoReconType) when the template is missing, no line starts with
        /// ReconMehod:=, or reading or conversion fails. An integer with no named member is still
        /// cast without error.
        /// </summary>
        public static NMTomoReconType GetReconType()
        {
            NMTomoReconType reconType = default(NMTomoReconType);
            var registrationAccuracyParam_TmplFile = AlgorithmHelper.AlgorithmNEMA_TemplatesPath + "\\SPECT_CT_RegistrationAccuracy_Template.par";
            if (!File.Exists(registrationAccuracyParam_TmplFile))
            {
                System.Windows.MessageBox.Show("SPECT-CT配准精度算法模板参数文件不存在");
                return reconType;
            }
            try
            {
                using (var txtFile = new StreamReader(registrationAccuracyParam_TmplFile, Encoding.GetEncoding("UTF-8")))
                {
                    string txtLine = "";
                    while (!txtFile.EndOfStream)
                    {

                        txtLine = txtFile.ReadLine();
                        string strReadyCompareLine = txtLine.Trim(new char[] { ' ' });
                        // The key is spelled ReconMehod as in the template and has no trailing
                        // space, so unlike the save keys it also matches "ReconMehod:=2;". Only
                        // the first such line is used.
                        if (strReadyCompareLine.Contains("ReconMehod:=") && strReadyCompareLine.StartsWith("ReconMehod:="))
                        {
                            // The value is taken from the untrimmed line by MidStrEx with ":=" and
                            // ";", trimmed of spaces, then converted; non-numeric text makes
                            // Convert.ToInt32 throw, which the catch reports before returning the
                            // default.
                            int value = Convert.ToInt32(TomoReconParam2Proto.MidStrEx(txtLine, ":=", ";").Trim(new char[] { ' ' }));
                            reconType = (NMTomoReconType)value;
                            break;
                        }
                    }
                    txtFile.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format("SPECT-CT配准精度算法参数文件读取异常，{0:S}", ex.Message));
                return reconType;
            }

            return reconType;
        }
    }
}
