using System;

namespace ComponentPro.Net
{
    /// <summary>
    /// Contains information about password change request.
    /// </summary>
    public class PasswordChangeRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Prompt, language and failure flag are fixed at construction; only NewPassword and Cancel
        /// are meant for the handler to set.
        /// </summary>
        readonly string _prompt;
        readonly bool _lastAttemptFailed;
        readonly string _language;

        string _newPassword;
        bool _cancel;

        /// <summary>
        /// Created internally for each password change request; the handler answers through
        /// NewPassword or Cancel.
        /// </summary>
        internal PasswordChangeRequestEventArgs(string prompt, string language, bool lastAttemptFailed)
        {
            _prompt = prompt;
            _language = language;
            _lastAttemptFailed = lastAttemptFailed;
        }

        /// <summary>
        /// Gets indication of whether the last password change attempt failed.
        /// </summary>
        public bool LastAttemptFailed
        {
            get
            {
                return _lastAttemptFailed;
            }
        }
        /// <summary>
        /// Gets the message of why the password needs to be changed from the SSH server.
        /// </summary>
        public string Prompt
        {
            get
            {
                return _prompt;
            }
        }
        /// <summary>
        /// Gets the language of the prompt message produced by the SSH server i.e. en-US.
        /// </summary>
        public string Language
        {
            get
            {
                return _language;
            }
        }
        /// <summary>
        /// Gets or sets a new password.
        /// </summary>
        /// <value>New password to use.</value>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="value"/> is empty.</exception>
        public string NewPassword
        {
            get
            {
                // Stays null until a handler assigns a value.
                return _newPassword;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                // Whitespace-only input counts as empty, yet a value that passes is stored
                // untrimmed, spaces included.
                if (value.Trim().Length == 0)
                {
                    throw new ArgumentException(
                        "New password cannot be empty.", "value");
                }
                _newPassword = value;
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether the password change attempt should be canceled.
        /// </summary>
        /// <value><b>true</b> to cancel the password change attempt; otherwise <b>false</b>.</value>
        public bool Cancel
        {
            get
            {
                return _cancel;
            }
            set
            {
                // No check ties this to NewPassword; both may be set at once.
                _cancel = value;
            }
        }
    }
}
