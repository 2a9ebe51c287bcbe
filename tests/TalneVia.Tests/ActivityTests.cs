/*
 * Tests the MelroVo activity the way the host drives it: it is created by name through the DllMain
 * creator, given inputs and started, and the static ActivityNotify bus is its only link to the
 * reconstruction servers. The end-to-end test puts a ReconServer on the same bus. That server
 * answers the query and recon commands on the activity's worker thread, while the test thread
 * waits on the widget. The other tests call the activity's bus methods directly, and either listen
 * on the bus or inject replies into it, with no server running. Listeners added to the static
 * event are removed inside the test that adds them, because the event outlives each test.
 */
using Google.Protobuf;
using NovelBusInterface;
using NovelGeneralActivity;
using NovelGeneralFactoryNS;
using NovelProtocolInterface;
using ReconServerStandIn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace TalneVia.Tests
{
    public class ActivityTests
    {
        /// <summary>
        /// Uses the same creator the host uses, so a renamed class or a broken factory fails here
        /// first. A wrong type from CreateObject fails at the cast, while null passes through the
        /// cast as null.
        /// </summary>
        private static MelroVo NewActivity()
        {
            return (MelroVo)new DllMain().CreateGFCreator().CreateObject("MelroVo");
        }

        [Fact]
        public void CreatorListsAndCreatesMelroVoOnly()
        {
            var creator = new DllMain().CreateGFCreator();
            Assert.Equal(new[] { "MelroVo" }, creator.GFClassList);
            Assert.IsType<MelroVo>(creator.CreateObject("MelroVo"));
            // An unknown class name must give null, not an exception.
            Assert.Null(creator.CreateObject("MelroVo2"));
        }

        [Fact]
        public void FirstStepReconstructsTheConnectedProjectionOnTheServer()
        {
            var ct = TestImages.CtSeries((1, 0), (2, 3))[0];
            var proj = TestImages.Open(TestImages.Projection("MPH"));
            MelroVo activity = NewActivity();
            var widget = new RecordingWidget();
            activity.ActivityDisplayWidget = widget;
            activity.RstAccuracyUnit.Activity = activity;
            // The CT goes in the first inputer and the projection in the second. The assertions
            // after the run expect the unit to have taken each one from its slot.
            activity.Inputers.Add(new ActivityInputer { DataSource = { DataBody = ct } });
            activity.Inputers.Add(new ActivityInputer { DataSource = { DataBody = proj } });
            var commands = new List<string>();
            // The lock is needed because the bus calls listeners on the sender's thread, which is
            // the activity's worker thread, while the test thread reads the list afterwards.
            Action<string, BusMessage> listen = (id, message) => { lock (commands) commands.Add(id); };
            ActivityNotify.BusMessageArrived += listen;
            try
            {
                // The server hears the bus only inside this using block: it subscribes in its
                // constructor and unsubscribes in Dispose. So it must exist before Start sends the
                // first query.
                using (new ReconServer(TestImages.NewFolder()))
                {
                    activity.Start();
                    // Start returns at once because the steps run on a background thread. The test
                    // blocks for up to 60 s for the widget's image update, so a stalled run fails
                    // here instead of hanging.
                    Assert.True(widget.ImageUpdated.Wait(TimeSpan.FromSeconds(60)));
                }
            }
            finally
            {
                ActivityNotify.BusMessageArrived -= listen;
            }

            Assert.Same(ct, activity.RstAccuracyUnit.CTInst);
            Assert.Same(proj, activity.RstAccuracyUnit.ProjInst);
            lock (commands)
                Assert.Equal(new[] { "ReconServer_MPH_Query_ReconEngineInfo_Command", "ReconServer_MPH_Recon_Command" },
                             commands.Where(id => id.EndsWith("_Command")));
            float[] recon = activity.RstAccuracyUnit.ReconedInst.GetPixelData();
            int nHottest = Array.IndexOf(recon, recon.Max());
            // The ReconServer stores voxels as (z*nWidth+y)*nWidth+x. With 16-wide slices,
            // (3*16+5)*16+10 = 858 is x=10, y=5, slice 3. IndexOf returns the first maximum if
            // several voxels tie.
            Assert.Equal((3 * 16 + 5) * 16 + 10, nHottest);
            // In the NovelGeneralActivity base, Uninit removes the handler that RestartStep added
            // to the static bus event. Without it, the activity would go on hearing later tests'
            // messages.
            activity.Uninit();
        }

        [Theory]
        [InlineData("MPH", "ReconServer_MPH_Query_ReconEngineInfo_Command", "GaldaviaQCRegistrationMPHAccuracy", "MPHReconServer")]
        [InlineData("LEHR", "ReconServer_PH_Query_ReconEngineInfo_Command", "GaldaviaQCRegistrationPHAccuracy", "PHReconServer")]
        public void GetReconDirAsksTheServerOfTheProjectionsFamily(string strCollimator, string strMessageID, string strSource, string strServer)
        {
            MelroVo activity = NewActivity();
            // Only the projection is set, and it alone picks the family: MPH gives the MPH query
            // and LEHR gives the PH one, each with its own source and target node names.
            activity.RstAccuracyUnit.SetInputSpectData(TestImages.Open(TestImages.Projection(strCollimator)));
            var sent = new List<(string Id, BusMessage Message)>();
            Action<string, BusMessage> listen = (id, message) => sent.Add((id, message));
            ActivityNotify.BusMessageArrived += listen;
            // The listener is removed right after the call and sent is read without a lock, so
            // GetReconDir must send on the calling thread. No server is running, so nothing
            // answers.
            activity.GetReconDir();
            ActivityNotify.BusMessageArrived -= listen;

            var (id, message) = Assert.Single(sent);
            Assert.Equal(strMessageID, id);
            Assert.Equal(strSource, message.sSourceNodeName);
            Assert.Equal(strServer, message.sFromNodeName);
            // The payload is the ClientID in ASCII, the same bytes the ReconServer reads back as
            // QuerierID.
            Assert.Equal(activity.ClientID, Encoding.ASCII.GetString(message.pData, 0, message.nDataLen));
        }

        [Fact]
        public void OnlyTheReplyForThisClientSetsTheStorageFolder()
        {
            MelroVo activity = NewActivity();
            // nDataLen stays 0 in these replies, so the expectations below hold only if the
            // handler reads the whole of pData.
            Func<string, BusMessage> reply = querier => new BusMessage
            {
                pData = new ReconEngineInfo { QuerierID = querier, Dir4Storage = "/storage/" + querier }.ToByteArray()
            };
            // A reply for another querier must leave the path at its empty start value. The
            // accepted reply below is a PH event, so events of both families reach the same path.
            activity.OnReceiveBusMessage("ReconServer_MPH_Query_ReconEngineInfo_Event", reply("Client_other"));
            Assert.Equal("", activity.RstAccuracyUnit.m_strPartialReconPath);
            activity.OnReceiveBusMessage("ReconServer_PH_Query_ReconEngineInfo_Event", reply(activity.ClientID));
            Assert.Equal("/storage/" + activity.ClientID, activity.RstAccuracyUnit.m_strPartialReconPath);
        }

        [Fact]
        public void DoReconRefusesWithoutAProjectionInput()
        {
            MelroVo activity = NewActivity();
            activity.RstAccuracyUnit.Activity = activity;
            // With no inputers at all, DoRecon must return false rather than throw.
            Assert.False(activity.RstAccuracyUnit.DoRecon());
        }
    }
}
