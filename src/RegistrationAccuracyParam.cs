/*
 * Plain holder for the SPECT and CT volume settings and registration matrix name that
 * SaveRstAccuracy_InputFile writes, one field per template key. Strings start empty and numbers at
 * zero, so unset fields are written as empty text, 0, or 0.000000000 for floats.
 */
using NovelPathHelper;
using Algorithms_NEMA;
using System.Windows;

namespace TalneVia
{
    public class RegistrationAccuracyParam
    {
        public string strRawSPECTDataPath = "";
        public int nRawFrameDataOffset = 0;
        public int nSpectZSize = 0;
        public int nSpectXSize = 0;
        public int nSpectYSize = 0;
        public float fSpectPixelSizeX = 0;
        public float fSpectPixelSizeY = 0;
        public float fSpectPixelSizeZ = 0;
        public float fSpectCenterX = 0;
        public float fSpectCenterY = 0;
        public float fSpectCenterZ = 0;
        public string strRawCTDataPath = "";
        public int nRawFrameDataOffsetCT = 0;
        public int nCTFrames = 0;
        public int nCTXSize = 0;
        public int nCTYSize = 0;
        public float fCTPixelSizeX = 0;
        public float fCTPixelSizeY = 0;
        public float fCTPixelSizeZ = 0;
        public float fCTCenterX = 0;
        public float fCTCenterY = 0;
        public float fCTCenterZ = 0;
        public string strRegistMatrixName = "";
    }
}
