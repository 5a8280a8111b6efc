using System.Net;
using System.Net.Http;

namespace AlveTro.Services
{
    /// <summary>
    /// The organisation the server returns for a store number and vendor (GET api/v2/Organization):
    /// its id and the ids of the stores that belong to it.
    /// </summary>
    public class RSOrganization
    {
        public int OrganizationId { get; set; }

        public List<int>? StoreIds { get; set; }
    }

    /// <summary>
    /// The server's reply to a strategy backup submission (POST api/strategy/backup): the id of the
    /// stored backup and the date the server recorded for it.
    /// </summary>
    public class StrategyBackupSubmitResponse
    {
        public int Id { get; set; }

        public DateTime BackupDate { get; set; }
    }

    /// <summary>
    /// Sends a stream as the request body and reports the percentage sent so far (0 to 100) after
    /// each buffer, so a long upload can show its progress.
    /// </summary>
    public class ProgressStreamContent : HttpContent
    {
        private const int BufferSize = 81920;
        private readonly Stream stream;
        private readonly long length;
        private readonly IProgress<double> progress;

        public ProgressStreamContent(Stream stream, long length, IProgress<double> progress)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.length = length;
            this.progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
        {
            var buffer = new byte[BufferSize];
            long sent = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                sent += read;
                progress?.Report(length > 0 ? sent * 100.0 / length : 100.0);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = this.length;
            return true;
        }
    }
}
