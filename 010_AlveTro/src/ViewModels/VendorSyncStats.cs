/*
 * Collects the results of one vendor sync run. A stopwatch starts at construction, errors go into
 * SyncErrorList, and debug messages pile up line by line. FinishProcessing stops the timer and
 * records whether the run succeeded.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace AlveTro.ViewModels
{
    public class VendorSyncStats
    {
        public List<SyncError> SyncErrorList { get; private set; } = new List<SyncError>();

        private Exception? exception;
        private readonly StringBuilder debugList = new StringBuilder();

        private Stopwatch stopWatch = new Stopwatch();

        public VendorSyncStats()
        {
            stopWatch.Start();
        }
        public bool ChangesApplied { get; set; }

        public TimeSpan Elapsed => stopWatch.Elapsed;
        public string ElapsedTimeDisplay => Elapsed.ToHumanReadableString();
        public Exception? Exception
        {
            // Setting Exception also adds its message to the debug log, so the value must not be
            // null.
            get => exception; set
            {
                exception = value;
                AddProcessingMessage(value.Message);
            }
        }

        public bool Success { get; private set; }


        public string SyncDebugList
        {
            // The getter returns every logged line; the setter appends a line instead of replacing
            // the text.
            get => debugList.ToString(); private set
            {
                debugList.AppendLine(value);
            }
        }

        public void AddError(SyncError syncError)
        {
            SyncErrorList.Add(syncError);
        }

        public void AddProcessingMessage(string message)
        {
            SyncDebugList = message;
        }

        public void FinishProcessing(bool success)
        {
            // Elapsed stops growing from here on and keeps the run's total time.
            stopWatch.Stop();
            Success = success;
        }
    }
}
