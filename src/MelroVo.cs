/*
 * Runs a two-step SPECT-CT registration accuracy activity. The LoadImage step takes the two input
 * instances and refreshes the unit's thresholds. It then sends a bus query for the reconstruction
 * storage directory and suspends. The reply carrying this activity's ID sets the unit's partial
 * recon path and calls ContinueByActivity, after which DoRecon runs and a recon result event is
 * passed to ReconComplete. The Calc step runs Calculate and raises UpdateQCResult, which
 * OnCustomPanelCommand forwards to the display widget.
 */
using DicomFileAPI;
using Microsoft.Win32;
using NovelBusInterface;
using NovelImageObjectNS;
using NovelProtocolInterface;
using System;
using System.Text;
using System.Collections.Generic;
using NovelGeneralActivity;
using System.Runtime.InteropServices;

namespace TalneVia
{
    public class MelroVo : NovelGeneralActivity.NovelGeneralActivity
    {
        /// <summary>
        /// Shared by the steps, the bus handler and the file dialogs; its Activity link is set only
        /// in Init.
        /// </summary>
        private RegistrationAccuracyProcessUnit m_rstAccuracyUnit = new RegistrationAccuracyProcessUnit();
        public RegistrationAccuracyProcessUnit RstAccuracyUnit
        {
            get { return m_rstAccuracyUnit; }
        }
        public override string ActivityName
        {
            get
            {
                return "MelroVo";
            }
        }
        /// <summary>
        /// Filled from the Inputers by the first run of step 0; later runs reuse it.
        /// </summary>
        private List<NovelInstance> m_oriImageInstList = new List<NovelInstance>();
        public List<NovelInstance> OriImageInstList
        {
            get { return m_oriImageInstList; }
        }

        /// <summary>
        /// Identifies this activity on the bus: GetReconDir sends it as the query payload and
        /// OnReceiveBusMessage accepts only replies whose QuerierID equals it. It is "Client_", a
        /// 17-character timestamp, "_" and a non-negative random integer in plain digits. m_random
        /// is static, so it already exists when this instance initializer reads it.
        /// </summary>
        private readonly string m_strUID = "Client_" + DateTime.Now.ToString("yyyyMMddhhmmssfff") + string.Format("_{0:D}", m_random.Next());
        public string ClientID 
        { 
            get
            {
                return m_strUID;
            }
        }

        private static readonly Random m_random = new Random();
        #region delegate follows

        #region 命令
        [StructLayout(LayoutKind.Sequential)]
        internal class ActivityCommandDefine
        {
          
            /// <summary>
            /// ReCalc and the two Append commands have their own branches in OnCustomPanelCommand;
            /// Update_Image and Update_QCResult fall to the widget's UpdatePanel.
            /// </summary>
            public const string AppendSpectImg_Command = "AppendSpectImg";
            public const string AppendCTImg_Command = "AppendCTImg";
            public const string UpdateImage = "Update_Image";
            public const string UpdateQCResult = "Update_QCResult";
            public const string ReCalc_Command = "ReCalc";

        }
        #endregion
        /// <summary>
        /// Index 0 is LoadImage and index 1 is Calc, matching the cases in DataProcessingStep and
        /// RestartStep(1, ...).
        /// </summary>
        public MelroVo()
            : base()
        {
            _activityProcessingStep.Add(new NovelGeneralActivity.ActivityProcessingStep("LoadImage"));
            _activityProcessingStep.Add(new NovelGeneralActivity.ActivityProcessingStep("Calc"));

        }
        /// <summary>
        /// The widget and the unit's back-reference are set only when base.Init returns 0; any
        /// other code is returned and leaves them unset.
        /// </summary>
        public override int Init()
        {
            var nRet = base.Init();
            if (nRet == 0)
            {
                _ActivityDisplayWidget = new RegistrationAccuracyWidget();
                _ActivityDisplayWidget.Activity = this;
                m_rstAccuracyUnit.Activity = this;
            }
            return nRet;
        }
        public override void Uninit()
        {
            base.Uninit();
            m_rstAccuracyUnit.UnLoad();
        }
        /// <summary>
        /// 数据处理步骤，   流程的第一步，通常用来加载数据,子类实现数据加载功能, 使用前要先调用Prepare(条件是处于空闲状态)，参考重构如何实现的
        /// </summary>
        protected override int DataProcessingStep()
        {
            switch (_currentProcessingStepIndex)
            {
                case 0:
                    // Exactly two inputs are required; with any other count nothing is loaded or
                    // sent, but base.DataProcessingStep still runs.
                    if (Inputers.Count != 2)
                    {
                        break;
                    }
                    // The list is filled only while its count differs from the input count, so
                    // rerunning step 0 does not add the instances again. A DataBody that is not a
                    // NovelInstance is stored as null.
                    if (m_oriImageInstList.Count != Inputers.Count)
                    {
                        for (int i = 0; i < Inputers.Count; i++)
                        {
                            NovelInstance oriImg = Inputers[i].DataSource.DataBody as NovelInstance;
                            m_oriImageInstList.Add(oriImg);
                        }
                    }
                   
                    m_rstAccuracyUnit.UpdateThreshold();
                    GetReconDir();
                    Suspend();

                    // When DoRecon reports failure the second Suspend is skipped; otherwise the
                    // recon result event later calls ReconComplete and ContinueByActivity.
                    if (!m_rstAccuracyUnit.DoRecon())
                        break;
                     Suspend();
                    break;
                case 1:
                    if (!m_rstAccuracyUnit.Calculate())
                        break;
                    // Goes through this class's own handler, which passes the ID to the widget's
                    // UpdatePanel and then to the base handler.
                    OnCustomPanelCommand(ActivityCommandDefine.UpdateQCResult, null);

                    break;
                default:

                    break;
            }
           
            return base.DataProcessingStep();
        }
        public override int OnCustomPanelCommand(string strCommandID, object value)
        {
            // Every branch also falls through to the base handler; ReCalc restarts at index 1, the
            // Calc step.
            if (strCommandID == ActivityCommandDefine.ReCalc_Command)
            {
                RestartStep(1, null);
            }
            else if (strCommandID == ActivityCommandDefine.AppendSpectImg_Command)
            {
                OpenSpectImgDialog();
            }
            else if (strCommandID == ActivityCommandDefine.AppendCTImg_Command)
            {
                OpenCTImgDialog();
            }
            else
            {
                ActivityDisplayWidget.UpdatePanel(strCommandID);
            }
            return base.OnCustomPanelCommand(strCommandID, value);
        }

