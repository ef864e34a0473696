/*
 * Contract for a detector: RunAll starts detection, progress and results arrive through events,
 * and Stop and Wait control a running detection.
 */
using System;

namespace MitaLia
{
    /// <summary>
    /// SoftPaq detector.
    /// </summary>
    internal interface Detector
    {
        event EventHandler<ScanProgressEventArgs> ProgessChanged;

        event EventHandler<ScanResultEventArgs> Completed;

        void RunAll();

        void Stop();

        void Wait();
    }
}
