/*
 * Defines read-only carriers for an eye-gaze device's connection outcome and gaze samples.
 * ConnectionStates and EyeData hold the values, and each EventArgs subclass wraps one of them so
 * it can be passed through standard .NET event handlers.
 */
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
        /// Set only by the constructor, so a handler cannot change the reported state.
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
        /// Set once in the constructor, and EyeData's coordinates are read-only too, so every
        /// handler sees the same fixed sample.
        /// </summary>
        public EyeData Data { get; private set; }
    }

    /// <summary>
    /// 視線入力デバイスとの接続状態。
    /// </summary>
    internal enum ConnectionStates
    {
        Connected,
        Disconnected,
        Failed,
    }

    /// <summary>
    /// デバイスから届いた視線の位置。画面に対する正規化座標 (左上 0,0、右下 1,1)。
    /// </summary>
    internal class EyeData
    {
        public EyeData(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
    }
}
