/*
 * Hosts the fusion display and feeds it a CT volume, a reconstructed SPECT volume and the
 * SPECT-to-CT registration matrix. setDataSrc builds both volumes and passes them to fusionView in
 * a single step.
 */
using FusionRegister4AC;
using NovelImageObjectNS;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Utils2020;


namespace TalneVia
{
    /// <summary>
    /// FusionView.xaml 的交互逻辑
    /// </summary>
    public partial class FusionView : UserControl
    {
        private Novel3DModel.Novel3DVolumeModel m_volSPECT = null;
        private Novel3DModel.Novel3DVolumeModel m_volCT = null;

        Novel3DModel.Novel3DVolumeModel VolumeSPECT { get { return m_volSPECT; } }
        Novel3DModel.Novel3DVolumeModel VolumeCT { get { return m_volCT; } }

        public FusionView()
        {
            InitializeComponent();
            // Setting DataContext to the control makes its own properties the source for bindings
            // in the XAML.
            this.DataContext = this;
            this.MinWidth = 512;
            this.MinHeight = 768;  //保证工作站端可以正常显示。
        }

        public void setDataSrc(NovelInstance reconedSpect, NovelSeries seriesCT, double[] nm2CTRegistMatrix, Boolean bIsMPH = false)
        {
            try
            {
                //1. 保证SPECT的Origin为其实际物理重建图像的center
                
                         Novel3DModel.Novel3DVolumeModel volCT = FusionRegister4AC.VolumeCreator.createCTVolume(seriesCT,bIsMPH);
                        //2. 设置SPECT,CT数据文件，配准矩阵给FusionBasic
                        //FusionBasic由3DModel创建体数据
                        //根据配准矩阵计算SPECT图变化
                        string[] sSpectOrigin = reconedSpect.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
                        // ImagePositionPatient arrives as strings. Parsing with invariant culture
                        // makes '.' the decimal separator whatever the machine locale is.
                        double[] reconSPECTOrigin = new double[] { Convert.ToDouble(sSpectOrigin[0], CultureInfo.InvariantCulture), Convert.ToDouble(sSpectOrigin[1], CultureInfo.InvariantCulture), Convert.ToDouble(sSpectOrigin[2], CultureInfo.InvariantCulture) };
                        // DICOM PixelSpacing lists row spacing first, so element 1 (column
                        // spacing) becomes x and element 0 becomes y. z comes from the slice
                        // thickness.
                        double[] reconSPECTSpacing = new double[] { reconedSpect.PixelSpacing[1], //注:需要对换，内部使用
                                              reconedSpect.PixelSpacing[0], 
                                              utils.getSliceThickness(reconedSpect) };
                        Novel3DModel.Novel3DVolumeModel volSPECT = FusionRegister4AC.VolumeCreator.createSpectVolume(reconedSpect, reconSPECTOrigin, reconSPECTSpacing);
                        fusionView.updateFusionData(volCT, volSPECT, null, null, nm2CTRegistMatrix);
                    
            }
            catch (Exception ex)
            {
                // Any failure, such as an unparsable position string, is only written to the
                // console, and the caller gets no indication.
                System.Console.WriteLine(ex.Message);
            }
        }
    }
}
