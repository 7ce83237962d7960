using System;
using System.Net.Sockets;

namespace Bririvia.Keyboard.Common.EyeGaze
{
    internal class ReportConnectionResultEventArgs : EventArgs
    {
        public ReportConnectionResultEventArgs(ConnectionStates state)
        {
            ConnectionState = state;
        }

        /// <summary>
        /// Set only by the constructor, so handlers all see the same state for one report.
        /// </summary>
        public ConnectionStates ConnectionState { get; private set; }
    }

    internal class ReportEyeDataEventArgs : EventArgs
    {
        public ReportEyeDataEventArgs(EyeData eyeData)
        {
            Data = eyeData;
        }

        /// <summary>
        /// Holds the EyeData instance passed in, not a copy; handlers share it.
        /// </summary>
        public EyeData Data { get; private set; }
    }
}
