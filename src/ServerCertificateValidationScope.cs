/*
 * Installs a process-wide TLS server certificate callback on ServicePointManager when constructed
 * with a request, and removes it again in Dispose. The callback captures whatever callback was
 * installed before it. For a sender other than the given request, it defers to that earlier
 * callback, or accepts only error-free certificates if there was none. For the given request, or
 * for any sender when request is null, ValidateSSLCertificate rejects every policy error and then
 * accepts only subjects matching the vendor patterns. It records the reason for a failure in
 * ErrorType and the two flag fields, which callers read after the connection attempt.
 */
namespace MitaLia
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    public class ServerCertificateValidationScope : IDisposable
    {
        /// <summary>
        /// Outcome code set by ValidateSSLCertificate: 0 vendor subject accepted, 1 chain error, 2
        /// other policy error, 3 subject not matched, 4 exception. It is not reset between calls.
        /// </summary>
        private int _ErrorType;
        /// <summary>
        /// Raw X509ChainStatusFlags of the first failing chain entry. It is written only on that
        /// path, so it can keep a value from an earlier call.
        /// </summary>
        private int _ChainStatusFlagsError;
        /// <summary>
        /// Raw SslPolicyErrors, written only for non-chain policy errors (ErrorType 2).
        /// </summary>
        private int _PolicyError;
        /// <summary>
        /// Held so that Dispose removes exactly the delegate this instance added.
        /// </summary>
        private readonly RemoteCertificateValidationCallback _callback;
        private bool _ignoreCertSubjectCheck;

        public int ErrorType
        {
            get { return _ErrorType; }
        }

        public int X509ChainStatusFlagsError
        {
            get { return _ChainStatusFlagsError; }
        }

        public int PolicyError
        {
            get { return _PolicyError; }
        }

        /// <summary>
        /// Runs once per app domain before the type is first used, so creating any scope also sets
        /// the process-wide connection limit.
        /// </summary>
        static ServerCertificateValidationScope()
        {
            ServicePointManager.DefaultConnectionLimit = 15;
        }

        /// <summary>
        /// Registers no callback, so Dispose removes nothing; ValidateSSLCertificate can still be
        /// called directly.
        /// </summary>
        public ServerCertificateValidationScope()
        {
        }

        public ServerCertificateValidationScope(object request, bool ignoreCertSubjectCheck = false)
            : this(request)
        {
            // Set after the chained constructor has installed the callback; this is harmless
            // because ValidateSSLCertificate reads the field at call time.
            _ignoreCertSubjectCheck = ignoreCertSubjectCheck;
        }

        public ServerCertificateValidationScope(object request)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("ServerCertificateValidationScope: setting up callback", LogUtil.IndentType.None);
            }

            // Captured once: a callback installed later by other code is not consulted by this
            // scope's fallback path.
            RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;
            _callback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                // This is a reference comparison, so only the exact request object passed in gets
                // the vendor subject check.
                if (sender != request && request != null)
                {
                    return previous == null ? errors == SslPolicyErrors.None : previous(sender, certificate, chain, errors);
                }

                return ValidateSSLCertificate(sender, certificate, chain, errors);
            };

            // += appends to any existing delegate rather than replacing it.
            ServicePointManager.ServerCertificateValidationCallback += _callback;
        }

        public void Dispose()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("ServerCertificateValidationScope: removing callback", LogUtil.IndentType.None);
                }

                // Removes this instance's delegate and leaves any other delegates in the
                // invocation list in place.
                ServicePointManager.ServerCertificateValidationCallback -= _callback;
            }
        }

        /// <summary>
        /// True when a certificate subject names the vendor.
        /// </summary>
        internal static bool IsVendorSubject(string subject)
        {
            // Case-insensitive substring match, so any subject containing one of these texts
            // anywhere matches; for example "CN=api.examplevendor.example" matches on
            // ".examplevendor.example". A null subject throws here.
            return subject.ToLowerInvariant().Contains("examplevendor-corp") || subject.ToLowerInvariant().Contains("o=examplevendor") || subject.ToLowerInvariant().Contains(".intranet.examplevendor.example") || subject.ToLowerInvariant().Contains(".examplevendor.example") || subject.ToLowerInvariant().Contains(".cloud.examplevendor.example");
        }

        public bool ValidateSSLCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Enter into function ValidateSSLCertificate", LogUtil.IndentType.None);
                }

                // With the flag set, an error-free certificate is accepted without the subject
                // check, and _ErrorType keeps its previous value.
                if (_ignoreCertSubjectCheck && sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }

                if (SslPolicyErrors.None != sslPolicyErrors)
                {
                    // Only chain errors are inspected per status entry. If the flag is set but no
                    // entry reports an error, or the chain is null, the certificate is still
                    // rejected as a chain error.
                    if ((SslPolicyErrors.RemoteCertificateChainErrors & sslPolicyErrors) != 0)
                    {
                        if (chain != null && chain.ChainStatus != null)
                        {
                            foreach (X509ChainStatus item in chain.ChainStatus)
                            {
                                if (item.Status != X509ChainStatusFlags.NoError)
                                {
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("There're ssl errors: " + item.StatusInformation, LogUtil.IndentType.None);
                                    }

                                    _ErrorType = 1;
                                    _ChainStatusFlagsError = (int)item.Status;
                                    return false;
                                }
                            }
                        }

                        _ErrorType = 1;
                        return false;
                    }
                    else
                    {
                        // Reached for errors without the chain flag, such as
                        // RemoteCertificateNameMismatch alone. When both the chain flag and a name
                        // mismatch are present, the chain branch above wins and _PolicyError stays
                        // unset.
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("There're other ssl policy errors: " + sslPolicyErrors, LogUtil.IndentType.None);
                        }

                        _ErrorType = 2;
                        _PolicyError = (int)sslPolicyErrors;
                        return false;
                    }
                }

                // The cast yields null for senders that are not HttpWebRequest; the request is
                // used only for logging.
                HttpWebRequest request = sender as HttpWebRequest;
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("check certificate subject", LogUtil.IndentType.None);
                }

                // A null certificate makes this throw, which ends in the catch with ErrorType 4.
                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                string subject = certificate2.Subject;
                if (IsVendorSubject(subject))
                {
                    if (request != null && LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("current certificate is a valid examplevendor certificate, the request is from: " + request.Address, LogUtil.IndentType.None);
                    }

                    _ErrorType = 0;
                    return true;
                }

                // Falls through to the shared return false below.
                _ErrorType = 3;

            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in ValidateSSLCertificate: " + ex.Message, LogUtil.IndentType.None);
                    LogUtil.LogDebugMessage("Stacktrace: " + ex.StackTrace, LogUtil.IndentType.None);
                }

                _ErrorType = 4;
            }

            // Every path except the two explicit acceptances ends here.
            return false;
        }
    }
}
