/*
 * Wraps one results object, created with its default thresholds.
 */
namespace TalneVia
{
    //绑定数据
    public class ResultsWidgetBindingData
    {
        public RegistrationAccuracyResultsParam resultsParam = new RegistrationAccuracyResultsParam();
    }
}
