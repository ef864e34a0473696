/*
 * Carries one scan progress step, a label such as "[2]", and a status flag, both read-only after
 * construction.
 */
using System;

namespace MitaLia
{
    class ScanProgressEventArgs : EventArgs
    {
        private string _progress;
        private bool _status;

        public ScanProgressEventArgs(string progess, bool status)
        {
            _progress = progess;
            _status = status;
        }

        public string Progress {
            get {
                return _progress;
            }
        }

        public bool Status {
            get {
                return _status;
            }
        }
    }
}
