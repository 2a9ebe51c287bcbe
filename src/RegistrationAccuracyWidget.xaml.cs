/*
 * A WPF user control that shows registration-accuracy output for whichever activity is bound to
 * it. Button clicks forward commands to that activity, and only when it is a MelroVo. UpdatePanel
 * takes a string and either rebuilds a fusion view from the activity's process unit or pushes QC
 * results into FusionPanel. The fusion rebuild keeps the upper-left 3x3 of a 16-element
 * registration matrix and moves the UI change onto the dispatcher thread when called from another
 * thread. ResultsBindingData exposes six per-axis difference and threshold values with change
 * notification.
 */
using NovelGeneralCreatorNS;
using NovelImageObjectNS;
using NovelProtocolInterface;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace TalneVia
{
    public partial class RegistrationAccuracyWidget : UserControl, INovelActivityDisplayWidget
    {
        /// <summary>
        /// Stays null until Activity is set. Every handler tests the activity's type before acting,
        /// so a null or non-MelroVo activity makes each one return early.
        /// </summary>
        private INovelActivity _activity = null;
        public RegistrationAccuracyWidget()
        {
            InitializeComponent();
        }

        public INovelActivity Activity
        {
            set
            {
                _activity = value;
            }
            get { return _activity; }
        }

        public string Title { get; set; }

        /// <summary>
        /// Off the UI thread, BeginInvoke queues the visibility change and returns before it is
        /// applied. On the UI thread the change applies at once. Hidden keeps the control's layout
        /// space, unlike Collapsed.
        /// </summary>
        public void Show(bool bShow)
        {
            // if calling not from the dispatcher thread
            if (System.Threading.Thread.CurrentThread != Dispatcher.Thread)
            {
                if (bShow)  //display widget
                {
                    Dispatcher.BeginInvoke((Action)(() => { this.Visibility = Visibility.Visible; }));
                }
                else  //hide widget
                {
                    Dispatcher.BeginInvoke((Action)(() => { this.Visibility = Visibility.Hidden; }));
                }
            }
            else //calling from the dispatcher thread, we only need to modify the visibility
            {
                if (bShow)  //display widget
                {
                    Visibility = Visibility.Visible;
                }
                else  //hide widget
                {
                    Visibility = Visibility.Hidden;
                }
            }

        }

        /// <summary>
        /// Only these two exact, case-sensitive strings trigger work. The default empty string, or
        /// any other value, leaves the panel untouched.
        /// </summary>
        public void UpdatePanel(string updateContent = "")
        {
            switch (updateContent)
            {
                case "Update_Image":
                    UpdateFusionData();
                    break;
                case "Update_QCResult":
                    UpdateQCResult();
                    break;
                default:
                    break;
            }
        }

        private void onClickCTImgBtn(object sender, RoutedEventArgs e)
        {
            // Commands are sent only when the bound activity is a MelroVo; otherwise the click is
            // ignored.
            if (!(Activity is MelroVo novelActivity))
            {
                return;
            }

            novelActivity.OnCustomPanelCommand("AppendCTImg", null);
        }

        private void onClickSpectImgBtn(object sender, RoutedEventArgs e)
        {
            if (!(Activity is MelroVo novelActivity))
            {
                return;
            }

            novelActivity.OnCustomPanelCommand("AppendSpectImg", null);

        }

        private void onClickCalImgBtn(object sender, RoutedEventArgs e)
        {
            // A null activity would also fail the type test below, so both checks end in the same
            // early return.
            if (_activity == null)
            {
                return;
            }

            if (!(_activity is MelroVo novelActivity))
            {
                return;
            }

            // Starts the activity's own processing. The panel changes only when a later
            // UpdatePanel call arrives.
            novelActivity.Start();                   
        }

        private void onClickAcceptBtn(object sender, RoutedEventArgs e)
        {
            if (_activity == null)
            {
                return;
            }

            if (!(_activity is MelroVo novelActivity))
            {
                return;
            }

            RegistrationAccuracyProcessUnit cmdUnit = novelActivity.RstAccuracyUnit;
            if(cmdUnit is null)
            {
                return;
            }
        }

        /// <summary>
        /// Returns without touching the panel when there is no MelroVo activity or no process
        /// unit, so the last shown results stay on screen.
        /// </summary>
        private void UpdateQCResult()
        {
            if (_activity == null)
            {
                return;
            }

            if (!(_activity is MelroVo novelActivity))
            {
                return;
            }

            RegistrationAccuracyProcessUnit cmdUnit = novelActivity.RstAccuracyUnit;
            if (cmdUnit is null)
            {
                return ;
            }

            RegistrationAccuracyResultsParam rstAccuracyParam = cmdUnit.RstAccuracyResults;

            // A fresh wrapper is built on every call, and the unit's current result parameters are
            // handed to FusionPanel.
            ResultsWidgetBindingData rstBindingData = new ResultsWidgetBindingData();
            rstBindingData.resultsParam = rstAccuracyParam;
            FusionPanel.UpdateBindingData(rstBindingData);
        }

        private void UpdateFusionData()
        {
            if (!(Activity is MelroVo novelActivity))
            {
                return;
            }
            RegistrationAccuracyProcessUnit cmdUnit = novelActivity.RstAccuracyUnit;
            if (cmdUnit is null)
            {
                return;
            }
            // The cast to NovelImageContainer is a hard cast, so a CTInst of another type throws.
            // The parent lookup uses as, which gives null when the parent is not a NovelSeries.
            NovelSeries ctSeries = ((NovelImageContainer)cmdUnit.CTInst).ParentImageContainer as NovelSeries;
            NovelInstance reconedInst = cmdUnit.ReconedInst;
            var projInst = cmdUnit.ProjInst;
            // All three inputs are required. If any is missing, the method returns and the
            // previously shown fusion view stays.
            if (!(ctSeries != null && reconedInst != null && projInst != null))
                return;

            float[] registMatrix = new float[16];
            // If no matrix can be produced, the method returns and the grid is left unchanged.
            if (false == ImageCenerPos.GetRegistMatrix(ref registMatrix, projInst))
            {
                return;
            }
            double[] dRegistMatrix = new double[9];
            // The source is read with a row stride of 4, so the loop keeps the upper-left 3x3. For
            // example, y=1, x=2 copies source index 6 into target index 5. Source indices 3, 7, 11
            // and 12 to 15 are dropped.
            for (int y = 0; y < 3; ++y)
            {
                for (int x = 0; x < 3; ++x)
                {
                    dRegistMatrix[y * 3 + x] = registMatrix[y * 4 + x];
                }
            }
            // Evaluated on the calling thread before dispatch, so the queued lambda captures a
            // fixed value.
            var isMPH = cmdUnit.IsMPHIn();
            if (System.Threading.Thread.CurrentThread != Dispatcher.Thread)
            {
                Dispatcher.BeginInvoke((ShowDelegate)(() =>
                {
                    // Clearing first keeps exactly one FusionView in the grid after each rebuild.
                    grid4FusionView.Children.Clear();
                    var fusionView = new FusionView();
                    fusionView.setDataSrc(reconedInst, ctSeries, dRegistMatrix, isMPH);
                    grid4FusionView.Children.Add(fusionView);
                }));
            }
            else
            {
                grid4FusionView.Children.Clear();
                var fusionView = new FusionView();
                fusionView.setDataSrc(reconedInst, ctSeries, dRegistMatrix, isMPH);
                grid4FusionView.Children.Add(fusionView);
            }
        }

        /// <summary>
        /// Parameterless delegate used only to give the lambda a concrete type for BeginInvoke.
        /// </summary>
        delegate void ShowDelegate();
    }

    /// <summary>
    /// Each of the six properties reads and writes straight through to a field of the held
    /// resultsParam. Each setter then raises PropertyChanged with the property's own name, so bound
    /// controls refresh.
    /// </summary>
    public class ResultsBindingData : INotifyPropertyChanged
    {
        ResultsWidgetBindingData m_rstWdgBindingData = new ResultsWidgetBindingData();
        public float XDiff
        {
            get
            {
                return m_rstWdgBindingData.resultsParam.fXMaxDiff;
            }
            set
            {
                // Notification is raised even when the new value equals the old one.
                m_rstWdgBindingData.resultsParam.fXMaxDiff = value;
                OnPropertyChanged("XDiff");
            }
        }

        public float YDiff
        {
            get
            {
                return m_rstWdgBindingData.resultsParam.fYMaxDiff;
            }
            set
            {
                m_rstWdgBindingData.resultsParam.fYMaxDiff = value;
                OnPropertyChanged("YDiff");
            }
        }

        public float ZDiff
        {
            get
            {
                return m_rstWdgBindingData.resultsParam.fZMaxDiff;
            }
            set
            {
                m_rstWdgBindingData.resultsParam.fZMaxDiff = value;
                OnPropertyChanged("ZDiff");
            }
        }

        public float XThre
        {
            get
            {
                return m_rstWdgBindingData.resultsParam.fXThre;
            }
            set
            {
                m_rstWdgBindingData.resultsParam.fXThre = value;
                OnPropertyChanged("XThre");
            }
        }

        public float YThre
        {
            get
            {
                return m_rstWdgBindingData.resultsParam.fYThre;
            }
            set
            {
                m_rstWdgBindingData.resultsParam.fYThre = value;
                OnPropertyChanged("YThre");
            }
        }

        public float ZThre
        {
            get
            {
                return m_rstWdgBindingData.resultsParam.fZThre;
            }
            set
            {
                m_rstWdgBindingData.resultsParam.fZThre = value;
                OnPropertyChanged("ZThre");
            }
        }

        /// <summary>
        /// CallerMemberName would supply the caller's name, but every setter passes its name
        /// explicitly. The null-conditional call skips raising the event when nothing is
        /// subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
