/*
 * Immutable snapshot of bytes received against a total. A negative received count clamps to zero.
 * The fraction stays within 0..1, and is 0 whenever the total isn't positive.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Logging;
using Zallavel.Updater.Update;
using Zallavel.Updater.Configuration;

namespace Zallavel.Updater.Networking;

public readonly struct DownloadProgress
{
    public DownloadProgress(long received, long total)
    {
        Received = Math.Max(0, received);
        Total = total;
    }

    public long Received { get; }
    public long Total { get; }
    public double Fraction => Total > 0 ? Math.Clamp((double)Received / Total, 0, 1) : 0;
}
