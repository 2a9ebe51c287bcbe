// Stand-in for the host's activity engine (NovelGeneralActivity), its creator interfaces
// (NovelGeneralCreatorNS) and its bus (NovelBusInterface, ActivityNotify). A plain replacement:
// Start runs the steps in order on a worker thread, Suspend waits for ContinueByActivity, and every
// message sent on the bus reaches every node and started activity at once, on the sender's thread.
using NovelBusInterface;
using NovelGeneralCreatorNS;
using System;
using System.Collections.Generic;
using System.Threading;

namespace NovelBusInterface
{
    public class BusMessage
    {
        public string sMessageID;
        public string sSourceNodeName;
        public string sFromNodeName;
        public byte[] pData;
        public int nDataLen;
    }
}

namespace NovelGeneralCreatorNS
{
    public interface INovelGeneralCreator
    {
        string[] GFClassList { get; set; }
        object CreateObject(string strClassName);
    }

    public interface INovelActivity
    {
        string ActivityName { get; }
    }

    public interface INovelActivityDisplayWidget
    {
        INovelActivity Activity { get; set; }
        string Title { get; set; }
        void Show(bool bShow);
        void UpdatePanel(string updateContent = "");
    }
}

namespace NovelGeneralActivity
{
    public static class ActivityNotify
    {
        /// <summary>The bus: every connected node hears every message.</summary>
        public static event Action<string, BusMessage> BusMessageArrived;

        public static void OnSendBusMessage(string strMessageID, BusMessage message, object sender)
        {
            BusMessageArrived?.Invoke(strMessageID, message);
        }
    }

    public class ActivityProcessingStep
    {
        public string StepName;
        public ActivityProcessingStep(string strStepName) { StepName = strStepName; }
    }

    public class ActivityDataSource
    {
        public object DataBody;
    }

    public class ActivityInputer
    {
        public ActivityDataSource DataSource = new ActivityDataSource();
    }

    public abstract class NovelGeneralActivity : INovelActivity
    {
        protected List<ActivityProcessingStep> _activityProcessingStep = new List<ActivityProcessingStep>();
        protected int _currentProcessingStepIndex = 0;
        protected INovelActivityDisplayWidget _ActivityDisplayWidget = null;
        // Counts continues, so one that arrives before Suspend is not lost.
        private readonly SemaphoreSlim m_continue = new SemaphoreSlim(0);

        public List<ActivityInputer> Inputers { get; } = new List<ActivityInputer>();
        public abstract string ActivityName { get; }
        public INovelActivityDisplayWidget ActivityDisplayWidget
        {
            get { return _ActivityDisplayWidget; }
            set { _ActivityDisplayWidget = value; }
        }

        public virtual int Init() { return 0; }

        public virtual void Uninit()
        {
            ActivityNotify.BusMessageArrived -= OnReceiveBusMessage;
        }

        public void Start() { RestartStep(0, null); }

        /// <summary>Runs the steps from nStep on, in order, on a worker thread.</summary>
        public void RestartStep(int nStep, object param)
        {
            ActivityNotify.BusMessageArrived -= OnReceiveBusMessage;
            ActivityNotify.BusMessageArrived += OnReceiveBusMessage;
            new Thread(() =>
            {
                try
                {
                    for (int i = nStep; i < _activityProcessingStep.Count; i++)
                    {
                        _currentProcessingStepIndex = i;
                        DataProcessingStep();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("{0}: step {1} failed: {2}", ActivityName, _currentProcessingStepIndex, ex));
                }
            }) { IsBackground = true }.Start();
        }

        protected void Suspend() { m_continue.Wait(); }

        public void ContinueByActivity(INovelActivity activity) { m_continue.Release(); }

        protected virtual int DataProcessingStep() { return 0; }

        public virtual int OnCustomPanelCommand(string strCommandID, object value) { return 0; }

        public virtual void OnReceiveBusMessage(string messageID, BusMessage message) { }
    }
}
