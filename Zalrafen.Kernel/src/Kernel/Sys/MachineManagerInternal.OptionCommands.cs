using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Windows;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Collections;
using System.Windows.Input;
#if DEBUG
#endif

using System.Windows.Threading;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;

using Zalrafen.Config;
using RD = Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.Sys
{
    #region MachineManagerInternal
    internal sealed partial class MachineManagerInternal : MachineManager, IRunlevel, Zalrafen.License.Flow.IInfo
    {
        #region OptionManager

        internal partial class OptionManager : DispatcherObject, IOptions, Video.ILiveOptionsAccess
        {
            void IOptions.SetRenderFlags(VRenderFlags renderFlag, bool onOff)
            {
                if (renderFlag.HasFlag(VRenderFlags.ShowStats)) this.SetValue("REN." + optShowStats.Name, onOff, false);

                if (renderFlag.HasFlag(VRenderFlags.StatsPerformance)) this.SetValue("REN.STATS." + optStatsPerf.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsSysInfo)) this.SetValue("REN.STATS." + optStatsSysInfo.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsGPUInfo)) this.SetValue("REN.STATS." + optStatsGPUInfo.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsAVInOut)) this.SetValue("REN.STATS." + optStatsAVIO.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsMovies)) this.SetValue("REN.STATS." + optStatsMovies.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsHistory)) this.SetValue("REN.STATS." + optStatsHistory.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsAccuBars)) this.SetValue("REN.STATS." + optStatsAccuBars.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsStallGPU)) this.SetValue("REN.STATS." + optStatsStallGPU.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsUser)) this.SetValue("REN.STATS." + optStatsUser.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsWatches)) this.SetValue("REN.STATS." + optStatsWatches.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsScaleToPreview)) this.SetValue("REN.STATS." + optStatsScaleToPreview.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsIppStates)) this.SetValue("REN.STATS." + optStatsIppStates.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.StatsTracking)) this.SetValue("REN.STATS." + optStatsTracking.Name, onOff, false);

                if (renderFlag.HasFlag(VRenderFlags.ShowBoundingBoxes)) this.SetValue("REN." + optShowBoundingBoxes.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.Wireframe)) this.SetValue("REN." + optWireframe.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.ShowAlpha)) this.SetValue("REN." + optShowAlpha.Name, onOff, false);
                if (renderFlag.HasFlag(VRenderFlags.InputDiag)) this.SetValue("REN." + optShowInputDiag.Name, onOff, false);
            }

            void IOptions.SetRenderFrameCount(int value)
            {
                this.SetValue("REN.STATS." + optStatsFrameCount.Name, value, false);
            }


            #region Option and Command Handling

            [Flags]
            private enum OptionParts
            {
                None = 0,
                Renderer = 1 << 0,

                // Savable
                ZalrafenConfig = 1 << 4,
                MachineConfig = 1 << 8,
                AVConfig = 1 << 9,
                RenderSetup = 1 << 10,
                SavableMask = ZalrafenConfig | MachineConfig | AVConfig | RenderSetup, // Combination of all savable parts
            }


            public ICommand CmdSave { get { return (ICommand)this.cmdSave; } }
            public ICommand CmdLogStreamStats { get { return (ICommand)this.cmdLogStreamStats; } }

            internal void ExecuteTrigger(RD.ITemplateDataValue trigger, object parameter)
            {
                bool saved = false;
                if (trigger == cmdSave)
                {
                    try
                    {
                        if (partsModified.HasFlag(OptionParts.ZalrafenConfig))
                        {
                            // Update Config
                            mm.vcf.ID = this.ID;
                            mm.vcf.RenderSetup = this.RS;

                            // Save
                            Config.ConfigIO<Config.ZalrafenConfigFile>.Save(mm.vcf, null);
                        }

                        if (partsModified.HasFlag(OptionParts.AVConfig))
                        {
                            if (mm.vcf.AVConfig == null)
                            {
                                throw new InvalidOperationException("Unable to save AV Config \"<None>\"." + "\n" +
                                    "Please create an AV Configuration first.");
                            } 
                                
                            mm.avc.XML = mm.videoPipe.ToXML();
                            Config.ConfigIO<Config.AVConfigFile>.Save(mm.avc, mm.vcf.AVConfig);
                        }
                        saved = true;
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(MachineManagerInternal.MODULE, "Failed to save AV-Config", ex, VPopup.DesignOnly);
                    }
                }
                else if (trigger == cmdLogStreamStats)
                {
                    try
                    {
                        mm.videoPipe.LogVideoEngineState();
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(MachineManagerInternal.MODULE, "Failed to log Video Engine stats", ex, VPopup.DesignOnly);
                    }
                }

                if (saved)
                lock (lockAccess)
                {
                    this.optionDataInitial = (OptionData)this.optionData.Clone();
                    this.UpdateCanExecuteSave();
                }
            }



            #region OptionData

            private class OptionData : RD.TemplateData
            {
                private OptionManager om;
                private int suspended = 1;
                

                public OptionData(OptionManager om, Zalrafen.Remoting4.SceneModel.DataModel dm)
                    : base(dm)
                {
                    this.om = om;
                    ResumeUpdates();
                }


                protected override void OnDataTriggerExecute(RD.ITemplateDataValue trigger, object parameter)
                {
                    if (om == null || om.Dispatcher.CheckAccess()) { _OnDataTriggerExecute(trigger, parameter); }
                    else om.Dispatcher.Invoke(new Action(() => { _OnDataTriggerExecute(trigger, parameter); }));
                }

                private void _OnDataTriggerExecute(RD.ITemplateDataValue trigger, object parameter)
                {
                    om.ExecuteTrigger(trigger, parameter);
                }


                public IDictionary<string, object> Special { get { return om.Special; } }

                protected override void OnDataPropertyChanged(RD.ITemplateDataValue dataValue)
                {
                    if (om == null || om.Dispatcher.CheckAccess()) { _OnDataPropertyChanged(dataValue); }
                    else om.Dispatcher.Invoke(new Action(() => { _OnDataPropertyChanged(dataValue); }));
                }
                private void _OnDataPropertyChanged(RD.ITemplateDataValue dataValue)
                {
                    lock (this)
                    {
                        if (suspended == 0)
                        {
                            ILocalOption lo = dataValue.DataItem.Tag as ILocalOption;
                            if (lo != null)
                            {
                                try
                                {
                                    SuspendUpdates();

                                    try
                                    {
                                        object v = dataValue.GetValue();
                                        lo.Value = v;
                                        object v2 = lo.Value;
                                        dataValue.SetValue(v2);
                                    }
                                    finally
                                    {
                                        ResumeUpdates();
                                        om.UpdateCanExecuteSave();
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                    }
                }

                public void SuspendUpdates()
                {
                    lock (this)
                    {
                        suspended++;
                    }
                }
                public void ResumeUpdates()
                {
                    lock (this)
                    {
                        if (suspended > 0)
                            suspended--;
                    }
                }

                public void ReadAll()
                {
                    lock (this)
                    {
                        SuspendUpdates();
                        try
                        {
                            foreach (var kv in this[0].GetDataStorage().GetValues<RD.ITemplateDataValue>())
                            {
                                if (kv.Value.DataItem is Zalrafen.Remoting4.SceneModel.Group) continue;

                                ILocalOption lo = kv.Value.DataItem.Tag as ILocalOption;
                                try
                                {
                                    if (lo != null) kv.Value.SetValue(lo.Value);
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                        finally
                        {
                            ResumeUpdates();
                        }
                    }
                }


                #region TemplateData Stuff

                private OptionData(OptionData od)
                    : base(od, false, true)
                {
                    this.om = od.om;
                    this.ResumeUpdates();
                }
                
                public override RD.TemplateData Clone(bool withSubObjects)
                {
                    return new OptionData(this);
                }

                #endregion
            }
            #endregion

            void UpdateCanExecuteSave()
            {
                OptionParts parts = OptionParts.None;

                lock (lockAccess)
                {
                    RD.ITemplateDataValue v = this.optionData["VZ"];
                    RD.ITemplateDataValue vi = this.optionDataInitial["VZ"];
                    if (v != null && vi != null && !v.GetValue().Equals(vi.GetValue())) parts |= OptionParts.ZalrafenConfig;

                    RD.ITemplateDataValue r = this.optionData["REN"];
                    RD.ITemplateDataValue ri = this.optionDataInitial["REN"];
                    if (r != null && ri != null && !r.GetValue().Equals(ri.GetValue())) parts |= OptionParts.Renderer;

                    RD.ITemplateDataValue a = this.optionData["AVC"];
                    RD.ITemplateDataValue ai = this.optionDataInitial["AVC"];
                    if (a != null && ai != null && !a.GetValue().Equals(ai.GetValue())) parts |= OptionParts.AVConfig;

                    this.partsModified = parts;

                    if (cmdSave != null) cmdSave.SetValue((parts & OptionParts.SavableMask) != 0);
               }   
            }
            #endregion
        }
        #endregion


        private void GPIO_LineReceived(string line)
        {
            //Tab delimited: GUID, Severity, Origin Component/Process, Message Summary, Message Detail 
            string[] log = line.Split('\t');

            bool IsFFMPEG = ((log.Length > 2) && (log[2] != null) && (log[2].Length > 0) && ((log[2].ToLower().StartsWith("ffmpeg"))));

            try
            {
                switch (log[1][0])
                {
                    case 'd':
                        if (IsFFMPEG)
                          VLog.DebugFFmpeg(new Guid(log[0]), log[2], log[4]);
                        else
                          VLog.Debug(new Guid(log[0]), log[2], log[4]);
                        break;
                    case 'i':
                        if (IsFFMPEG)
                            VLog.DebugFFmpeg(new Guid(log[0]), "ffmpeg_info", log[4]);
                        else
                            VLog.Info(new Guid(log[0]), log[2], log[4], VPopup.Never);
                        break;
                    case 'w':
                        if (IsFFMPEG)
                            VLog.DebugFFmpeg(new Guid(log[0]), "ffmpeg_warning", log[4]);
                        else
                            VLog.Warning(new Guid(log[0]), log[2], log[4], VPopup.Never);
                        break;
                    case 'e':
                        VLog.Error(new Guid(log[0]), log[2], log[4], VPopup.Never);
                        break;
                    case 'p':
                        VLog.Error(new Guid(log[0]), log[2], log[4], VPopup.Always);
                        break;
                    default: throw new ArgumentException("unknown severity");
                }
            }
            catch
            {
            }
        }

        private static bool HasStreamOutput(Video.VideoPipe.StreamInfo s)
        {
            return !s.IsOutputNull;
        }


        private async System.Threading.Tasks.Task UpdateMessageFilterList(Video.VideoPipe.Option option, System.Collections.ObjectModel.ObservableCollection<string> obslist)
        {
            var opt = option as Video.VideoPipe.OptionString;
            string lastvalue = null;
            while (!this.disposed)
            {
                try
                {
                    string val = opt.Value;
                    if (val != lastvalue)
                    {
                        var newcoll = string.IsNullOrEmpty(val) ? new string[0] : val.Split('\n');
                        System.Array.Sort(newcoll);

                        int o = 0, n = 0;
                        while (o < newcoll.Length || n < obslist.Count)
                        {
                            bool insert = false, remove = false;

                            if (o == newcoll.Length)
                            {
                                remove = true;
                            }
                            else if (n == obslist.Count)
                            {
                                insert = true;
                            }
                            else
                            {
                                var c = string.Compare(newcoll[o], obslist[n]);
                                if (c < 0) insert = true;
                                else if (c > 0) remove = true;
                            }

                            if (remove)
                            {
                                obslist.RemoveAt(n);
                            }
                            else
                            {
                                if (insert) obslist.Insert(n, newcoll[o]);
                                o++; n++;
                            }
                        }
                        lastvalue = val;
                    }
                }
                catch
                {
                }
                await System.Threading.Tasks.Task.Delay(3000);
            }
        }



    }
    #endregion
}