        /// <summary>
        /// Several files may be chosen and their instances are gathered in one list, yet only the
        /// first instance becomes the unit's CT input. Cancelling, or reading no instances, changes
        /// nothing.
        /// </summary>
        private void OpenCTImgDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = true;

            if ((bool)openFileDialog.ShowDialog())
            {
                List<NovelInstance> tempInstList = new List<NovelInstance>();
                List<NovelInstance> instRollList = new List<NovelInstance>();
                foreach (string filePath in openFileDialog.FileNames)
                {                    
                    NovelStudyTree.Instance().OpenDicomFile(filePath, ref tempInstList);
                    instRollList.AddRange(tempInstList);
                }
                if (instRollList.Count != 0)
                    m_rstAccuracyUnit.SetInputCTData(instRollList[0]);
            }
        }
        /// <summary>
        /// Single selection; the first instance read becomes the unit's SPECT input.
        /// </summary>
        private void OpenSpectImgDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            if ((bool)openFileDialog.ShowDialog())
            {
                List<NovelInstance> instRollList = new List<NovelInstance>();
                foreach (string filePath in openFileDialog.FileNames)
                {
                    NovelStudyTree.Instance().OpenDicomFile(filePath, ref instRollList);
                }
                if (instRollList.Count != 0)
                    m_rstAccuracyUnit.SetInputSpectData(instRollList[0]);
            }
        }

        public override void OnReceiveBusMessage(string messageID, BusMessage message)
        {
            if(messageID == "ReconServer_PH_Query_ReconEngineInfo_Event" ||
                messageID == "ReconServer_MPH_Query_ReconEngineInfo_Event" )
            {
                ReconEngineInfo reconEngineInfo = ReconEngineInfo.Parser.ParseFrom(message.pData);
                // A null parse result or a reply for another client ID gets no ContinueByActivity
                // call.
                if (reconEngineInfo?.QuerierID == m_strUID)
                {
                    m_rstAccuracyUnit.m_strPartialReconPath = reconEngineInfo.Dir4Storage;
                    ContinueByActivity(this);
                }
                    
            }
            else if (messageID == "ReconServer_PH_ReconResult_Event" ||
                messageID == "ReconServer_MPH_ReconResult_Event")
            {
                ReconResult_Proto reconResult = ReconResult_Proto.Parser.ParseFrom(message.pData);


                m_rstAccuracyUnit.ReconComplete(reconResult);
                ContinueByActivity(this);
            }
        }

        /// <summary>
        /// DLL向重构服务器发送文件指定路径
        /// </summary>
        public void GetReconDir()
        {
            BusMessage message = new BusMessage();

            // IsMPHIn picks the MPH or PH command and node names; the replies come back as the
            // matching _Event IDs.
            if (m_rstAccuracyUnit.IsMPHIn())
            {
                message.sMessageID = "ReconServer_MPH_Query_ReconEngineInfo_Command";
                message.sSourceNodeName = "GaldaviaQCRegistrationMPHAccuracy";
                message.sFromNodeName = "MPHReconServer";
            }
            else
            {
                message.sMessageID = "ReconServer_PH_Query_ReconEngineInfo_Command";
                message.sSourceNodeName = "GaldaviaQCRegistrationPHAccuracy";
                message.sFromNodeName = "PHReconServer";
            }

            // The ID is all ASCII, so nDataLen, the byte length, equals its character count.
            message.pData = Encoding.ASCII.GetBytes(m_strUID);
            message.nDataLen = message.pData.Length;

            ActivityNotify.OnSendBusMessage(message.sMessageID, message, this);
        }
        #endregion
    }
}
