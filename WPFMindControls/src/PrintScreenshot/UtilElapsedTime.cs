/*
 * Stopwatch helper that measures milliseconds between a Start call and a Stop call on the same
 * instance.
 */
using System.Diagnostics;

namespace WPFMindControls.PrintScreenshot
{
    /// <summary>
    /// 时间助手
    /// </summary>
    public class UtilElapsedTime
    {
        /// <summary>
        /// 秒表
        /// </summary>
        protected Stopwatch _stopWatch = new Stopwatch();

        public void Start()
        {
            // Resetting before Start makes every measurement begin at zero instead of adding to an
            // earlier one.
            _stopWatch.Reset();
            _stopWatch.Start();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strTitle"></param>
        /// <returns></returns>
        public long Stop(string strTitle)
        {
            _stopWatch.Stop();
            var milliSeconds = _stopWatch.ElapsedMilliseconds;

            // The title does not affect the returned count.
            if (!string.IsNullOrEmpty(strTitle))
            {
                string strMilliSeconds = string.Format("{0}毫秒", milliSeconds);
            }

            return milliSeconds;
        }
    }
}
