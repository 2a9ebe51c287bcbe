/*
 * Code-behind for a WPF panel whose XAML binds to one ResultsBindingData object, set as
 * DataContext at construction; callers refresh the display by passing a results holder to
 * UpdateBindingData.
 */
using NovelProtocolInterface;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using NovelImageObjectNS;

namespace TalneVia
{
    /// <summary>
    /// Interaction logic for RegistrationAccuracyPanel.xaml
    /// </summary>
    public partial class RegistrationAccuracyPanel : System.Windows.Controls.UserControl
    {
        private ResultsBindingData m_resultBindingData = new ResultsBindingData();
        public RegistrationAccuracyPanel()
        {
            InitializeComponent();
            DataContext = m_resultBindingData;
        }

        /// <summary>
        /// Copies the three per-axis maximum differences and the three thresholds into the existing
        /// object, so the DataContext stays the same.
        /// </summary>
        public void UpdateBindingData(ResultsWidgetBindingData resultBindingData)
        {
            m_resultBindingData.XDiff = resultBindingData.resultsParam.fXMaxDiff;
            m_resultBindingData.YDiff = resultBindingData.resultsParam.fYMaxDiff;
            m_resultBindingData.ZDiff = resultBindingData.resultsParam.fZMaxDiff;
            m_resultBindingData.XThre = resultBindingData.resultsParam.fXThre;
            m_resultBindingData.YThre = resultBindingData.resultsParam.fYThre;
            m_resultBindingData.ZThre = resultBindingData.resultsParam.fZThre;
        }
    }
}
