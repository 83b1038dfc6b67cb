/*
 * Runs a delegate on a BackgroundWorker while a modal TaskDialog shows its progress, then returns
 * the delegate's result or rethrows its exception to the caller of Run. Run shows the dialog, the
 * dialog's Opened event starts the worker, and the delegate receives this object as
 * IProgressWorker to report progress and poll cancellation. Progress reports only store
 * percentage, detail and footer in fields; the dialog's Tick event copies them onto the dialog.
 * Pressing Cancel keeps the dialog open and requests cancellation until the worker ends.
 */
using System;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalrafen.Kernel
{
    public sealed class ProgressWorker<Result, Arg> : IProgressWorker
    {
        TaskDialog td;
        BackgroundWorker worker;
        Arg argument;

        bool cancelling = false;
        int progressPercentage = 0;
        object progressUserState = null;
        string progressFooter = null;

        private Result result;
        private Exception error;
        private ProgressWorkerHandler<Result, Arg> doWork;

        /// <summary>
        /// A null max gives a marquee bar with range 0 to 1; otherwise the bar runs from 0 to max,
        /// so reported percentages are values in that range.
        /// </summary>
        private ProgressWorker(IWin32Window owner, string caption, string title, string text, string footer, int? max, bool withDetails, Arg argument, ProgressWorkerHandler<Result, Arg> doWork)
        {
            this.doWork = doWork;

            // Dialog
            this.td = new TaskDialog();
            this.td.Cancelable = true;
            this.td.Caption = caption;
            this.td.FooterText = footer;
            this.td.InstructionText = title;
            this.td.Text = text;
            this.td.Icon = TaskDialogStandardIcon.Information;
            this.td.DetailsCollapsedLabel = global::SR.Progress_Show_Details;
            this.td.DetailsExpandedLabel = global::SR.Progress_Hide_Details;
            this.td.DetailsExpandedText = withDetails ? " " : null;
            this.td.ExpansionMode = TaskDialogExpandedDetailsLocation.ExpandContent;

            this.td.Opened += td_Opened;
            this.td.Closing += td_Closing;

            var pb = new TaskDialogProgressBar(0, max.GetValueOrDefault(1), 0);
            pb.State = max.HasValue ? TaskDialogProgressBarState.Normal : TaskDialogProgressBarState.Marquee;
            this.td.ProgressBar = pb;
            this.td.Tick += td_Tick;
            this.td.StandardButtons = TaskDialogStandardButtons.Cancel;

            this.td.OwnerWindowHandle = owner != null ? owner.Handle : IntPtr.Zero;

            // Worker
            this.worker = new BackgroundWorker();
            this.worker.DoWork += worker_DoWork;
            this.worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            this.worker.ProgressChanged += worker_ProgressChanged;
            this.worker.WorkerReportsProgress = true;
            this.worker.WorkerSupportsCancellation = true;

            this.argument = argument;
        }

        public static Result Run(IWin32Window owner, string caption, string title, string text, string footer, int? max, bool withDetails, Arg argument, ProgressWorkerHandler<Result, Arg> doWork)
        {
            var pr = new ProgressWorker<Result, Arg>(owner, caption, title, text, footer, max, withDetails, argument, doWork);
            // Show blocks until the dialog closes, which worker_RunWorkerCompleted triggers; after
            // a cancellation neither error nor result is set, so Run returns default(Result).
            TaskDialogResult tdr = pr.td.Show();
            if (pr.error != null) throw pr.error;
            return pr.result;
        }

        void td_Opened(object sender, EventArgs e)
        {
            worker.RunWorkerAsync(argument);
        }

        void td_Tick(object sender, TaskDialogTickEventArgs e)
        {
            // do nothing while cancel is pending
            if (cancelling)
            {
                td.DetailsExpandedText = global::SR.Progress_Cancelling;
                return;
            }

            // sometimes this causes errors, thats a stupid dotnet bug and we just have to work around it :(
            if (progressPercentage >= td.ProgressBar.Minimum && progressPercentage <= td.ProgressBar.Maximum)
            {
                // Within range the value is set one higher and then to the reported value, except
                // at Maximum where no higher value exists; out-of-range reports leave the bar
                // unchanged.
                if (progressPercentage < td.ProgressBar.Maximum)
                    td.ProgressBar.Value = progressPercentage + 1;
                td.ProgressBar.Value = progressPercentage;
            }

            td.DetailsExpandedText = (progressUserState != null) ? progressUserState.ToString() : null;
            td.FooterText = progressFooter;
        }

        void td_Closing(object sender, TaskDialogClosingEventArgs e)
        {
            switch (e.TaskDialogResult)
            {
                case TaskDialogResult.Ok:
                case TaskDialogResult.No:
                    break;
                // Cancel does not close the dialog: closing is refused and the worker is asked to
                // stop; the dialog closes later with No or Ok from worker_RunWorkerCompleted,
                // which this switch lets through.
                case TaskDialogResult.Cancel:
                    e.Cancel = true;
                    cancelling = true;
                    worker.CancelAsync();
                    break;
            }
        }

        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = doWork(this, (Arg)e.Argument);
            // Cancellation is flagged only after doWork returns, so the delegate must poll
            // CancellationPending itself to stop early; any result it returned is then discarded.
            if (worker.CancellationPending) e.Cancel = true;
        }

        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressPercentage = e.ProgressPercentage;
            progressUserState = e.UserState;
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled and error cases are checked before e.Result is read, because
            // RunWorkerCompletedEventArgs.Result throws in both.
            if (e.Cancelled)
            {
                td.Close(TaskDialogResult.No);
                return;
            }
            if (e.Error != null)
            {
                error = e.Error;
            }
            else
            {
                result = (Result)e.Result;
                td.ProgressBar.Value = td.ProgressBar.Maximum;
            }
            td.Close(TaskDialogResult.Ok);
        }

        bool IProgressWorker.CancellationPending { get { return worker.CancellationPending; } }

        /// <summary>
        /// Each overload fills the missing half from the last stored value: detail-only reports
        /// keep the last percentage, and percentage-only reports keep the last detail.
        /// </summary>
        void IProgressWorker.ReportProgress(object userState)
        { worker.ReportProgress(progressPercentage, userState); }
        void IProgressWorker.ReportProgress(int percentProgress)
        { worker.ReportProgress(percentProgress, progressUserState); }
        void IProgressWorker.ReportProgress(int percentProgress, object userState)
        { worker.ReportProgress(percentProgress, userState); }

        /// <summary>
        /// The footer bypasses the worker's progress event and is picked up by the next Tick.
        /// </summary>
        void IProgressWorker.SetFooter(string footerText)
        { progressFooter = footerText; }
    }
}
