/*
 * Holds import file details in a concurrent queue and drains them on one background thread.
 * AddFileToQueue enqueues an item, raises OnImportFileDetailAdded on the caller's thread, and
 * starts the worker on its first call. The worker removes one item per pass and raises
 * OnImportFileDetailRemoved on its own thread. Items still queued when LoadingComplete turns true
 * stay in the queue and are still counted by FilesToProcess.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace AlveTro.Workers
{
  public class FileProcessingQueue
  {
    private bool started;
    private readonly Thread thread;
    private readonly ConcurrentQueue<ImportFileDetail> importFileDetailQueue = new ConcurrentQueue<ImportFileDetail>();

    public int FilesToProcess => this.importFileDetailQueue.Count;

    public bool LoadingComplete { get; set; }

    public event EventHandler<ImportFileDetail> OnImportFileDetailAdded;

    public event EventHandler<ImportFileDetail> OnImportFileDetailRemoved;

    /// <summary>
    /// The thread is a background thread, so it does not keep the process alive; it is created here
    /// but started only by AddFileToQueue.
    /// </summary>
    public FileProcessingQueue() => this.thread = new Thread(new ThreadStart(this.OnStart))
    {
      IsBackground = true
    };

    public void AddFileToQueue(ImportFileDetail importFileDetail)
    {
      this.importFileDetailQueue.Enqueue(importFileDetail);
      EventHandler<ImportFileDetail> addedHandler = this.OnImportFileDetailAdded;
      if (addedHandler != null)
        addedHandler(this, importFileDetail);
      // A Thread can be started only once, so the started flag makes every later call skip Start.
      if (this.started)
        return;
      this.started = true;
      this.thread.Start();
    }

    private void OnStart()
    {
      // The loop stops once LoadingComplete is set; while the queue is empty it keeps polling.
      while (!this.LoadingComplete)
      {
        ImportFileDetail result;
        if (this.importFileDetailQueue.TryDequeue(out result))
        {
          EventHandler<ImportFileDetail> removedHandler = this.OnImportFileDetailRemoved;
          if (removedHandler != null)
            removedHandler(this, result);
        }
        // The sleep runs after each pass, whether or not an item was dequeued, so ten queued files
        // take about five seconds to drain.
        Thread.Sleep(500);
      }
    }
  }
}
