/*
 * Event data giving a connection time and whether that connection failed.
 */
using System;

namespace AlveTro.Workers
{
  public class InternetConnectionFailureEventArgs : EventArgs
  {
    public DateTime ConnectionTime { get; set; }

    public bool Failed { get; set; }
  }
}
