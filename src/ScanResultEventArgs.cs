/*
 * Carries a scan's outcome to Completed handlers: the list of found updates, held as passed rather
 * than copied, and whether the scan failed or was cancelled; all three are fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace MitaLia
{
    class ScanResultEventArgs : EventArgs
    {
        public ScanResultEventArgs(List<Update> updates, bool isFailed, bool isCancelled)
        {
            _result = updates;
            _isFailed = isFailed;
            _isCancelled = isCancelled;
        }

        public List<Update> ScanResult {
            get {
                return _result;
            }
        }

        public bool IsFailed {
            get {
                return _isFailed;
            }
        }

        public bool IsCancelled {
            get {
                return _isCancelled;
            }
        }

        List<Update> _result;

        bool _isFailed;

        bool _isCancelled;
    }
}
