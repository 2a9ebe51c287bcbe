/*
 * Holds the largest per-axis difference, starting at 0, with each axis threshold defaulting to
 * 2.2.
 */
namespace TalneVia
{
    public class RegistrationAccuracyResultsParam
    {
        public float fXMaxDiff = 0;
        public float fYMaxDiff = 0;
        public float fZMaxDiff = 0;
        public float fXThre = 2.2f;
        public float fYThre = 2.2f;
        public float fZThre = 2.2f;
    }
}
