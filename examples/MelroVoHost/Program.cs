// Does the host workstation's part for one run of the MelroVo activity: connects the reconstruction
// server stand-in to the bus, connects a CT series (a folder of DICOM files) and a SPECT projection
// file as the activity's two inputs and shows its widget in a window.
// Usage: MelroVoHost <CT folder> <SPECT projection file>
using NovelGeneralActivity;
using NovelGeneralFactoryNS;
using NovelImageObjectNS;
using ReconServerStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace MelroVoHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var server = new ReconServer(Path.Combine(Path.GetTempPath(), "MelroVoReconStorage"));
            var activity = (NovelGeneralActivity.NovelGeneralActivity)new DllMain().CreateGFCreator().CreateObject("MelroVo");
            var ctInstances = new List<NovelInstance>();
            foreach (string strFile in Directory.GetFiles(args[0]))
            {
                NovelStudyTree.Instance().OpenDicomFile(strFile, ref ctInstances);
            }
            var spectInstances = new List<NovelInstance>();
            NovelStudyTree.Instance().OpenDicomFile(args[1], ref spectInstances);
            activity.Inputers.Add(new ActivityInputer { DataSource = { DataBody = ctInstances[0] } });
            activity.Inputers.Add(new ActivityInputer { DataSource = { DataBody = spectInstances[0] } });
            activity.Init();
            var window = new Window { Title = activity.ActivityName, Content = activity.ActivityDisplayWidget, Width = 800, Height = 900 };
            window.Closed += (sender, e) =>
            {
                activity.Uninit();
                server.Dispose();
            };
            new Application().Run(window);
        }
    }
}
