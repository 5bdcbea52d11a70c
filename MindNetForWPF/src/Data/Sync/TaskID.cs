/*
 * Holds a sync task's time text and whether that task runs, both set at construction.
 */
namespace MindNetForWPF.Data.Sync
{
    /// <summary>
    /// 同步任务ID
    /// </summary>
    public class TaskID
    {
        public string TaskTime;

        public bool IsRun;

        public TaskID(string taskTime, bool isRun)
        {
            this.TaskTime = taskTime;
            this.IsRun = isRun;
        }
    }
}
