/*
 * Bridges progress reports to a PowerShell cmdlet. UpdateProgress adds percentage deltas, capped
 * at 100, and signals an auto-reset event. ShowProgress, run on the cmdlet's thread, waits on that
 * event and writes a progress record after each signal until 100 is reached. NotifyWorkDone forces
 * 100 so the display loop ends.
 */
using System.Threading;
using System.Management.Automation;

namespace Telemetry {
    public class ProgressUpdater : ICmdletCallback {
        private readonly AutoResetEvent _updateEvent;
        private readonly ProgressRecord _progressRecord;
        private readonly PSCmdlet _cmdlet;
        private int _progress;

        public ProgressUpdater(ProgressRecord progressRecord, PSCmdlet cmdlet) {
            _updateEvent = new AutoResetEvent(false);
            _progressRecord = progressRecord;
            _cmdlet = cmdlet;
        }

        public void UpdateProgress(int delta) {
            // Example: at 95, a delta of 10 gives 100 rather than 105.
            _progress = _progress + delta > 100 ? 100 : _progress + delta;
            _updateEvent.Set();
        }

        public void NotifyWorkDone() {
            _progress = 100;
            _updateEvent.Set();
        }

        private bool NotFinished {
            get { return _progress < 100; }
        }

        /// <summary>
        /// Display the progress in Cmdlet
        /// </summary>
        public void ShowProgress() {
            while (NotFinished) {
                _updateEvent.WaitOne();
                _progressRecord.PercentComplete = _progress;
                _progressRecord.StatusDescription = _progress + "% Finished";
                _cmdlet.WriteProgress(_progressRecord);
            }
        }
    }
}
