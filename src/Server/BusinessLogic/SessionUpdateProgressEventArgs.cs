using System;
using Server.Entities;

namespace Server.BusinessLogic
{
    /// <summary>
    /// The type of EventArgs type used in session progress update
    /// </summary>
    public class SessionUpdateProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the <see cref="Session.Id"/> of the updated session
        /// </summary>
        public int SessionId { get; private set; }

        /// <summary>
        /// Gets the progress percent
        /// </summary>
        public int ProgressPercent { get; private set; }

        /// <summary>
        /// Initialize a new instance of <see cref="SessionUpdateProgressEventArgs"/>
        /// </summary>
        /// <param name="sessionId">The id of the updated session</param>
        /// <param name="progressPercent">The progress percent</param>
        public SessionUpdateProgressEventArgs(int sessionId, int progressPercent)
        {
            // There is no range check, so ProgressPercent is whatever the caller passes. Because
            // the setters are private, neither value changes after construction.
            SessionId = sessionId;
            ProgressPercent = progressPercent;
        }
    }
}
