using System;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Lends one StringBuilder per thread for building trace text, so busy paths do not allocate a
    /// new one each time.
    /// </summary>
    public static class ThreadStaticStringBuilder
    {
        [ThreadStatic]
        private static StringBuilder t_cached;

        /// <summary>
        /// The thread's builder, emptied, or a new one when it is already lent out.
        /// </summary>
        public static StringBuilder Acquire()
        {
            var sb = t_cached ?? new StringBuilder();
            t_cached = null;
            return sb.Clear();
        }

        /// <summary>
        /// The builder's text; the builder goes back to the thread for the next Acquire.
        /// </summary>
        public static string ReleaseToString(StringBuilder sb)
        {
            var text = sb.ToString();
            t_cached = sb;
            return text;
        }
    }
}
