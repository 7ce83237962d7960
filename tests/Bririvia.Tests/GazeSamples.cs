using System;
using System.IO;

namespace Bririvia.Tests
{
    /// <summary>
    /// Tobii スタンドインに渡すサンプルファイル。作ると TOBIIGAZE_STANDIN_SAMPLES がそれを指し、Dispose で消える。
    /// </summary>
    internal sealed class GazeSamples : IDisposable
    {
        public const string Variable = "TOBIIGAZE_STANDIN_SAMPLES";
        private readonly string m_path;

        /// <param name="lines">"status lgx lgy lex ley lez rgx rgy rex rey rez" の行</param>
        public GazeSamples(params string[] lines)
        {
            m_path = Path.GetTempFileName();
            File.WriteAllLines(m_path, lines);
            Environment.SetEnvironmentVariable(Variable, m_path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, null);
            File.Delete(m_path);
        }
    }
}
