/*
 * Runs named repeating callbacks on System.Threading timers kept in one shared dictionary. Adding
 * a name that already exists disposes the old timer before the new one starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Common
{
    /// <summary>
    /// 定时循环任务，同名任务再次添加时替换旧任务
    /// </summary>
    public class LoopTaskManager
    {
        private static readonly LoopTaskManager instance = new LoopTaskManager();
        /// <summary>
        /// Keeping the timers here keeps them referenced, so they keep firing.
        /// </summary>
        private readonly Dictionary<string, Timer> timers = new Dictionary<string, Timer>();

        public static LoopTaskManager GetInstance
        {
            get { return instance; }
        }

        /// <summary>
        /// dueTime 毫秒后执行 action，之后每 period 毫秒执行一次（period 为 0 时只执行一次）
        /// </summary>
        public void AutoLoopTask(Action action, int dueTime, int period, string taskName)
        {
            lock (timers)
            {
                Timer old;
                if (timers.TryGetValue(taskName, out old)) old.Dispose();
                // The callback runs on a thread-pool thread, not on the caller's thread.
                timers[taskName] = new Timer(state => action(), null, dueTime, period);
            }
        }
    }
}
