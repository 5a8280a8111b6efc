/*
 * Records the outcome of one upload: either a file name or an exception, plus a duration that is
 * set afterwards.
 */
using System;

namespace AlveTro.Common.Models.DRAVEZA
{
    public class DIBFTPUploadResult
    {

        public DIBFTPUploadResult(string fileName)
        {
            FileName = fileName;
        }

        public DIBFTPUploadResult(Exception ex)
        {
            Exception = ex;
        }


        public string FileName { get; set; }

        public Exception? Exception { get; set; }

        /// <summary>
        /// Neither constructor sets UploadTime, so a new result stays unsuccessful until UploadTime
        /// is assigned.
        /// </summary>
        public bool Success => Exception == null && UploadTime.HasValue;

        public TimeSpan? UploadTime { get; set; }
    }
}
