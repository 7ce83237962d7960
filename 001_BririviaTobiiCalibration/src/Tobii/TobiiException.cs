using System;

namespace Bririvia.TobiiCalibration.Tobii
{
    /// <summary>
    /// Tobii API用の例外。
    /// </summary>
    internal class TobiiException : Exception
    {
        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="errorCode">Tobii APIから返されたエラーコード</param>
        public TobiiException(TobiiGazeErrorCodes errorCode) : this(errorCode, null) {
        }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="errorCode">Tobii APIから返されたエラーコード</param>
        public TobiiException(TobiiGazeErrorCodes errorCode, string message) : base(message) {
            // message may be null, in which case the base class supplies its default text.
            // ErrorCode carries the SDK result.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Tobii APIから返されたエラーコード
        /// </summary>
        public TobiiGazeErrorCodes ErrorCode {
            get;
            private set;
        }
    }
}
