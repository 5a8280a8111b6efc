/*
 * Turns per-batch counts and timings from a table sync into status text and progress values,
 * pushed out through the two callbacks given at construction. The batch counter, running record
 * total and throughput samples only grow, so an instance covers one run: ReportStarting, then
 * ReportBatchComplete for each batch, then ReportComplete. Throughput and ETA come from the mean
 * of all positive per-batch rates so far. The final rate uses wall time since the instance was
 * created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AlveTro.Common;
using AlveTro.Common.Extensions;

namespace AlveTro.CloudSync.Helpers
{

    public class LegacySyncProgressReporter
    {
        private readonly string _tableFriendlyName;
        private readonly int _totalRecords;
        private readonly Action<string> _setState;
        private readonly Action<SetSplashScreenProgressEventArgs> _setProgress;
        private readonly Stopwatch _overallStopwatch;
        private int _batchNumber;
        private int _recordsProcessedSoFar;
        /// <summary>
        /// Holds each positive batch rate in records per second and is never trimmed, so the
        /// average covers every batch so far.
        /// </summary>
        private readonly List<double> _throughputSamples = [];

        public LegacySyncProgressReporter(
            string tableFriendlyName,
            int totalRecords,
            Action<string> setState,
            Action<SetSplashScreenProgressEventArgs> setProgress)
        {
            _tableFriendlyName = tableFriendlyName;
            _totalRecords = totalRecords;
            _setState = setState;
            _setProgress = setProgress;
            _overallStopwatch = Stopwatch.StartNew();
        }

        public void ReportStarting()
        {
            _setState($"{_tableFriendlyName} | {_totalRecords:N0} records to process");
            // When the total is zero or negative, the progress maximum falls back to 100, so the
            // maximum is never zero or negative.
            _setProgress(new SetSplashScreenProgressEventArgs(1, _totalRecords > 0 ? _totalRecords : 100));
        }

        /// <summary>
        /// For a total of 50,000, a first batch of 10,000 in 2 s gives 5,000 rec/s; the 40,000 left
        /// at that rate give an ETA of 8 s. A batch with zero elapsed time adds no sample but still
        /// counts toward the processed total.
        /// </summary>
        public void ReportBatchComplete(int recordsInBatch, TimeSpan batchElapsed, int currentBatchSize)
        {
            _batchNumber++;
            _recordsProcessedSoFar += recordsInBatch;

            // Calculate batch throughput
            double batchThroughput = batchElapsed.TotalSeconds > 0
                ? recordsInBatch / batchElapsed.TotalSeconds
                : 0;

            if (batchThroughput > 0)
                _throughputSamples.Add(batchThroughput);

            // Calculate rolling average throughput
            double avgThroughput = _throughputSamples.Count > 0
                ? _throughputSamples.Average()
                : 0;

            // Calculate ETA
            int recordsRemaining = _totalRecords - _recordsProcessedSoFar;
            // If more records were processed than the total, remaining goes negative, the ETA
            // turns negative, and FormatEta shows calculating.
            TimeSpan eta = avgThroughput > 0
                ? TimeSpan.FromSeconds(recordsRemaining / avgThroughput)
                : TimeSpan.Zero;

            string statusMessage = BuildStatusMessage(avgThroughput, eta, currentBatchSize);

            _setState(statusMessage);
            _setProgress(new SetSplashScreenProgressEventArgs(_recordsProcessedSoFar, _totalRecords));
        }

        public void ReportComplete()
        {
            _overallStopwatch.Stop();

            // This rate spans the reporter's whole lifetime, so time spent between batches lowers
            // it, unlike the per-batch average.
            double totalThroughput = _overallStopwatch.Elapsed.TotalSeconds > 0
                ? _recordsProcessedSoFar / _overallStopwatch.Elapsed.TotalSeconds
                : 0;

            string completeMessage = $"{_tableFriendlyName} Complete | {_recordsProcessedSoFar:N0} records in {_overallStopwatch.Elapsed.ToHumanReadableString()} ({totalThroughput:N0} rec/s)";

            _setState(completeMessage);
            // Progress is sent as 100 of 100 regardless of the record total used in earlier
            // reports.
            _setProgress(new SetSplashScreenProgressEventArgs(100, 100));
        }

        private string BuildStatusMessage(double avgThroughput, TimeSpan eta, int batchSize)
        {
            string recordsInfo = $"{_recordsProcessedSoFar:N0} of {_totalRecords:N0}";
            string throughputInfo = avgThroughput > 0 ? $"{avgThroughput:N0} rec/s" : "calculating...";
            string etaInfo = FormatEta(eta);
            string batchInfo = $"Batch {_batchNumber} ({FormatSize(batchSize)})";

            return $"{_tableFriendlyName} | {recordsInfo} | {throughputInfo} | {etaInfo} | {batchInfo}";
        }

        private static string FormatEta(TimeSpan eta)
        {
            if (eta.TotalSeconds <= 0)
                return "ETA: calculating...";

            // Only the hours, minutes and seconds parts are printed here; the minutes branch
            // prints whole minutes plus the seconds part, so 125 s gives 2m 5s.
            if (eta.TotalHours >= 1)
                return $"ETA: {eta:h\\:mm\\:ss}";

            if (eta.TotalMinutes >= 1)
                return $"ETA: {(int)eta.TotalMinutes}m {eta.Seconds}s";

            return $"ETA: {(int)eta.TotalSeconds}s";
        }

        /// <summary>
        /// Sizes of 1000 and above are shown in whole thousands rounded down, so 12,500 gives 12K,
        /// while 999 stays 999.
        /// </summary>
        private static string FormatSize(int size)
        {
            if (size < 1000)
                return size.ToString();

            return $"{size / 1000}K";
        }
    }
}
